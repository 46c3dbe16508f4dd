/*
 * Checks a mod that stops land claims from blocking players and adds a trader reputation. Building
 * and theft near traders raise anger, anger decays over game hours, trades carry a markup, and
 * killing a trader starts a blood feud. Tests drive the session with commands and read "/npz
 * status" output and the player's noprotectedzones watched attributes. xUnit builds a new instance
 * for each test and calls Dispose after it, so the Harmony patches are removed between tests.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class NoprotectedzonesTests : IDisposable
    {
        const string Mod = "018_Noprotectedzones";

        /// <summary>The mod never unpatches (the game never unloads it); the tests' process goes on with other mods.</summary>
        public void Dispose() => new HarmonyLib.Harmony("noprotectedzones").UnpatchAll("noprotectedzones");

        /// <summary>
        /// GetDouble returns 0 when the attribute is absent, so a player the mod never angered
        /// reads 0.
        /// </summary>
        static double Anger(HostSession s) => s.Host.Server.Player.Entity.WatchedAttributes.GetDouble("noprotectedzones:anger");

        [Fact]
        public void ClaimsNoLongerBlockAnyone()
        {
            using var s = new HostSession(Mod);
            // The claim belongs to another uid and covers 0 to 10 on every axis. Removing
            // buildblockseverywhere takes away the privilege that bypasses claims, so neither the
            // null claimant nor the placement comes from that bypass.
            var claim = new LandClaim { OwnedByPlayerUid = "someone-else", LastKnownOwnerName = "Someone" };
            claim.AddArea(new Cuboidi(0, 0, 0, 10, 10, 10));
            s.Host.Server.World.Claims.Add(claim);
            s.Host.Server.Player.PrivilegeSet.Remove(Privilege.buildblockseverywhere);
            Assert.Null(s.Host.Server.WorldImpl.WorldMap.GetBlockingLandClaimant(s.Host.Server.Player, new BlockPos(5, 1, 5), EnumBlockAccessFlags.BuildOrBreak));
            Assert.Contains("Placed game:planks-oak at 5, 1, 5", s.Run("place game:planks-oak 5 1 5"));
        }

        [Fact]
        public void TheftAndBuildingNearATraderRaiseAnger()
        {
            using var s = new HostSession(Mod);
            s.Run("spawn game:trader 3.5 1 3.5");
            // Placing a tool rack and using it near the trader at 3.5 1 3.5 gives 4.0 anger, the
            // Gouging tier and a trade markup of 2. ConfigFileIsWrittenAndRead gets 2.0 from the
            // same steps with TheftAnger 1.0.
            var output = s.Run("place game:toolrack 4 1 4", "use 4 1 4", "/npz status");
            Assert.Contains("The trader network has marked you a thief", output);
            Assert.Contains("Standing with traders: Gouging. Anger: 4.0.", output);
            Assert.Equal(2f, s.Host.Server.Player.Entity.WatchedAttributes.GetFloat("noprotectedzones:trademarkup"));
        }

        [Fact]
        public void ReputationIsKeptInTheSave()
        {
            var data = Directory.CreateTempSubdirectory();
            // "quit" ends the first session and it is disposed before the second opens the same
            // data folder, so the anger has to come back from the save.
            using (var s = new HostSession(data, Mod)) s.Run("spawn game:trader 3.5 1 3.5", "place game:toolrack 4 1 4", "use 4 1 4", "quit");
            using var again = new HostSession(data, Mod);
            Assert.Contains("Standing with traders: Gouging. Anger: 4.0.", again.Run("/npz status"));
        }

        [Fact]
        public void FarFromTradersNothingCounts()
        {
            using var s = new HostSession(Mod);
            // The same steps with the trader at 30.5 1 30.5 leave anger at 0, so at that distance
            // neither action counts.
            s.Run("spawn game:trader 30.5 1 30.5", "place game:toolrack 4 1 4", "use 4 1 4");
            Assert.Equal(0, Anger(s));
        }

        [Fact]
        public void AngerDecaysWithGameHours()
        {
            using var s = new HostSession(Mod);
            // One game hour takes 4.0 down to 2.5, the DecayPerHour of 1.5 that the written config
            // shows, and the tier drops to Annoyed.
            s.Run("spawn game:trader 3.5 1 3.5", "place game:toolrack 4 1 4", "use 4 1 4", "hours 1");
            Assert.Contains("Standing with traders: Annoyed. Anger: 2.5.", s.Run("/npz status"));
        }

        [Fact]
        public void KillingATraderStartsTheBloodFeudAndProvokesTraders()
        {
            using var s = new HostSession(Mod);
            s.Run("spawn game:trader 3.5 1 3.5", "spawn game:trader 6.5 1 6.5");
            // Killing the first trader sets anger to 20.0 and starts a blood feud. After two ticks
            // the second trader, Entities[1], is in the aggressiveondamage state, and within five
            // more ticks it hits the player.
            var output = s.Run("kill 1", "/npz status", "tick 2");
            Assert.Contains("Every trader will attack you on sight for a year", output);
            Assert.Contains("Standing with traders: Hostile. Anger: 20.0. Blood-feud days left: 108.0.", output);
            var other = (EntityTradingHumanoid)s.Host.Server.WorldImpl.Entities[1];
            Assert.True(other.GetBehavior<EntityBehaviorEmotionStates>().IsInEmotionState("aggressiveondamage"));
            Assert.Contains("Player takes 4 BluntAttack damage from game:trader #2", s.Run("tick 5"));
        }

        [Fact]
        public void MarkupRaisesCostAndLowersGain()
        {
            using var s = new HostSession(Mod);
            // With the markup of 2 from the theft, buying offer 0 costs 6 gears and selling four
            // sticks gains 3.
            s.Run("spawn game:trader 3.5 1 3.5", "place game:toolrack 4 1 4", "use 4 1 4", "trade 1");
            Assert.Contains("Total cost: 6 gears", s.Run("trade 1 buy 0"));
            Assert.Contains("Total gain: 3 gears", s.Run("give game:stick 4", "trade 1 sell"));
        }

        [Fact]
        public void HudBadgeShowsTheMoodInTraderTerritory()
        {
            using var s = new HostSession(Mod);
            // With no trader nearby, no badge is drawn. Once one spawns next to the player,
            // entering its territory posts the message and the badge reads neutral.
            Assert.DoesNotContain("traderMoodHud", s.Run("tick 2", "frame"));
            var output = s.Run("spawn game:trader 3.5 1 3.5", "tick 2", "frame");
            Assert.Contains("You've entered trader territory. Traders will deal fairly", output);
            Assert.Contains("[frame]   text 'Traders: neutral — fair prices'", output);
        }

        [Fact]
        public void ClearResetsTheStanding()
        {
            using var s = new HostSession(Mod);
            // /npz clear brings anger and blood-feud days back to 0 and the standing to Neutral.
            s.Run("spawn game:trader 3.5 1 3.5", "kill 1");
            Assert.Contains("Your standing with the traders has been reset.", s.Run("/npz clear"));
            Assert.Contains("Standing with traders: Neutral. Anger: 0.0. Blood-feud days left: 0.0.", s.Run("/npz status"));
        }

        [Fact]
        public void ConfigFileIsWrittenAndRead()
        {
            var data = Directory.CreateTempSubdirectory();
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            // The given config sets ShowNpzHelp false and TheftAnger 1.0. Keys it leaves out, such
            // as DecayPerHour, are written back with defaults, and a bare /npz answers with a
            // short error.
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "noprotectedzones.json"), "{ \"ShowNpzHelp\": false, \"TheftAnger\": 1.0 }");
            using var s = new HostSession(data, Mod);
            Assert.Contains("[error] Unknown command. Try /npz status or /npz clear.", s.Run("/npz"));
            s.Run("spawn game:trader 3.5 1 3.5", "place game:toolrack 4 1 4", "use 4 1 4");
            Assert.Equal(2.0, Anger(s));
            Assert.Contains("\"DecayPerHour\": 1.5", File.ReadAllText(Path.Combine(data.FullName, "ModConfig", "noprotectedzones.json")));
        }

        [Fact]
        public void AJoinedPlayerBuildsInsideAnotherPlayersClaim()
        {
            using var s = new HostSession(Mod);
            // The host player claims the cuboid from 0 1 0 to 10 5 10 and saves it as Home. Bob, a
            // different player, then places and breaks at 5 1 5 inside it.
            s.Run("join Bob", "/land claim new", "tp 0 1 0", "/land claim start", "tp 10 5 10", "/land claim end", "/land claim add", "/land claim save Home");
            Assert.Contains("Placed game:planks-oak at 5, 1, 5", s.Run("as Bob place game:planks-oak 5 1 5"));
            Assert.Contains("Broke game:planks-oak at 5, 1, 5", s.Run("as Bob break 5 1 5"));
        }
    }
}
