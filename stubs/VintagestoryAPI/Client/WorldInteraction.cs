// Stand-in for the engine's interaction hints: what the player may do with a block, shown when looking at it.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate ItemStack[] InteractionStacksDelegate(WorldInteraction wi, BlockSelection blockSelection, EntitySelection entitySelection);

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public string[] HotKeyCodes;
        public ItemStack[] Itemstacks;
        public InteractionStacksDelegate GetMatchingStacks;
        public bool RequireFreeHand;
    }
}
