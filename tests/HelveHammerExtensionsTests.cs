/*
 * Checks the 021_HelveHammerExtensions rule that decides whether the helve hammer may work an item
 * on an anvil, read through the helve console command after a recipe is chosen. It covers the
 * defaults written to helvehammerext.json, the result for each recipe on an iron anvil, the game
 * rule kept on a copper anvil, and configs written before startup through StartWithConfig,
 * including one that cannot be parsed.
 */
using Host;
using Xunit;

namespace Tests
{
    public class HelveHammerExtensionsTests
    {
        const string Mod = "021_HelveHammerExtensions";

        static string ConfigFile(GameHost host) => Path.Combine(host.DataPath, "ModConfig", "helvehammerext.json");

        /// <summary>A host whose config folder already holds the given helvehammerext.json.</summary>
        static (GameHost host, StringWriter output) StartWithConfig(string json)
        {
            // Each call gets its own temporary folder, so the config written here is the one read
            // at startup.
            var data = Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "helvehammerext.json"), json);
            var output = new StringWriter();
            return (new GameHost(output, data).Start(new[] { Mod }), output);
        }

        static string Run(GameHost host, StringWriter output, params string[] lines)
        {
            // Clearing first means only the output of these lines is returned; startup text stays
            // in the writer until the first call.
            output.GetStringBuilder().Clear();
            foreach (var line in lines) host.Execute(line);
            return output.ToString();
        }

        [Fact]
        public void ConfigIsWrittenWithDefaults()
        {
            using var s = new HostSession(Mod);
            var config = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(ConfigFile(s.Host)));
            Assert.True((bool)config["DefaultWorkable"]);
            Assert.False((bool)config["AllWorkable"]);
            Assert.Equal(3, (int)config["AnvilTier"]);
        }

        [Fact]
        public void RecipeAttributeDecidesTheHelveModeOnATierThreeAnvil()
        {
            using var s = new HostSession(Mod);
            s.Run("place game:anvil-iron 5 1 5", "give game:workitem-iron", "use 5 1 5");
            Assert.Contains("Helve hammer: TestSufficientVoxelsWorkable", s.Run("recipe 5 1 5 ironplate", "helve 5 1 5"));
            // With the defaults, the plate and axe recipes are workable but the hoe recipe is not.
            Assert.Contains("Helve hammer: NotWorkable", s.Run("recipe 5 1 5 ironhoe", "helve 5 1 5"));
            Assert.Contains("Helve hammer: TestSufficientVoxelsWorkable", s.Run("recipe 5 1 5 ironaxe", "helve 5 1 5"));
        }

        [Fact]
        public void StartLogsThePatchedMethods()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("[server helvehammerext] Notification: Harmony Patched Methods: GetHelveWorkableMode, ", s.Startup);
        }

        [Fact]
        public void AnvilBelowTheTierLeavesTheGameRule()
        {
            using var s = new HostSession(Mod);
            s.Run("place game:anvil-copper 6 1 5", "give game:workitem-iron", "use 6 1 5");
            // The copper anvil is below the default tier of 3, so the iron plate stays
            // NotWorkable.
            Assert.Contains("Helve hammer: NotWorkable", s.Run("recipe 6 1 5 ironplate", "helve 6 1 5"));
        }

        [Fact]
        public void AllWorkableAndTierComeFromTheConfigFile()
        {
            var (host, output) = StartWithConfig("{ \"AllWorkable\": true, \"AnvilTier\": 2 }");
            try
            {
                Run(host, output, "place game:anvil-copper 6 1 5", "give game:workitem-iron", "use 6 1 5");
                // With AllWorkable set to true and the tier set to 2, the copper anvil qualifies
                // and even the hoe becomes workable.
                Assert.Contains("Helve hammer: TestSufficientVoxelsWorkable", Run(host, output, "recipe 6 1 5 ironhoe", "helve 6 1 5"));
                // The DefaultWorkable key, missing from the written file, is saved back with its
                // default.
                Assert.Contains("\"DefaultWorkable\": true", File.ReadAllText(ConfigFile(host)));
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void UnreadableConfigIsReplacedByDefaults()
        {
            var (host, output) = StartWithConfig("{ not json");
            try
            {
                // The warning comes from the startup output, because Run has not been called to
                // clear the writer.
                Assert.Contains("Warning: Could not read helvehammerext.json (", output.ToString());
                // The unreadable file is replaced with a file holding the defaults.
                Assert.Contains("\"AnvilTier\": 3", File.ReadAllText(ConfigFile(host)));
            }
            finally { host.Stop(); }
        }
    }
}
