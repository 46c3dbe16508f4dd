/*
 * Gives the crucible assembly block its right-click handling and its hover hints. Clicks are
 * passed straight to the BlockEntityCrucibleAssembly at the clicked position. The hint list is
 * rebuilt on each call from that entity's MetalUnits, MetalType, FluxType, FluxComplete and
 * CanSeal values, so the hints follow how far the assembly has been filled. A hint lists only
 * items that the world registry resolves, and item codes it cannot resolve are dropped.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace CrucibleFurnace
{
    public class BlockCrucibleAssembly : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Without an assembly entity at this position, the click is reported as not handled
            // (false).
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityCrucibleAssembly;
            if (be == null) return false;

            return be.OnPlayerInteractStart(byPlayer, blockSel);
        }
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(
            IWorldAccessor world,
            BlockSelection selection,
            IPlayer forPlayer)
        {
            var be = world.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntityCrucibleAssembly;
            if (be == null)
                return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);

            // Hints are added in a fixed order: metal, then flux, then seal. A group adds nothing
            // if its condition fails or if none of its items resolve, so an empty array can be
            // returned.
            var interactions = new List<WorldInteraction>();

            // Add metal instructions (right-click with metal, or shift+right-click 5 bits)
            if (be.MetalUnits < BlockEntityCrucibleAssembly.MaxMetalUnits)
            {
                var metalStacks = new List<ItemStack>();

                // Steel metals
                if (be.MetalType == "" || be.MetalType == "steel")
                {
                    var steelBit = world.GetItem(new AssetLocation("game:metalbit-steel"));
                    var steelIngot = world.GetItem(new AssetLocation("game:ingot-steel"));
                    if (steelBit != null) metalStacks.Add(new ItemStack(steelBit, 1));
                    if (steelIngot != null) metalStacks.Add(new ItemStack(steelIngot, 1));
                }

                // Blister steel metals
                if (be.MetalType == "" || be.MetalType == "blistersteel")
                {
                    var blisterBit = world.GetItem(new AssetLocation("game:metalbit-blistersteel"));
                    var blisterBar = world.GetItem(new AssetLocation("game:ingot-blistersteel"));
                    if (blisterBit != null) metalStacks.Add(new ItemStack(blisterBit, 1));
                    if (blisterBar != null) metalStacks.Add(new ItemStack(blisterBar, 1));
                }

                // Both metal hints share the same item list and differ only by the shift key.
                if (metalStacks.Count > 0)
                {
                    interactions.Add(new WorldInteraction
                    {
                        ActionLangCode = "cruciblefurnace:blockhelp-assembly-addmetal",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = metalStacks.ToArray()
                    });

                    interactions.Add(new WorldInteraction
                    {
                        ActionLangCode = "cruciblefurnace:blockhelp-assembly-addmetalx5",
                        HotKeyCode = "shift",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = metalStacks.ToArray()
                    });
                }
            }

            // Add flux instructions (right-click with flux, only for blistersteel)
            if (be.MetalType == "blistersteel" && be.MetalUnits > 0 && !be.FluxComplete)
            {
                // Flux is offered only when the assembly already holds blister steel and
                // FluxComplete is still false.
                var fluxStacks = new List<ItemStack>();

                // FluxType follows the same rule as MetalType. An empty value offers borax, quartz
                // and lime, while a set value narrows the list to that one flux.
                if (be.FluxType == "" || be.FluxType == "borax")
                {
                    var borax = world.GetItem(new AssetLocation("game:powder-borax"));
                    if (borax != null) fluxStacks.Add(new ItemStack(borax, 1));
                }
                if (be.FluxType == "" || be.FluxType == "quartz")
                {
                    var quartz = world.GetItem(new AssetLocation("game:crushed-quartz"));
                    if (quartz != null) fluxStacks.Add(new ItemStack(quartz, 1));
                }
                if (be.FluxType == "" || be.FluxType == "lime")
                {
                    var lime = world.GetItem(new AssetLocation("game:lime"));
                    if (lime != null) fluxStacks.Add(new ItemStack(lime, 1));
                }

                if (fluxStacks.Count > 0)
                {
                    interactions.Add(new WorldInteraction
                    {
                        ActionLangCode = "cruciblefurnace:blockhelp-assembly-addflux",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = fluxStacks.ToArray()
                    });
                }
            }

            // Add sealing instruction (right-click with crucible lid when ready to seal)
            if (be.CanSeal)
            {
                // The lid hint appears only when the entity reports CanSeal and the lid item
                // resolves in the registry.
                var lidItem = world.GetItem(new AssetLocation("cruciblefurnace:cruciblelid"));
                if (lidItem != null)
                {
                    interactions.Add(new WorldInteraction
                    {
                        ActionLangCode = "cruciblefurnace:blockhelp-assembly-seal",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = new[] { new ItemStack(lidItem, 1) }
                    });
                }
            }

            return interactions.ToArray();
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            // The name is a fixed English string, the same for every position.
            return "Crucible Assembly";
        }
    }
}
