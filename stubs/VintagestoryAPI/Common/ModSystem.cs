// Stand-in for the engine's mod loading types: ModSystem and the loaded Mod with its info.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }

        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public class ModInfo
    {
        public string Type;
        public string ModID;
        public string Name;
        public string Version;
    }

    public class Mod
    {
        public ModInfo Info { get; }
        public ILogger Logger { get; }
        public string FileName { get; }
        public string SourcePath { get; }
        public IReadOnlyCollection<ModSystem> Systems => systems;
        readonly List<ModSystem> systems = new List<ModSystem>();

        public Mod(ModInfo info, ILogger logger, string fileName, string sourcePath)
        {
            Info = info; Logger = logger; FileName = fileName; SourcePath = sourcePath;
        }

        /// <summary>Hands a system to this mod; called by the loader.</summary>
        public void AddSystem(ModSystem system)
        {
            system.Mod = this;
            systems.Add(system);
        }
    }

    public interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        IEnumerable<ModSystem> Systems { get; }
        Mod GetMod(string modID);
        bool IsModEnabled(string modID);
        bool IsModSystemEnabled(string fullName);
        ModSystem GetModSystem(string fullName);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }
}
