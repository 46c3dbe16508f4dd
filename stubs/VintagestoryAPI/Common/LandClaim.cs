// Stand-in for the engine's land claims: claimed areas, their owner and permissions, and the access answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }

    public enum EnumWorldAccessResponse { Granted, InSpectatorMode, InGuestMode, DeniedByMod, LandClaimed, NoPrivilege, InSpawnProtection, NotEnoughFlags }

    public enum EnumPlayerAccessResult { Denied, OkOwner, OkGrantedPlayer, OkGrantedGroup, OkPrivilege }

    public enum EnumClaimError { NoError, Overlapping, NotAdjacent, TooLarge, TooManyAreas }

    public delegate EnumWorldAccessResponse TestBlockAccessDelegate(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response);

    public class LandClaim
    {
        public List<Cuboidi> Areas = new List<Cuboidi>();
        public int ProtectionLevel = 1;
        public string OwnedByPlayerUid;
        public string LastKnownOwnerName;
        public string Description;
        public Dictionary<int, EnumBlockAccessFlags> PermittedPlayerGroupIds = new Dictionary<int, EnumBlockAccessFlags>();
        public Dictionary<string, EnumBlockAccessFlags> PermittedPlayerUids = new Dictionary<string, EnumBlockAccessFlags>();
        public Dictionary<string, string> PermittedPlayerLastKnownPlayerName = new Dictionary<string, string>();
        public bool AllowUseEveryone;
        public bool AllowTraverseEveryone;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LandClaim CreateClaim(IPlayer player, int protectionLevel = 1)
            => new LandClaim { OwnedByPlayerUid = player.PlayerUID, LastKnownOwnerName = player.PlayerName, ProtectionLevel = protectionLevel };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LandClaim CreateClaim(string ownerName, int protectionLevel = 1)
            => new LandClaim { LastKnownOwnerName = ownerName, ProtectionLevel = protectionLevel };

        public bool PositionInside(BlockPos pos) => Areas.Any(a => a.Contains(pos));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Intersects(Cuboidi cuboidi) => Areas.Any(a => a.Intersects(cuboidi));

        /// <summary>Adds the area, then says whether it touches or overlaps the claim's others (or is the first);
        /// a caller that gets an error takes the area out again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EnumClaimError AddArea(Cuboidi cuboidi)
        {
            bool adjacent = Areas.Count == 0 || Areas.Any(a => a.Intersects(cuboidi.Clone().GrowBy(1, 1, 1)));
            Areas.Add(cuboidi);
            return adjacent ? EnumClaimError.NoError : EnumClaimError.NotAdjacent;
        }

        public int SizeXZ => Areas.Sum(a => a.SizeX * a.SizeZ);
        public int SizeXYZ => Areas.Sum(a => a.SizeX * a.SizeY * a.SizeZ);

        /// <summary>Whether the player may do this here: owner, granted player or group, or Use allowed to everyone.</summary>
        public EnumPlayerAccessResult TestPlayerAccess(IPlayer player, EnumBlockAccessFlags claimFlag)
        {
            if (player == null) return EnumPlayerAccessResult.Denied;
            if (player.PlayerUID == OwnedByPlayerUid) return EnumPlayerAccessResult.OkOwner;
            if (PermittedPlayerUids.TryGetValue(player.PlayerUID, out var flags) && (flags & claimFlag) == claimFlag) return EnumPlayerAccessResult.OkGrantedPlayer;
            if (claimFlag == EnumBlockAccessFlags.Use && AllowUseEveryone) return EnumPlayerAccessResult.OkGrantedPlayer;
            if (claimFlag == EnumBlockAccessFlags.Traverse && AllowTraverseEveryone) return EnumPlayerAccessResult.OkGrantedPlayer;
            // The stub never consults PermittedPlayerGroupIds, so it never returns OkGrantedGroup
            // or OkPrivilege. The engine's claim also grants access through the player's groups.
            return EnumPlayerAccessResult.Denied;
        }

        public override string ToString() => (Description ?? "claim") + " of " + LastKnownOwnerName;
    }
}
