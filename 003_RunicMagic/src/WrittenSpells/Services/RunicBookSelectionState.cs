/*
 * Keeps each player's selected spell for each book in two maps under one lock: one for the server
 * and one for the client. Entries are keyed by "playerUid|bookKey". Indices are clamped both when
 * written and when read, so a book whose spell count has shrunk still yields a valid index.
 */
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// The selected spell of each bound book, per player: the server's authoritative choice and the
/// client's local mirror. Every index is clamped to 0..count-1.
/// </summary>
public static class RunicBookSelectionState
{
    private static readonly object Sync = new();
    /// <summary>
    /// Both maps share the Sync lock, so reads and writes from different threads never run at the
    /// same time.
    /// </summary>
    private static readonly Dictionary<string, int> Server = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> Client = new(StringComparer.Ordinal);

    public static int GetServer(IServerPlayer player, string bookKey, int spellCount) =>
        Get(Server, player.PlayerUID, bookKey, spellCount);

    public static void SetServer(IServerPlayer player, string bookKey, int spellIndex, int spellCount) =>
        Set(Server, player.PlayerUID, bookKey, spellIndex, spellCount);

    public static int GetClient(string playerUid, string bookKey, int spellCount) =>
        Get(Client, playerUid, bookKey, spellCount);

    public static void SetClient(string playerUid, string bookKey, int spellIndex, int spellCount) =>
        Set(Client, playerUid, bookKey, spellIndex, spellCount);

    /// <summary>
    /// Writes to the client map exactly like SetClient; the separate name marks values that come
    /// from a server snapshot.
    /// </summary>
    public static void ApplyServerSnapshotSelection(string playerUid, string bookKey, int spellIndex, int spellCount) =>
        Set(Client, playerUid, bookKey, spellIndex, spellCount);

    public static void ClearClient()
    {
        lock (Sync) Client.Clear();
    }

    private static int Get(Dictionary<string, int> map, string playerUid, string bookKey, int spellCount)
    {
        lock (Sync)
        {
            // A missing entry gives 0. A stored index of 4, read with a count of 2, gives 1.
            return map.TryGetValue(playerUid + "|" + bookKey, out int index) ? Clamp(index, spellCount) : 0;
        }
    }

    private static void Set(Dictionary<string, int> map, string playerUid, string bookKey, int spellIndex, int spellCount)
    {
        lock (Sync) map[playerUid + "|" + bookKey] = Clamp(spellIndex, spellCount);
    }

    /// <summary>
    /// A count of zero or less gives 0 instead of calling Math.Clamp with an upper bound below its
    /// lower bound. A count of 3 clamps -2 to 0 and 7 to 2.
    /// </summary>
    private static int Clamp(int index, int count) => count <= 0 ? 0 : Math.Clamp(index, 0, count - 1);
}
