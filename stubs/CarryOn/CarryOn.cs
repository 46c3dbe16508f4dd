// Stand-in for the CarryOn mod: only its input handler OnEntityAction, which logs picking up a block on a sneaking right-click.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CarryOn
{
    public class CarryOnSystem : ModSystem
    {
        ICoreClientAPI capi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Input.InWorldAction += OnEntityAction;
        }

        public void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            var player = capi.World.Player;
            if (action != EnumEntityAction.InWorldRightMouseDown || !on || !player.Entity.Controls.ShiftKey) return;
            var target = player.CurrentBlockSelection;
            if (target?.Block == null || target.Block.BlockId == 0) return;
            Mod.Logger.Notification("Picking up " + target.Block.Code + " at " + target.Position);
            handled = EnumHandling.PreventSubsequent;
        }
    }
}
