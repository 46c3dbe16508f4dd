// Stand-in for the engine's frame: main-thread tasks run, chunks are tesselated, and what each part drew is printed.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public class FrameRecorder
    {
        readonly GameHost host;

        public FrameRecorder(GameHost host) { this.host = host; }

        public void Render()
        {
            var capi = host.Client;
            capi.EventImpl.RunMainThreadTasks();
            // The atlas holds every block and item texture from the start, as the game's does.
            foreach (var texture in capi.WorldImpl.BlockList.SelectMany(b => b.Textures.Values).Concat(capi.WorldImpl.ItemList.SelectMany(i => i.Textures.Values)))
                capi.BlockTextureAtlasImpl.GetOrInsertTexture(texture, out _, out _);
            foreach (var be in capi.WorldImpl.AllBlockEntities.ToList())
            {
                var pool = new MeshPool();
                var tesselator = (Tesselator)capi.Tesselator;
                tesselator.Log.Clear();
                bool skipDefault = be.OnTesselation(pool, tesselator);
                if (pool.Added.Count == 0) continue;
                host.Print("Tesselated " + be.Block.Code + " at " + be.Pos + (skipDefault ? "" : " (with its block mesh)") + ":");
                foreach (var entry in tesselator.Log) host.Print("    shape " + entry);
                foreach (var (mesh, colormap) in pool.Added)
                    host.Print("    mesh " + mesh.VerticesCount + " vertices" + (colormap != null ? ", tinted" : "")
                        + (mesh.Textures.Count > 0 ? ", textures " + string.Join(", ", mesh.Textures.Select(capi.BlockTextureAtlasImpl.NameOf)) : ""));
            }
        }
    }
}
