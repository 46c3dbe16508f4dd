// Stand-in for the engine's block info HUD: the box at the top of the screen naming the block looked at.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class HudElementBlockAndEntityInfo : HudElement
    {
        BlockPos composedFor;

        public HudElementBlockAndEntityInfo(ICoreClientAPI capi) : base(capi) { }

        /// <summary>Recomposes when the block looked at changes.</summary>
        public override void OnRenderGUI(float deltaTime)
        {
            var pos = capi.World.Player.CurrentBlockSelection?.Position;
            if (pos == null || capi.World.BlockAccessor.GetBlock(pos).BlockId == 0) { SingleComposer = null; composedFor = null; return; }
            if (!pos.Equals(composedFor)) ComposeBlockInfoHud();
        }

        public override void OnGuiOpened() => composedFor = null;

        /// <summary>The box hangs from the top of the screen, the dialog padding below its edge.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ComposeBlockInfoHud()
        {
            var pos = capi.World.Player.CurrentBlockSelection.Position;
            composedFor = pos.Copy();
            var block = capi.World.BlockAccessor.GetBlock(pos);
            ElementBounds textBounds = ElementBounds.Fixed(EnumDialogArea.CenterTop, 0, GuiStyle.DialogToScreenPadding, 500, 24);
            SingleComposer = capi.Gui.CreateCompo("blockinfohud", textBounds)
                .AddDynamicText(block.GetPlacedBlockName(capi.World, pos), CairoFont.WhiteSmallText(), textBounds, "title")
                .Compose();
        }
    }
}
