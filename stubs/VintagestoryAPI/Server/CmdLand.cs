// Stand-in for the engine's /land command: claims listed, inspected and freed, and a claim edited through
// new/load, start/end, add and save, with grants and revokes; limits from the player's role; claims sent
// to the client through the world map.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    /// <summary>The claim a player is editing and the two corners of their selection.</summary>
    public class ClaimInProgress
    {
        public LandClaim Claim;
        public bool IsNew;
        public BlockPos Start;
        public BlockPos End;
    }

    public class CmdLand
    {
        readonly ICoreServerAPI sapi;
        readonly WorldMap worldMap;
        readonly Dictionary<string, ClaimInProgress> claimInProgressByPlayerUid = new Dictionary<string, ClaimInProgress>();
        /// <summary>The areas each player sees highlighted.</summary>
        public readonly Dictionary<string, List<Cuboidi>> HighlightedAreasByPlayerUid = new Dictionary<string, List<Cuboidi>>();

        public CmdLand(ICoreServerAPI api, WorldMap worldMap)
        {
            sapi = api;
            this.worldMap = worldMap;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.GetOrCreate("land")
                .WithDescription("Land claiming")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .BeginSubCommand("list").WithDescription("Lists your claims").HandleWith(OnList).EndSubCommand()
                .BeginSubCommand("info").WithDescription("Shows the claims where you stand").HandleWith(OnInfo).EndSubCommand()
                .BeginSubCommand("free").WithDescription("Frees one of your claims").WithArgs(parsers.Int("claim id"), parsers.OptionalBool("confirm", "confirm")).HandleWith(OnFree).EndSubCommand()
                .BeginSubCommand("freehere").WithDescription("Frees the claims where you stand").RequiresPrivilege(Privilege.commandplayer).HandleWith(freeLandAdminHere).EndSubCommand()
                .BeginSubCommand("claim").WithDescription("Edits a claim")
                    .BeginSubCommand("new").HandleWith(OnClaimNew).EndSubCommand()
                    .BeginSubCommand("load").WithArgs(parsers.Int("claim id")).HandleWith(OnClaimLoad).EndSubCommand()
                    .BeginSubCommand("start").HandleWith(OnClaimStart).EndSubCommand()
                    .BeginSubCommand("end").HandleWith(OnClaimEnd).EndSubCommand()
                    .BeginSubCommand("add").HandleWith(OnClaimAdd).EndSubCommand()
                    .BeginSubCommand("save").WithArgs(parsers.OptionalAll("description")).HandleWith(OnClaimSave).EndSubCommand()
                    .BeginSubCommand("cancel").HandleWith(OnClaimCancel).EndSubCommand()
                    .BeginSubCommand("grant").WithArgs(parsers.Word("player name"), parsers.WordRange("permission", "use", "all")).HandleWith(OnClaimGrant).EndSubCommand()
                    .BeginSubCommand("revoke").WithArgs(parsers.Word("player name")).HandleWith(OnClaimRevoke).EndSubCommand()
                .EndSubCommand();
        }

        /// <summary>The player's claims, in the order /land list numbers them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<LandClaim> GetPlayerClaims(ICoreServerAPI sapi, string playerUid)
            => sapi.WorldManager.LandClaims.Where(c => c.OwnedByPlayerUid == playerUid).ToList();

        static IServerPlayer PlayerOf(TextCommandCallingArgs args) => args.Caller.Player as IServerPlayer;

        TextCommandResult OnList(TextCommandCallingArgs args) => landList(PlayerOf(args), args);
        TextCommandResult OnInfo(TextCommandCallingArgs args) => landInfo(PlayerOf(args), args);
        TextCommandResult OnFree(TextCommandCallingArgs args) => freeLand(PlayerOf(args), (int)args[0], args[1] is bool confirm && confirm);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextCommandResult landList(IServerPlayer player, TextCommandCallingArgs args)
        {
            var claims = GetPlayerClaims(sapi, player.PlayerUID);
            if (claims.Count == 0) return TextCommandResult.Success("You don't have any claims");
            var sb = new StringBuilder("Your claims:");
            for (int i = 0; i < claims.Count; i++) sb.Append("\n" + i + ": " + claims[i].Description + " (" + claims[i].SizeXYZ + " blocks)");
            return TextCommandResult.Success(sb.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextCommandResult landInfo(IServerPlayer player, TextCommandCallingArgs args)
        {
            var pos = player.Entity.Pos.AsBlockPos;
            var claims = worldMap.Get(pos);
            if (claims.Length == 0) return TextCommandResult.Success("No claims here");
            var sb = new StringBuilder();
            foreach (var claim in claims)
            {
                sb.Append((sb.Length > 0 ? "\n" : "") + claim.Description + ", owned by " + claim.LastKnownOwnerName);
                foreach (var (uid, flags) in claim.PermittedPlayerUids)
                    sb.Append("\n  " + (claim.PermittedPlayerLastKnownPlayerName.TryGetValue(uid, out var name) ? name : uid) + ": " + flags);
            }
            return TextCommandResult.Success(sb.ToString());
        }

        /// <summary>Frees the player's claim with this list number, once confirmed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextCommandResult freeLand(IServerPlayer player, int claimid, bool confirm)
        {
            var claims = worldMap.All.Where(c => c.OwnedByPlayerUid == player.PlayerUID).ToList();
            if (claimid < 0 || claimid >= claims.Count) return TextCommandResult.Error("No claim with id " + claimid);
            if (!confirm) return TextCommandResult.Success("Type /land free " + claimid + " confirm to free " + claims[claimid].Description);
            worldMap.Remove(claims[claimid]);
            return TextCommandResult.Success("Claim " + claims[claimid].Description + " freed");
        }

        /// <summary>Frees every claim at the caller's position, whoever owns it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextCommandResult freeLandAdminHere(TextCommandCallingArgs args)
        {
            var claims = worldMap.Get(args.Caller.Player.Entity.Pos.AsBlockPos);
            if (claims.Length == 0) return TextCommandResult.Error("No claims here");
            foreach (var claim in claims) worldMap.Remove(claim);
            return TextCommandResult.Success(claims.Length + " claims freed");
        }

        TextCommandResult OnClaimNew(TextCommandCallingArgs args)
        {
            var player = PlayerOf(args);
            claimInProgressByPlayerUid[player.PlayerUID] = new ClaimInProgress { Claim = LandClaim.CreateClaim(player), IsNew = true };
            return TextCommandResult.Success("New claim started; mark its corners with start and end, then add and save");
        }

        TextCommandResult OnClaimLoad(TextCommandCallingArgs args)
        {
            var player = PlayerOf(args);
            var claims = GetPlayerClaims(sapi, player.PlayerUID);
            int id = (int)args[0];
            if (id < 0 || id >= claims.Count) return TextCommandResult.Error("No claim with id " + id);
            claimInProgressByPlayerUid[player.PlayerUID] = new ClaimInProgress { Claim = claims[id] };
            ResendHighlights(player, claims[id]);
            return TextCommandResult.Success("Claim " + claims[id].Description + " loaded");
        }

        TextCommandResult OnClaimStart(TextCommandCallingArgs args) => Mark(args, true);
        TextCommandResult OnClaimEnd(TextCommandCallingArgs args) => Mark(args, false);

        /// <summary>Marks a corner of the selection where the player stands.</summary>
        TextCommandResult Mark(TextCommandCallingArgs args, bool start)
        {
            var player = PlayerOf(args);
            if (!claimInProgressByPlayerUid.TryGetValue(player.PlayerUID, out var cip)) return TextCommandResult.Error("No claim loaded; use new or load first");
            var pos = player.Entity.Pos.AsBlockPos;
            if (start) cip.Start = pos; else cip.End = pos;
            return TextCommandResult.Success((start ? "Start" : "End") + " marked at " + pos);
        }

        TextCommandResult OnClaimAdd(TextCommandCallingArgs args)
        {
            var player = PlayerOf(args);
            if (!claimInProgressByPlayerUid.TryGetValue(player.PlayerUID, out var cip)) return TextCommandResult.Error("No claim loaded; use new or load first");
            if (cip.Start == null || cip.End == null) return TextCommandResult.Error("Mark start and end first");
            return addCurrentArea(player, cip.Claim, new Cuboidi(cip.Start, cip.End));
        }

        /// <summary>Adds the area to the claim unless it overlaps another claim, goes past the owner's claim count or
        /// volume (from their role and extras), or the claim refuses it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextCommandResult addCurrentArea(IServerPlayer player, LandClaim claim, Cuboidi area)
        {
            foreach (var other in worldMap.All)
            {
                if (other != claim && other.Intersects(area)) return TextCommandResult.Error("Cannot add this area: it overlaps the claim " + other.Description + " of " + other.LastKnownOwnerName);
            }
            var claims = GetPlayerClaims(sapi, player.PlayerUID).Where(c => c != claim).ToList();
            int maxAreas = player.Role.LandClaimMaxAreas + player.ServerData.ExtraLandClaimAreas;
            long allowance = (long)player.Role.LandClaimAllowance + player.ServerData.ExtraLandClaimAllowance;
            if (!worldMap.All.Contains(claim) && claims.Count >= maxAreas) return TextCommandResult.Error("You have reached your limit of " + maxAreas + " land claims");
            long volume = claims.Sum(c => (long)c.SizeXYZ) + claim.SizeXYZ + (long)area.SizeX * area.SizeY * area.SizeZ;
            if (volume > allowance) return TextCommandResult.Error("Your land claims would exceed your allowance of " + allowance + " blocks");
            var error = claim.AddArea(area);
            if (error != EnumClaimError.NoError)
            {
                claim.Areas.Remove(area);
                return TextCommandResult.Error("Cannot add this area: " + error);
            }
            ResendHighlights(player, claim);
            return TextCommandResult.Success("Area added (" + area.SizeX * area.SizeY * area.SizeZ + " blocks)");
        }

        /// <summary>Saves the edited claim: a new one joins the world's claims.</summary>
        TextCommandResult OnClaimSave(TextCommandCallingArgs args)
        {
            var player = PlayerOf(args);
            if (!claimInProgressByPlayerUid.TryGetValue(player.PlayerUID, out var cip)) return TextCommandResult.Error("No claim loaded; use new or load first");
            if (cip.Claim.Areas.Count == 0) return TextCommandResult.Error("The claim has no area yet");
            if (args[0] is string description && description.Length > 0) cip.Claim.Description = description;
            cip.Claim.Description ??= "Claim of " + player.PlayerName;
            if (cip.IsNew) worldMap.Add(cip.Claim);
            claimInProgressByPlayerUid.Remove(player.PlayerUID);
            HighlightedAreasByPlayerUid.Remove(player.PlayerUID);
            return TextCommandResult.Success("Claim " + cip.Claim.Description + " saved");
        }

        TextCommandResult OnClaimCancel(TextCommandCallingArgs args)
        {
            claimInProgressByPlayerUid.Remove(PlayerOf(args).PlayerUID);
            return TextCommandResult.Success("Claim editing cancelled");
        }

        /// <summary>Grants the named player use or all access on the loaded claim.</summary>
        TextCommandResult OnClaimGrant(TextCommandCallingArgs args)
        {
            var player = PlayerOf(args);
            if (!claimInProgressByPlayerUid.TryGetValue(player.PlayerUID, out var cip)) return TextCommandResult.Error("No claim loaded; use new or load first");
            var target = sapi.World.AllOnlinePlayers.FirstOrDefault(p => string.Equals(p.PlayerName, (string)args[0], System.StringComparison.OrdinalIgnoreCase));
            if (target == null) return TextCommandResult.Error("No such player online: " + args[0]);
            cip.Claim.PermittedPlayerUids[target.PlayerUID] = (string)args[1] == "all" ? EnumBlockAccessFlags.BuildOrBreak | EnumBlockAccessFlags.Use : EnumBlockAccessFlags.Use;
            cip.Claim.PermittedPlayerLastKnownPlayerName[target.PlayerUID] = target.PlayerName;
            return TextCommandResult.Success("Granted " + args[1] + " access to " + target.PlayerName);
        }

        TextCommandResult OnClaimRevoke(TextCommandCallingArgs args)
        {
            var player = PlayerOf(args);
            if (!claimInProgressByPlayerUid.TryGetValue(player.PlayerUID, out var cip)) return TextCommandResult.Error("No claim loaded; use new or load first");
            var uid = cip.Claim.PermittedPlayerLastKnownPlayerName.FirstOrDefault(p => string.Equals(p.Value, (string)args[0], System.StringComparison.OrdinalIgnoreCase)).Key;
            if (uid == null || !cip.Claim.PermittedPlayerUids.Remove(uid)) return TextCommandResult.Error(args[0] + " has no access to revoke");
            cip.Claim.PermittedPlayerLastKnownPlayerName.Remove(uid);
            return TextCommandResult.Success("Revoked the access of " + args[0]);
        }

        /// <summary>Shows the player the claim's areas.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResendHighlights(IPlayer player, LandClaim claim)
        {
            // This stub only records copies of the areas in this dictionary, while the engine's
            // command also sends them to the player's client to be highlighted.
            HighlightedAreasByPlayerUid[player.PlayerUID] = claim.Areas.Select(a => a.Clone()).ToList();
        }
    }
}
