// Stand-in for the engine's synced attribute tree (an entity's watched attributes): a tree that remembers
// which paths were marked dirty for sending, and tells the listeners of a path when it was modified.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class SyncedTreeAttribute : TreeAttribute
    {
        public readonly HashSet<string> DirtyPaths = new HashSet<string>();
        public bool AllDirty;

        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
        public void MarkAllDirty() => AllDirty = true;
        readonly Dictionary<string, List<Action>> listeners = new Dictionary<string, List<Action>>();

        public void RegisterModifiedListener(string path, Action listener)
        {
            if (!listeners.TryGetValue(path, out var list)) listeners[path] = list = new List<Action>();
            list.Add(listener);
        }

        public void UnregisterListener(Action listener)
        {
            foreach (var list in listeners.Values) list.Remove(listener);
        }

        /// <summary>Tells the listeners of a path that its value changed.</summary>
        public void OnModified(string path)
        {
            if (listeners.TryGetValue(path, out var list)) foreach (var listener in list.ToArray()) listener();
        }
    }
}
