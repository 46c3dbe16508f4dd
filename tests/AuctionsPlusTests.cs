/*
 * Tests of a trader-bounty mod, each run against a hosted server and client. Each test starts a
 * HostSession with the mod, drives it with console-style commands, chat commands and GUI clicks,
 * and then checks one of four things: the text those produce, the config file, the raw save entry,
 * or world state. Start writes a one-tier config so every generated bounty, and so every asserted
 * sentence, is the same fixed text. Every session is disposed at the end of its test. The restart
 * test opens a second session on the first one's data folder to see what the save kept.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class AuctionsPlusTests
    {
        /// <summary>
        /// Mod name given to HostSession to load; the restart test passes it again for the second
        /// session.
        /// </summary>
        const string Mod = "029_auctionsplus";

        /// <summary>A host whose bounties.json has one tier: 4 flax fibers for 1 copper ingot, names instead of icons in chat.</summary>
        static HostSession Start(params string[] more)
        {
            // Each call gets its own temporary data folder, so no two tests share a config or a
            // save; the config is written before the session starts, so the mod reads it instead
            // of writing its own defaults.
            var data = Directory.CreateTempSubdirectory();
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            // MinQuantity equals MaxQuantity in both lists, so every bounty needs exactly 4 flax
            // fibers and pays exactly 1 copper ingot, which the asserted texts spell out;
            // UseItemIconsInChat false makes chat show item names, not icons.
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "bounties.json"), @"{ ""UseItemIconsInChat"": false,
  ""BountyTiers"": [ { ""Code"": ""Common"", ""Color"": ""#d6c39a"", ""MaxRewardHours"": 72, ""Weight"": 1,
    ""Needs"": [ { ""Type"": ""item"", ""Code"": ""game:flaxfibers"", ""MinQuantity"": 4, ""MaxQuantity"": 4 } ],
    ""Rewards"": [ { ""Type"": ""item"", ""Code"": ""game:ingot-copper"", ""MinQuantity"": 1, ""MaxQuantity"": 1 } ] } ] }");
            // Extra mod names ride along after the bounty mod, as Th3Essentials does for the
            // Discord relay test.
            return new HostSession(data, new[] { Mod }.Concat(more).ToArray());
        }

        /// <summary>
        /// A missing save entry becomes an empty string, so the Contains checks fail instead of
        /// throwing.
        /// </summary>
        static string SaveData(HostSession s) => Encoding.UTF8.GetString(s.Host.Server.WorldManager.SaveGame.GetData("bounties:trader-bounties") ?? new byte[0]);

        [Fact]
        public void DefaultConfigIsWritten()
        {
            // No data folder is given here, so the mod finds no config and writes its defaults,
            // which include a 24-hour generation interval and a Masterwork tier but no gear-rusty
            // need.
            using var s = new HostSession(Mod);
            var config = File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "bounties.json"));
            Assert.Contains("\"GenerationIntervalHours\": 24", config);
            Assert.Contains("Masterwork", config);
            Assert.DoesNotContain("gear-rusty", config);
        }

        [Fact]
        public void ABrokenConfigFileIsLeftForTheAdminToMend()
        {
            var data = Directory.CreateTempSubdirectory();
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig")).FullName, "bounties.json");
            // Truncated JSON; the check below expects the file to be byte-for-byte unchanged after
            // startup, neither replaced nor overwritten with defaults.
            File.WriteAllText(path, "{ \"BountyTiers\": [ { \"Code\": \"Rare\" ");
            using var s = new HostSession(data, Mod);
            Assert.Equal("{ \"BountyTiers\": [ { \"Code\": \"Rare\" ", File.ReadAllText(path));
        }

        [Fact]
        public void BountiesAreGeneratedOnScheduleAndRelayed()
        {
            using var s = Start("Th3Essentials");
            // Advancing 25 game hours is what lets the schedule post bounty #1 on its own; the
            // first tick lets the spawned trader settle before time moves.
            var output = s.Run("spawn game:trader 3.5 1 3.5", "tick 10", "hours 25", "tick 10");
            Assert.Contains("[chat] New <font color=\"#d6c39a\">Common</font> bounty posted! #1 | Deliver 4x Flax fibers - Reward: 1x Copper ingot. Visit <a href=\"bounties://waypoint/1\">Trader</a>", output);
            Assert.Contains("Discord relay (not sent): **New Common bounty posted!** #1", output);
        }

        [Fact]
        public void CommandKeywordsInEnglishAndSpanish()
        {
            using var s = Start();
            s.Run("spawn game:trader 3.5 1 3.5");
            // generar, lista and reclamar are taken as generate, list and claim; 72h left comes
            // from the tier's MaxRewardHours, and tier 2 is refused because the config defines
            // only one tier.
            Assert.Contains("Bounty #1 posted at Trader: deliver 4x Flax fibers for 1x Copper ingot", s.Run("/bounties generar 1"));
            Assert.Contains("#1 [Common] deliver 4x Flax fibers for 1x Copper ingot at Trader (72h left)", s.Run("/bounties lista"));
            Assert.Contains("[error] The tier must be a number from 1 to 1.", s.Run("/bounties generate 2"));
            Assert.Contains("Claim bounties in the Rewards tab", s.Run("/bounties reclamar"));
            // With the controlserver privilege removed from the host player, clearing is refused,
            // while the commands above still run.
            s.Host.Server.Player.PrivilegeSet.Remove(Privilege.controlserver);
            Assert.Contains("[error] You may not clear bounties.", s.Run("/bounties clear"));
        }

        [Fact]
        public void TalkingDiscoversTheTraderAndTheSaveKeepsIt()
        {
            using var s = Start();
            // Just talking to the trader is enough to write the player's UID into the save entry.
            s.Run("spawn game:trader 3.5 1 3.5", "talk 1");
            Assert.Contains(global::Host.GameHost.PlayerUid, SaveData(s));
            s.Run("/bounties generate");
            // The stored entry is emptied by hand before Stop; the later checks pass only if the
            // mod writes its state again on shutdown, active bounty and need included.
            s.Host.Server.WorldManager.SaveGame.StoreData("bounties:trader-bounties", new byte[0]);
            s.Host.Stop();
            Assert.Contains("\"Active\"", SaveData(s));
            Assert.Contains("game:flaxfibers", SaveData(s));
        }

        [Fact]
        public void RewardsTabListsAndClaimsTheBounty()
        {
            using var s = Start();
            s.Run("spawn game:trader 3.5 1 3.5", "/bounties generate", "trade 1", "click tabs 1");
            // The Rewards tab is tab 1, and its list holds one cell with the reward, the need and
            // the tier name.
            Assert.Contains("list of 1: BountyCellEntry: item 1x Copper ingot | item 4x Flax fibers | richtext 'Common'", s.Run("frame"));
            Assert.Contains("[error] Bounty #1 needs 4x Flax fibers; you do not carry enough.", s.Run("click rewardslist 0", "click claimReward"));
            // Of the 6 fibers given, the claim takes 4 and leaves 2 in the active slot 0; the
            // ingot is given into hotbar slot 1.
            var output = s.Run("give game:flaxfibers 6", "click rewardslist 0", "click claimReward", "inv");
            Assert.Contains("[chat] Bounty #1 claimed: you delivered 4x Flax fibers and received 1x Copper ingot from Trader.", output);
            // A second, player-wide line reports the same claim in the third person.
            Assert.Contains("[chat] Bounty claimed! Player delivered 4x Flax fibers for 1x Copper ingot.", output);
            Assert.Contains("hotbar 0 (active): 2x Flax fibers", output);
            Assert.Contains("hotbar 1: 1x Copper ingot", output);
            // A claimed bounty is gone from the trader's list.
            Assert.Contains("This trader has no rewards right now.", s.Run("frame"));
        }

        [Fact]
        public void ClaimFromTooFarIsRefused()
        {
            using var s = Start();
            // The trader stands at x 20.5 instead of 3.5 as in the other tests, and from there the
            // claim is refused for distance, though the fibers are carried.
            s.Run("spawn game:trader 20.5 1 3.5", "/bounties generate", "give game:flaxfibers 4", "trade 1", "click tabs 1", "click rewardslist 0");
            Assert.Contains("[error] You are too far from the trader.", s.Run("click claimReward"));
        }

        [Fact]
        public void WaypointsFromCommandAndChatLink()
        {
            using var s = Start();
            s.Run("spawn game:trader 3.5 1 3.5", "/bounties generate");
            Assert.Contains("[chat] Waypoint added for Trader.", s.Run("/bounties waypoint 1"));
            // Calls the client's handler for the bounties link scheme directly, with the same URL
            // the chat announcement carries; Sync then lets the server's answer arrive, and Run
            // with no commands only collects that output.
            s.Host.Client.LinkProtocols["bounties"](new LinkTextComponent(s.Host.Client, "Trader", CairoFont.WhiteDetailText(), "bounties://waypoint/1"));
            s.Host.Sync();
            Assert.Contains("[chat] Waypoint added for Trader.", s.Run());
            var layer = s.Host.Server.ModLoaderImpl.GetModSystem<WorldMapManager>().MapLayers.OfType<WaypointMapLayer>().Single();
            // Two waypoints, one from the command and one from the link, the first with the trader
            // icon at the trader's x of 3.5.
            Assert.Equal(2, layer.Waypoints.Count);
            Assert.Equal("trader", layer.Waypoints[0].Icon);
            Assert.Equal(3.5, layer.Waypoints[0].Position.X);
            // marcador is taken as waypoint; no bounty #9 exists.
            Assert.Contains("[error] That bounty is not available.", s.Run("/bounties marcador 9"));
        }

        [Fact]
        public void TimeLeftOnABountyIsKeptAcrossARestart()
        {
            string data;
            using (var s = Start())
            {
                data = s.Host.DataPath;
                // Ten game hours pass before quit, so the reloaded 62h left is the 72h tier limit
                // minus those 10 hours, not a fresh 72.
                s.Run("spawn game:trader 3.5 1 3.5", "/bounties generate", "hours 10", "quit");
            }
            using var again = new HostSession(new DirectoryInfo(data), Mod);
            Assert.Contains("at Trader (62h left)", again.Run("/bounties list"));
        }

        [Fact]
        public void AJoinedPlayerMayNotGenerateOrClearBounties()
        {
            using var s = Start();
            // join adds a second player, and "as Bob" runs a command as him; he may list bounties
            // but neither generate nor clear them.
            s.Run("spawn game:trader 3.5 1 3.5", "join Bob");
            Assert.Contains("[error] You may not generate bounties.", s.Run("as Bob /bounties generate"));
            s.Run("/bounties generate");
            Assert.Contains("[error] You may not clear bounties.", s.Run("as Bob /bounties clear"));
            Assert.Contains("(72h left)", s.Run("as Bob /bounties list"));
        }
    }
}
