// Stand-in for the engine's synced attribute tree (an entity's watched attributes): a tree that remembers
// which paths were marked dirty for sending.
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class SyncedTreeAttribute : TreeAttribute
    {
        public readonly HashSet<string> DirtyPaths = new HashSet<string>();
        public bool AllDirty;

        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
        public void MarkAllDirty() => AllDirty = true;
    }
}
