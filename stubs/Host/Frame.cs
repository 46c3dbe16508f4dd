// Stand-in for the engine's frame rendering: nothing is drawn; `frame` prints what one frame would show.
using Vintagestory.API.Common.Entities;

namespace Host
{
    public partial class GameHost
    {
        readonly Dictionary<Entity, int> animationsShown = new();

        /// <summary>Renders one frame: the animations each side's player started since the last frame, the block entities' meshes and the effects (RenderWorld), the camera and the player's head, and the HUD.</summary>
        void Frame()
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var entity = api.Player.Entity;
                int shown = animationsShown.GetValueOrDefault(entity);
                if (entity.StartedAnimations.Count > shown)
                    Print("[" + api.SideName + "] Player animations: " + string.Join(", ", entity.StartedAnimations.Skip(shown)));
                animationsShown[entity] = entity.StartedAnimations.Count;
            }
            RenderWorld();
            RenderView(1 / 60f);
            PrintHud();
            Print("Frame rendered");
        }
    }
}
