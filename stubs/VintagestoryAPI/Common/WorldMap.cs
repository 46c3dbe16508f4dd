// Stand-in for the engine's world map as far as land claims go: the claim list and the block access test
// (privileges, the blocking claim, then the mods' OnTestBlockAccess handlers).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface ILandClaimAPI
    {
        List<LandClaim> All { get; }
        LandClaim[] Get(BlockPos pos);
        void Add(LandClaim claim);
        bool Remove(LandClaim claim);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }
}

namespace Vintagestory.Common
{
    public class WorldMap : ILandClaimAPI
    {
        /// <summary>Set by the host: runs the server event API's OnTestBlockAccess handlers.</summary>
        public TestBlockAccessDelegate OnTestBlockAccess;
        /// <summary>Set by the host: delivers claims to the player's client.</summary>
        public System.Action<IServerPlayer, List<LandClaim>> OnSendClaims;

        public List<LandClaim> All { get; } = new List<LandClaim>();

        public LandClaim[] Get(BlockPos pos) => All.Where(c => c.PositionInside(pos)).ToArray();
        public void Add(LandClaim claim) => All.Add(claim);
        public bool Remove(LandClaim claim) => All.Remove(claim);

        /// <summary>The first claim at the position that denies the player this access, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LandClaim GetBlockingLandClaimant(IPlayer forPlayer, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            foreach (var claim in All)
            {
                if (claim.PositionInside(pos) && claim.TestPlayerAccess(forPlayer, accessFlag) == EnumPlayerAccessResult.Denied) return claim;
            }
            return null;
        }

        public EnumWorldAccessResponse TestBlockAccess(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, out string claimant)
        {
            claimant = null;
            var response = EnumWorldAccessResponse.Granted;
            bool build = accessType == EnumBlockAccessFlags.BuildOrBreak;
            if (!player.HasPrivilege(build ? Privilege.build : Privilege.useblock)) response = EnumWorldAccessResponse.NoPrivilege;
            else
            {
                var claim = GetBlockingLandClaimant(player, blockSel.Position, accessType);
                if (claim != null && !player.HasPrivilege(build ? Privilege.buildblockseverywhere : Privilege.useblockseverywhere))
                {
                    claimant = claim.LastKnownOwnerName;
                    response = EnumWorldAccessResponse.LandClaimed;
                }
            }
            if (OnTestBlockAccess != null)
            {
                foreach (TestBlockAccessDelegate handler in OnTestBlockAccess.GetInvocationList())
                    response = handler(player, blockSel, accessType, ref claimant, response);
            }
            return response;
        }

        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
            => TestBlockAccess(player, new BlockSelection { Position = pos }, accessFlag, out _);

        /// <summary>Sends the player's client the claims it shows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendClaims(IServerPlayer player, List<LandClaim> claims) => OnSendClaims?.Invoke(player, claims);

        /// <summary>Tests the access; when denied, tells the player why.</summary>
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            var response = TestBlockAccess(player, new BlockSelection { Position = pos }, accessFlag, out string claimant);
            if (response == EnumWorldAccessResponse.Granted) return true;
            string message = response == EnumWorldAccessResponse.LandClaimed ? "This area is claimed by " + claimant : "Access denied: " + response;
            (player as IServerPlayer)?.SendIngameError(response == EnumWorldAccessResponse.LandClaimed ? "claimed" : "noprivilege", message);
            return false;
        }
    }
}
