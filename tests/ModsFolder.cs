/*
 * Builds a throwaway mods folder under the temp path for one host run, and the returned path is
 * handed to GameHost.Start, as the Cartographer test does.
 */
using Host;

namespace Tests
{
    /// <summary>A mods folder of its own for a test: copies of built mods beside content mods (modinfo only) the test names.</summary>
    public static class ModsFolder
    {
        public static string With(string[] builtMods, params (string id, string version)[] contentMods)
        {
            var mods = Path.Combine(Path.GetTempPath(), "vsmods-" + Guid.NewGuid().ToString("N"));
            foreach (var mod in builtMods)
            {
                var built = Path.Combine(GameHost.FindModsFolder(), mod);
                // Files are copied one by one under the same relative paths, creating each
                // directory first. File.Copy without overwrite meets no existing files because the
                // folder name holds a fresh GUID.
                foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(mods, mod, Path.GetRelativePath(built, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
            foreach (var (id, version) in contentMods)
            {
                Directory.CreateDirectory(Path.Combine(mods, id));
                // A content mod is only a modinfo.json with type content, its id as both modid and
                // name, and the given version.
                File.WriteAllText(Path.Combine(mods, id, "modinfo.json"), "{ \"type\": \"content\", \"modid\": \"" + id + "\", \"name\": \"" + id + "\", \"version\": \"" + version + "\" }");
            }
            return mods;
        }
    }
}
