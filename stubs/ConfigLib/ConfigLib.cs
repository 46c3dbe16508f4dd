// Stand-in for the ConfigLib mod: other mods register a settings page drawn with ImGui each frame.
// `.configlib <page> [save|restore|defaults]` draws one frame of a page, pressing the named button.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ImGuiNET;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ConfigLib
{
    public class ControlButtons
    {
        public bool Save;
        public bool Restore;
        public bool Defaults;
        public bool Reload;
    }

    public class ConfigLibModSystem : ModSystem
    {
        readonly Dictionary<string, Action<string, ControlButtons>> pages = new Dictionary<string, Action<string, ControlButtons>>();
        static bool resolverSet;

        public IEnumerable<string> Domains => pages.Keys;

        public void RegisterCustomConfig(string domain, Action<string, ControlButtons> drawDelegate) => pages[domain] = drawDelegate;

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.ChatCommands.Create("configlib")
                .WithDescription("Draws one frame of a registered settings page")
                .WithArgs(api.ChatCommands.Parsers.OptionalAll("page [save|restore|defaults]"))
                .HandleWith(args =>
                {
                    var words = ((string)args[0] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                    string button = words.Count > 0 && new[] { "save", "restore", "defaults" }.Contains(words[^1]) ? words[^1] : null;
                    if (button != null) words.RemoveAt(words.Count - 1);
                    var page = string.Join(" ", words);
                    if (!pages.TryGetValue(page, out var draw))
                        return TextCommandResult.Success("Pages: " + string.Join(", ", pages.Keys));
                    var buttons = new ControlButtons { Save = button == "save", Restore = button == "restore", Defaults = button == "defaults" };
                    try
                    {
                        DrawFrame(page, draw, buttons);
                    }
                    catch (Exception e) when (e is DllNotFoundException || e is TypeInitializationException || e is EntryPointNotFoundException)
                    {
                        return TextCommandResult.Error("ImGui's native library (cimgui) is not available on this machine (" + RuntimeInformation.ProcessArchitecture + "): the page can't be drawn");
                    }
                    return TextCommandResult.Success("Drew page " + page);
                });
        }

        static void DrawFrame(string page, Action<string, ControlButtons> draw, ControlButtons buttons)
        {
            SetResolver();
            var context = ImGui.CreateContext();
            try
            {
                var io = ImGui.GetIO();
                io.DisplaySize = new System.Numerics.Vector2(1280, 720);
                io.Fonts.AddFontDefault();
                io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
                ImGui.NewFrame();
                ImGui.Begin(page);
                draw(page, buttons);
                ImGui.End();
                ImGui.Render();
            }
            finally
            {
                ImGui.DestroyContext(context);
            }
        }

        /// <summary>ImGui.NET's native library ships under runtimes/&lt;rid&gt;/native beside the assembly.</summary>
        static void SetResolver()
        {
            if (resolverSet) return;
            resolverSet = true;
            NativeLibrary.SetDllImportResolver(typeof(ImGui).Assembly, (name, assembly, path) =>
            {
                var dir = Path.GetDirectoryName(typeof(ImGui).Assembly.Location);
                var rid = (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                var native = Directory.Exists(Path.Combine(dir, "runtimes", rid, "native")) ? Directory.GetFiles(Path.Combine(dir, "runtimes", rid, "native")).FirstOrDefault(f => Path.GetFileName(f).Contains(name)) : null;
                return native != null ? NativeLibrary.Load(native) : IntPtr.Zero;
            });
        }
    }
}

namespace ImGuiNET
{
    /// <summary>ImGui calls newer than the ImGui.NET package served here, which ConfigLib's own ImGui offers the mods.</summary>
    public static class ImGuiNewerCalls
    {
        extension(ImGui)
        {
            /// <summary>A tooltip for the last item, shown while it is hovered.</summary>
            public static void SetItemTooltip(string text)
            {
                if (ImGui.IsItemHovered()) ImGui.SetTooltip(text);
            }
        }
    }
}
