namespace OverlapClaims;

/// <summary>
/// After a committed claim change (a save or an owner transfer) the claim cache is rebuilt and every
/// online player is sent the claims again, through the same SendClaims path the sync prefix rewrites.
/// </summary>
internal static class ClaimWorldChangeSyncHelper
{
    public static void RefreshAfterCommittedWorldChangeAndSyncAll(object cmdLandInstance, string reason, string logMessage)
    {
        ClaimClientSyncCacheHelper.RefreshAfterCommittedWorldChange(reason);
        foreach (var player in ClaimOwnerTransferHelper.EnumerateOnlineServerPlayers())
        {
            ClaimOwnerTransferHelper.TrySendClaimsSync(cmdLandInstance, player);
        }

        OverlapClaimsModSystem.Log(logMessage);
    }
}
