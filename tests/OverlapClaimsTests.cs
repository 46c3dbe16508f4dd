/*
 * Drives a host session through console-player chat commands to check nested land claims. A claim
 * may sit wholly inside another claim of the same owner and becomes its child. Overlaps with other
 * owners, scattered subclaim areas and freeing a parent that still has children stay refused. Most
 * tests start from HomeWithBarn, which saves Home (ID 0) and then Barn (ID 1) inside it, so list
 * indexes, grants, transfers and access checks read off a known two-level tree. Results are
 * checked through the chat output of HostSession.Run and through the server and client claim
 * lists.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class OverlapClaimsTests
    {
        /// <summary>
        /// Mod folder name passed to HostSession when a test names no other mods.
        /// </summary>
        const string Mod = "028_OverlapClaims";

        /// <summary>Claims the box between the two corners as the console player and saves it under the name.</summary>
        static string[] Claim(string name, int x1, int y1, int z1, int x2, int y2, int z2) => new[]
        {
            "/land claim new", $"tp {x1} {y1} {z1}", "/land claim start", $"tp {x2} {y2} {z2}", "/land claim end", "/land claim add", "/land claim save " + name
        };

        /// <summary>
        /// Uses the given mods, or the overlap mod alone when none are given; callers dispose the
        /// returned session with using.
        /// </summary>
        static HostSession HomeWithBarn(params string[] mods)
        {
            var s = new HostSession(mods.Length > 0 ? mods : new[] { Mod });
            // Corners are inclusive: Home spans 21 × 10 × 21 = 4410 blocks and Barn 6 × 5 × 6 =
            // 180, the sizes the add and list messages report.
            s.Run(Claim("Home", 0, 1, 0, 20, 10, 20));
            s.Run(Claim("Barn", 5, 1, 5, 10, 5, 10));
            return s;
        }

        /// <summary>
        /// Reads the live server claim list, so results reflect every command already run.
        /// </summary>
        static List<LandClaim> Claims(HostSession s) => s.Host.Server.World.Claims.All;

        [Fact]
        public void ClaimInsideOwnClaimIsAllowed()
        {
            using var s = new HostSession(Mod);
            s.Run(Claim("Home", 0, 1, 0, 20, 10, 20));
            var output = s.Run(Claim("Barn", 5, 1, 5, 10, 5, 10));
            Assert.Contains("[chat] Area added (180 blocks)", output);
            Assert.Contains("[chat] Claim Barn saved", output);
            Assert.Equal(2, Claims(s).Count);
        }

        [Fact]
        public void SeparateAreasOfASubclaimAreRefused()
        {
            using var s = new HostSession(Mod);
            s.Run(Claim("Home", 0, 1, 0, 20, 10, 20));
            // SkipLast(1) drops the save step, leaving Sheds open for editing with its first area
            // so the next add is judged against it.
            s.Run(Claim("Sheds", 5, 1, 5, 6, 2, 6).SkipLast(1).ToArray());
            // The second box at 12..13 does not touch the first at 5..6, so it is refused as
            // NotAdjacent.
            Assert.Contains("[error] Cannot add this area: NotAdjacent", s.Run("tp 12 1 12", "/land claim start", "tp 13 2 13", "/land claim end", "/land claim add"));
            s.Run("/land claim save Sheds");
            // After saving, Sheds holds only its first area; the refused one was not kept.
            Assert.Single(Claims(s).Single(c => c.Description == "Sheds").Areas);
        }

        [Fact]
        public void OverlapWithAnotherOwnersClaimIsStillRefused()
        {
            using var s = new HostSession(Mod);
            // A claim of a different owner covering the same box as Home, added straight to the
            // server list without commands.
            var other = new LandClaim { OwnedByPlayerUid = "bob-uid", LastKnownOwnerName = "Bob", Description = "Bob's" };
            other.AddArea(new Cuboidi(0, 1, 0, 20, 10, 20));
            s.Host.Server.World.Claims.Add(other);
            Assert.Contains("[error] Cannot add this area: it overlaps the claim Bob's of Bob", s.Run(Claim("Barn", 5, 1, 5, 10, 5, 10)));
        }

        [Fact]
        public void SubclaimsDoNotCountAgainstTheLimit()
        {
            using var s = new HostSession(Mod);
            // With a limit of one, Home uses it up; Barn still saves because it lies inside Home,
            // while Field, outside, is refused.
            s.Host.Server.Player.Role.LandClaimMaxAreas = 1;
            s.Run(Claim("Home", 0, 1, 0, 20, 10, 20));
            Assert.Contains("[chat] Claim Barn saved", s.Run(Claim("Barn", 5, 1, 5, 10, 5, 10)));
            Assert.Contains("[error] You have reached your limit of 1 land claims", s.Run(Claim("Field", 30, 1, 30, 40, 5, 40)));
        }

        [Fact]
        public void ListAndInfoShowTheTree()
        {
            using var s = HomeWithBarn();
            // Barn's list entry names its parent by description and ID; /land info at a spot
            // inside both shows Barn as a branch under Home.
            Assert.Contains("0: Home (4410 blocks)\n1: Barn (180 blocks) (Parent: Home [ID: 0])", s.Run("/land list"));
            Assert.Contains("[chat] Home (Player)\n└─ Barn (Player)", s.Run("tp 7 2 7", "/land info"));
        }

        [Fact]
        public void ParentWithChildrenCannotBeFreed()
        {
            using var s = HomeWithBarn();
            // Order matters: the parent is refused while Barn exists and freed once Barn is gone;
            // ID 0 still names Home after Barn is freed.
            Assert.Contains("[error] A claim that holds subclaims cannot be freed!", s.Run("/land free 0 confirm"));
            Assert.Contains("[chat] Claim Barn freed", s.Run("/land free 1 confirm"));
            Assert.Contains("[chat] Claim Home freed", s.Run("/land free 0 confirm"));
        }

        [Fact]
        public void GrantsPassDownToChildren()
        {
            using var s = HomeWithBarn();
            // The grant goes on Home (ID 0) only; the check is on Barn.
            s.Run("join Bob", "/land claim load 0", "/land claim grant Bob use", "/land claim save");
            var barn = Claims(s).Single(c => c.Description == "Barn");
            Assert.Equal(EnumBlockAccessFlags.Use, barn.PermittedPlayerUids["bob-uid"]);
            // barn is fetched once before the revoke and read again after, so this check relies on
            // the stored claim being changed in place rather than replaced.
            s.Run("/land claim load 0", "/land claim revoke Bob", "/land claim save");
            Assert.False(barn.PermittedPlayerUids.ContainsKey("bob-uid"));
        }

        [Fact]
        public void InnermostExplicitRuleDecides()
        {
            using var s = HomeWithBarn();
            // Bob joins first, so he is OtherPlayers[0]; his grant is on Barn alone.
            s.Run("join Bob", "/land claim load 1", "/land claim grant Bob all", "/land claim save");
            var bob = s.Host.Server.WorldImpl.OtherPlayers[0];
            var claims = s.Host.Server.World.Claims;
            // 7,2,7 lies in Barn, whose own rule grants Bob; 15,2,15 lies only in Home, which has
            // no rule for him.
            Assert.Equal(EnumWorldAccessResponse.Granted, claims.TestAccess(bob, new BlockPos(7, 2, 7), EnumBlockAccessFlags.BuildOrBreak));
            Assert.Equal(EnumWorldAccessResponse.LandClaimed, claims.TestAccess(bob, new BlockPos(15, 2, 15), EnumBlockAccessFlags.BuildOrBreak));
        }

        [Fact]
        public void ClientGetsParentsWithChildrenCutOutAfterSave()
        {
            using var s = HomeWithBarn();
            // The client's copy of the claims, filled from the server when claims are saved.
            var shown = s.Host.Client.WorldImpl.WorldMap.All;
            Assert.Contains(shown, c => c.Description == "Barn");
            var homePieces = shown.Where(c => c.Description == "Home").ToList();
            Assert.NotEmpty(homePieces);
            // Home arrives as pieces with Barn's box cut out, so no piece covers 7,2,7 inside Barn
            // but one covers 15,2,15.
            Assert.DoesNotContain(homePieces, c => c.PositionInside(new BlockPos(7, 2, 7)));
            Assert.Contains(homePieces, c => c.PositionInside(new BlockPos(15, 2, 15)));
        }

        [Fact]
        public void ChangeOwnerPassesTheTreeOnSave()
        {
            using var s = HomeWithBarn();
            s.Run("join Bob", "/land claim load 0");
            // changeowner only stages the transfer; ownership moves on save, for the whole tree.
            Assert.Contains("Run /land claim save to complete the transfer.", s.Run("/land claim changeowner Bob"));
            s.Run("/land claim save");
            Assert.All(Claims(s), c => Assert.Equal("bob-uid", c.OwnedByPlayerUid));
            // An unknown name is refused with an error.
            Assert.Contains("[error] The new owner was not found.", s.Run("/land claim changeowner Nobody"));
        }

        [Fact]
        public void ChangeOwnerOfAClaimOneNoLongerOwnsIsRefused()
        {
            using var s = HomeWithBarn();
            // After Home and Barn pass to Bob, the console player tries again on the still-loaded
            // claim.
            s.Run("join Bob", "join Carol", "/land claim load 0", "/land claim changeowner Bob", "/land claim save");
            Assert.Contains("[error] Load the parent claim first", s.Run("/land claim changeowner Carol"));
        }

        [Fact]
        public void ConfigCanTurnItOffAndTheDebugLogIsWritten()
        {
            // A fresh data folder with a config that turns the feature off, written before the
            // session starts so it is read at startup.
            var data = Directory.CreateTempSubdirectory();
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "OverlapClaimsConfig.json"), "{ \"Enabled\": false }");
            using var s = new HostSession(data, Mod);
            s.Run(Claim("Home", 0, 1, 0, 20, 10, 20));
            // Disabled, an overlap with the player's own claim is refused like any other overlap.
            Assert.Contains("[error] Cannot add this area: it overlaps the claim Home", s.Run(Claim("Barn", 5, 1, 5, 10, 5, 10)));
            // Keys absent from the written file appear after startup, so the file is rewritten
            // with RequireSameOwner at its default.
            Assert.Contains("\"RequireSameOwner\": true", File.ReadAllText(Path.Combine(data.FullName, "ModConfig", "OverlapClaimsConfig.json")));
            // The debug log goes under the test binaries' folder, not the data folder.
            Assert.Contains("=== MOD STARTED ===", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", "overlapclaims-debug.txt")));
        }

        [Fact]
        public void JoinedPlayersInsideNestedClaimsActAsTheirGrantsSay()
        {
            using var s = HomeWithBarn();
            // Only Bob gets a grant, on Barn; Carol has none.
            s.Run("join Bob", "join Carol", "/land claim load 1", "/land claim grant Bob all", "/land claim save");
            Assert.Contains("Placed game:planks-oak at 7, 2, 7", s.Run("as Bob place game:planks-oak 7 2 7"));
            Assert.Contains("[error] This area is claimed by", s.Run("as Bob place game:planks-oak 15 2 15"));
            Assert.Contains("[error] This area is claimed by", s.Run("as Carol place game:planks-oak 7 2 8"));
            // The console player owns both claims and places without a grant.
            Assert.Contains("Placed game:planks-oak at 7, 2, 8", s.Run("place game:planks-oak 7 2 8"));
        }
    }
}
