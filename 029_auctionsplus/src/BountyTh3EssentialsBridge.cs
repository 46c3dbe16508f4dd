/*
 * Lets the server pass bounty announcement text to the th3essentials mod's Discord integration
 * without a compile-time reference to it. Create checks once whether the mod is present and logs
 * the result. TrySendAnnouncement then finds the mod system, its Th3Discord property and
 * SendServerMessage(string) by reflection on each call, and returns false instead of throwing when
 * any step is missing or fails.
 */
using System;
using System.Reflection;
using Vintagestory.API.Server;
using Vintagestory.API.Common;

namespace auctionsplus;

internal sealed class BountyTh3EssentialsBridge
{
  private const string ModId = "th3essentials";
  private const string ModSystemName = "Th3Essentials.Th3Essentials";
  private readonly ICoreServerAPI sapi;
  private readonly bool enabled;
  private bool warnedDiscordUnavailable;

  private BountyTh3EssentialsBridge(ICoreServerAPI sapi, bool enabled)
  {
    this.sapi = sapi;
    this.enabled = enabled;
  }

  public static BountyTh3EssentialsBridge Create(ICoreServerAPI sapi)
  {
    // Either the mod id or the mod system name counts as present; when neither is found the bridge
    // is still returned, but disabled, so every send returns false.
    bool found = sapi.ModLoader.IsModEnabled(ModId) || sapi.ModLoader.GetModSystem(ModSystemName) != null;
    sapi.Logger.Notification(found
      ? "[bounties] th3essentials-main found successfully."
      : "[bounties] th3essentials-main not found, loading anyway.");
    return new BountyTh3EssentialsBridge(sapi, found);
  }

  public bool TrySendAnnouncement(string message)
  {
    if (!enabled || string.IsNullOrWhiteSpace(message)) return false;

    try
    {
      object? modSystem = sapi.ModLoader.GetModSystem(ModSystemName);
      // NonPublic is included so that a non-public Th3Discord property is found too; a null
      // anywhere in this chain leads to the warning path.
      object? discord = modSystem?.GetType().GetProperty("Th3Discord", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(modSystem);
      MethodInfo? send = discord?.GetType().GetMethod("SendServerMessage", new[] { typeof(string) });
      if (send is null)
      {
        WarnDiscordUnavailable();
        return false;
      }

      send.Invoke(discord, new object[] { message });
      return true;
    }
    catch (Exception ex)
    {
      sapi.Logger.Warning("[bounties] Could not send bounty announcement through th3essentials-main: {0}", ex.Message);
      return false;
    }
  }

  private void WarnDiscordUnavailable()
  {
    // Warns only once per bridge instance, so repeated announcements do not flood the log.
    if (warnedDiscordUnavailable) return;
    warnedDiscordUnavailable = true;
    sapi.Logger.Warning("[bounties] th3essentials-main is installed, but Discord is not configured or ready.");
  }
}
