/*
 * Tests a client post-processing shader mod: its YAML config files under ModConfig/quarinia and
 * their mirroring into client settings, the config dialog opened with .xv, the shader programs and
 * per-frame renderer output, and the reload of edited files with values clamped to range.
 */
using Host;
using Xunit;

namespace Tests
{
    public class QuariniaTests
    {
        const string Mod = "027_quarinia";

        /// <summary>
        /// Path of one config file by its name prefix, under the session's data folder.
        /// </summary>
        static string Yaml(HostSession s, string prefix) => Path.Combine(s.Host.DataPath, "ModConfig", "quarinia", prefix + ".yaml");

        [Fact]
        public void ConfigFilesAreWrittenWithDefaultsAndMirroredIntoClientSettings()
        {
            using var s = new HostSession(Mod);
            var edge = File.ReadAllText(Yaml(s, "edgeeffects"));
            Assert.Contains("version: 1", edge);
            // Carriage returns are stripped so the two-line match holds with either line ending.
            Assert.Contains("# Higher sensitivity detects more edges.\nsensitivity: 1.00", edge.Replace("\r", ""));
            Assert.Contains("phosphor-type: 4", File.ReadAllText(Yaml(s, "crt")));
            Assert.Contains("color-depth: 8", File.ReadAllText(Yaml(s, "paletteswap")));
            Assert.Equal(1.4f, s.Host.Client.Settings.Float["brightness"]);
            Assert.Equal(8, s.Host.Client.Settings.Int["color-depth"]);
        }

        [Fact]
        public void EnabledRenderersDrawWithTheirSettingsAsUniforms()
        {
            using var s = new HostSession(Mod);
            var programs = s.Host.Client.ShaderImpl.Programs;
            Assert.True(programs["edgeeffects_fx"].Compiled && programs["paletteswap_fx"].Compiled && programs["crt_fx"].Compiled);
            Assert.Contains("uniform float crtBrightness;", programs["crt_fx"].FragmentShader.Code);
            Assert.DoesNotContain("EdgeEffectsRenderer", s.Run("frame"));
            var frame = s.Run(".xv", "gui switch-EdgeEffectsConfig-Enabled on", "gui tabs 1", "gui switch-PaletteSwapConfig-Enabled on", "gui slider-PaletteSwapConfig-ColorDepth 3", "frame");
            // Without an OpenGL context the edge renderer can't draw, so only the not-drawn notice
            // is checked.
            if (!GlContext.Available)
            {
                Assert.Contains("EdgeEffectsRenderer (AfterFinalComposition): not drawn, it calls OpenGL directly", frame);
                return;
            }
            // Settings reach the shader as uniforms named with the renderer prefix; the slider
            // value 3 shows up as paletteswapColorDepth.
            Assert.Contains("[frame] EdgeEffectsRenderer (AfterFinalComposition): mesh of 3 vertices with shader edgeeffects_fx {edgeeffectsEdgeRadius=1, edgeeffectsEdgeType=0, edgeeffectsSensitivity=1,", frame);
            Assert.Contains("[frame] PaletteSwapRenderer (AfterFinalComposition): mesh of 3 vertices with shader paletteswap_fx {paletteswapBlueRemapping=0, paletteswapBlueSaturation=1, paletteswapColorDepth=3,", frame);
            Assert.Contains("paletteswapSynthwavePalette=0, primaryScene=texture #", frame);
            // Edge effects draw before palette swap in the frame; CRT, left disabled, is not
            // drawn.
            Assert.True(frame.IndexOf("EdgeEffectsRenderer") < frame.IndexOf("PaletteSwapRenderer"));
            Assert.DoesNotContain("CRTShaderRenderer", frame);
        }

        [Fact]
        public void DialogEditsLiveAndSavesOnClose()
        {
            using var s = new HostSession(Mod);
            var shown = s.Run(".xv", "frame");
            Assert.Contains("[frame] ConfigGUI: tabs [Edge Effects] | Palette Swap | CRT", shown);
            // Sensitivity 1.00 shows as slider position 100 of 0..100, so 50 sets 0.50.
            Assert.Contains("ConfigGUI: slider 100 in 0..100 '1.00' at 188, 168", shown);
            s.Run("gui switch-EdgeEffectsConfig-Enabled on", "gui slider-EdgeEffectsConfig-Sensitivity 50");
            Assert.True(s.Host.Client.Settings.Bool["enabled"]);
            Assert.Equal(0.5f, s.Host.Client.Settings.Float["sensitivity"]);
            // Settings change live, but the file keeps the old value until the dialog closes.
            Assert.Contains("sensitivity: 1.00", File.ReadAllText(Yaml(s, "edgeeffects")));
            Assert.Contains("ConfigGUI: tabs Edge Effects | Palette Swap | [CRT]", s.Run("gui tabs 2", "frame"));
            // .xv again closes the dialog and writes the file.
            Assert.DoesNotContain("ConfigGUI", s.Run(".xv", "frame"));
            var saved = File.ReadAllText(Yaml(s, "edgeeffects"));
            Assert.Contains("enabled: true", saved);
            Assert.Contains("sensitivity: 0.50", saved);
        }

        [Fact]
        public void ChangedFilesAreReloadedAndClampedToTheirRanges()
        {
            using var s = new HostSession(Mod);
            var crt = Yaml(s, "crt");
            File.WriteAllText(crt, File.ReadAllText(crt).Replace("brightness: 1.40", "brightness: 3.5").Replace("phosphor-size: 1", "phosphor-size: 0"));
            // Moving the write time five seconds ahead marks the file as changed so the tick loop
            // reloads it.
            File.SetLastWriteTime(crt, DateTime.Now.AddSeconds(5));
            s.Run(".xv", "tick 2");
            // 3.5 is clamped to 2, and phosphor-size 0 to 1.
            Assert.Equal(2f, s.Host.Client.Settings.Float["brightness"]);
            Assert.Equal(1, s.Host.Client.Settings.Int["phosphor-size"]);
            Assert.Contains("slider 100 in 0..100 '2.00'", s.Run("gui tabs 2", "frame"));
        }
    }
}
