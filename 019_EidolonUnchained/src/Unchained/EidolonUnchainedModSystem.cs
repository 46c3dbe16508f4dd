using Eidolon_Unchained.src.aitask;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Unchained
{
    public class EidolonUnchainedModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // "breakobstacle" is the task code used in entity AI configs.
            // Skip registration if another mod already registered the same
            // code, so we don't throw at load time.
            if (AiTaskRegistry.TaskTypes.ContainsKey("breakobstacle")) return;

            // Entity AI configs refer to this task by this exact code.
            AiTaskRegistry.Register<AiTaskBreakObstacle>("breakobstacle");
        }
    }
}
