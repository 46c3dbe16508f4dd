// Stand-in for the engine's client rendering: box meshes per shape or block, remade for dirty blocks, and `frame` printing what each renderer drew.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public partial class GameHost
    {
        /// <summary>Client side: the meshes last made for each block.</summary>
        public readonly Dictionary<BlockPos, List<MeshData>> BlockMeshes = new();

        public static string DescribeBox(MeshData mesh)
        {
            var (min, max) = mesh.Bounds();
            string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
            return "mesh " + mesh.Source + " (" + mesh.VerticesCount + " vertices) from " + F(min[0]) + ", " + F(min[1]) + ", " + F(min[2]) + " to " + F(max[0]) + ", " + F(max[1]) + ", " + F(max[2]);
        }

        /// <summary>The shapes each block entity had tesselated in this pass, printed with the frame's block entity meshes.</summary>
        readonly Dictionary<BlockPos, List<string>> earlierShapes = new();

        /// <summary>The client blocks that were marked dirty (taken before the frame's other tesselation pass cleared them) get
        /// their meshes made again, kept by position, each printed.</summary>
        void TesselateBlockMeshes(List<BlockPos> dirty)
        {
            var world = Client.WorldImpl;
            Client.EventImpl.RunMainThreadTasks();
            foreach (var pos in dirty.OrderBy(p => p.Y).ThenBy(p => p.Z).ThenBy(p => p.X).ToList())
            {
                var block = world.GetBlock(pos);
                if (block.BlockId == 0) { BlockMeshes.Remove(pos); continue; }
                var pool = new MeshPool();
                var be = world.GetBlockEntity(pos);
                TesselatorImpl.Log.Clear();
                if (be == null || !be.OnTesselation(pool, TesselatorImpl)) pool.AddMeshData(TesselatorImpl.GetDefaultBlockMesh(block));
                if (be != null) earlierShapes[pos.Copy()] = TesselatorImpl.Log.ToList();
                BlockMeshes[pos] = pool.Meshes.ToList();
                foreach (var mesh in pool.Meshes) Print("[frame] tesselated " + block.Code + " at " + pos + ": " + DescribeBox(mesh));
            }
            Client.EventImpl.RunMainThreadTasks();
        }

        /// <summary>Each open dialog's texts on one line, then what each of its elements would draw.</summary>
        void PrintDialogTexts()
        {
            foreach (var dialog in Client.Gui.OpenedGuis.ToList())
            {
                var texts = dialog.SingleComposer?.Texts() ?? Enumerable.Empty<string>();
                Print("[frame] dialog " + (dialog.SingleComposer?.DialogName ?? dialog.GetType().Name) + ": " + string.Join(" | ", texts).Replace("\n", " / "));
                foreach (var line in dialog.SingleComposer?.DescribeFrame() ?? Enumerable.Empty<string>()) Print("[frame]   " + line);
            }
        }
    }
}
