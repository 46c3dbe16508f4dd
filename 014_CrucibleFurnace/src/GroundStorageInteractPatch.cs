using HarmonyLib;
using Vintagestory.GameContent;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace CrucibleFurnace
{
    /// <summary>
    /// Handles:
    /// 1. Placing tiered metal (steel, etc.) on a crucible → assembly
    /// 2. Shift+clicking with a crucible lid → seal the smelted crucible
    /// 3. Shift+Right-click with 2+ coke items → create CrucibleFurnace
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityGroundStorage), "OnPlayerInteractStart")]
    public class GroundStorageInteractPatch
    {
        /// <summary>
        /// Harmony prefix: returning false skips the original interaction and __result becomes its
        /// return value; returning true lets vanilla ground storage handle the click.
        /// </summary>
        private static bool Prefix(BlockEntityGroundStorage __instance, IPlayer player, BlockSelection bs, ref bool __result)
        {
            try
            {
                ItemSlot activeSlot = player.InventoryManager.ActiveHotbarSlot;
                if (activeSlot.Empty)
                    return true;

                // Checks go in order metal, lid, coke, so a metal item never reaches the seal or
                // furnace branches.
                string heldCode = activeSlot.Itemstack.Collectible.Code.Path;
                bool shiftHeld = player.Entity.Controls.ShiftKey;

                // === Tiered metal interaction (no shift required) ===
                if (IsMetalItem(heldCode))
                {
                    return HandleStartAssembly(__instance, player, activeSlot, heldCode, ref __result);
                }

                // === Seal a smelted crucible with shift ===
                if (heldCode == "cruciblelid" && shiftHeld)
                {
                    return HandleSealSmeltedCrucible(__instance, player, activeSlot, bs, ref __result);
                }

                // === CrucibleFurnace creation (shift) ===
                if (shiftHeld && BlockCrucibleFurnace.IsCoke(activeSlot.Itemstack) && activeSlot.StackSize >= 2)
                {
                    return HandleCreateFurnace(__instance, player, ref __result);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and falls through to the vanilla interaction instead of
                // breaking the click.
                __instance.Api?.World?.Logger?.Error($"[CrucibleFurnace] Error in ground storage patch: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Convert ground storage into a CrucibleAssembly when the player clicks with a tiered
        /// metal item and the storage holds exactly one fired or smelted crucible.
        /// </summary>
        private static bool HandleStartAssembly(BlockEntityGroundStorage begs, IPlayer player, ItemSlot metalSlot, string heldCode, ref bool __result)
        {
            IWorldAccessor world = begs.Api.World;

            int itemCount = 0;
            int smeltedIndex = -1;
            bool hasTieredCrucible = false;
            int tierUnits = 0;

            // At most four slots are inspected, matching the four-quadrant ground storage layout.
            int checkCount = System.Math.Min(4, begs.Inventory.Count);
            for (int i = 0; i < checkCount; i++)
            {
                if (begs.Inventory[i].Empty) continue;
                itemCount++;

                string code = begs.Inventory[i].Itemstack.Collectible.Code.Path;
                // The first matching crucible wins; later crucibles still count toward itemCount
                // and make the check below fail.
                if (code == "crucible-fire-fired" && smeltedIndex == -1)
                {
                    smeltedIndex = i;
                    hasTieredCrucible = false;
                }
                else if (code == "crucible-fire-smelted" && smeltedIndex == -1)
                {
                    var attrs = begs.Inventory[i].Itemstack.Attributes;
                    if (attrs != null)
                    {
                        var outputAttr = attrs["output"];
                        if (outputAttr is ItemstackAttribute itemstackAttr && itemstackAttr.value != null)
                        {
                            // The stored output stack may not be resolved yet; without this
                            // Collectible can be null and steel is missed.
                            itemstackAttr.value.ResolveBlockOrItem(world);
                            if (itemstackAttr.value.Collectible != null &&
                                itemstackAttr.value.Collectible.Code.Path == "ingot-steel")
                            {
                                smeltedIndex = i;
                                hasTieredCrucible = true;
                                // A smelted steel crucible with zero units is still accepted but
                                // skips the metal check and carries no tier.
                                tierUnits = attrs.GetInt("units", 0);
                            }
                        }
                    }
                }
            }

            // Require exactly one crucible, nothing else in the ground storage.
            // Extra items would be silently discarded when the ground storage is replaced.
            if (itemCount != 1 || smeltedIndex == -1) return true;

            // For tiered crucibles, require the matching metal be held
            if (hasTieredCrucible && tierUnits > 0)
            {
                // Blister steel items pass IsMetalItem but are rejected here when the crucible
                // already holds steel.
                if (heldCode != "metalbit-steel" && heldCode != "ingot-steel")
                    return true;
            }

            // Client: the server performs the placement
            if (world.Side != EnumAppSide.Server)
            {
                // Claims the event on the client so vanilla pickup does not run while the server
                // builds the assembly.
                __result = true;
                return false;
            }

            Block assemblyBlock = world.GetBlock(new AssetLocation("cruciblefurnace:crucibleassembly"));
            if (assemblyBlock == null) return true;

            // Preserve orientation across the ground-storage → assembly transition
            float meshAngle = begs.MeshAngle;

            // Replace the ground storage with the assembly block
            world.BlockAccessor.SetBlock(assemblyBlock.Id, begs.Pos);
            // SetBlock discards the ground storage entity and its items, which is why exactly one
            // item was required.
            var beAssembly = world.BlockAccessor.GetBlockEntity(begs.Pos) as BlockEntityCrucibleAssembly;
            if (beAssembly == null) return true;

            // Copy orientation from ground storage
            beAssembly.MeshAngle = meshAngle;

            // Carry over tier from a smelted crucible
            if (hasTieredCrucible && tierUnits > 0)
            {
                beAssembly.MetalType = "steel";
                beAssembly.MetalUnits = tierUnits;
            }

            // Trigger normal assembly interaction
            beAssembly.OnPlayerInteractStart(player, null);
            beAssembly.MarkDirty(true);

            __result = true;
            return false;
        }

        /// <summary>
        /// Handle shift+clicking on a crucible lid to seal a smelted crucible.
        /// Uses the click position to identify which crucible the player targeted.
        /// </summary>
        private static bool HandleSealSmeltedCrucible(BlockEntityGroundStorage begs, IPlayer player, ItemSlot lidSlot, BlockSelection bs, ref bool __result)
        {
            IWorldAccessor world = begs.Api.World;

            // Determine which crucible the player clicked based on hit position
            int clickedSlot = GetClickedSlot(bs, begs.MeshAngle);
            // Same four-slot cap as assembly detection.
            int totalSlots = System.Math.Min(4, begs.Inventory.Count);

            // If the clicked slot is valid, try sealing that slot first.
            if (clickedSlot >= 0 && clickedSlot < totalSlots)
            {
                // The targeted crucible is preferred so a multi-crucible pile seals what the
                // player pointed at.
                if (TrySealSlot(begs, player, lidSlot, clickedSlot, world, ref __result))
                    return false;
            }

            // Fallback: try remaining slots in order
            for (int i = 0; i < totalSlots; i++)
            {
                // Skips the clicked slot so it is not sealed twice in one click.
                if (i == clickedSlot) continue; // Already tried
                if (TrySealSlot(begs, player, lidSlot, i, world, ref __result))
                    return false;
            }

            // Not a sealable crucible — let normal pickup happen
            return true;
        }

        /// <summary>
        /// Try to seal a single slot if it contains a smelted crucible.
        /// Returns true if the seal was attempted (consuming the event).
        /// </summary>
        private static bool TrySealSlot(BlockEntityGroundStorage begs, IPlayer player, ItemSlot lidSlot, int slotIndex, IWorldAccessor world, ref bool __result)
        {
            ItemSlot targetSlot = begs.Inventory[slotIndex];
            if (targetSlot.Empty) return false;
            if (targetSlot.Itemstack.Collectible.Code.Path != "crucible-fire-smelted") return false;

            // Zero or missing units is treated as empty and left unsealed.
            int units = targetSlot.Itemstack.Attributes?.GetInt("units", 0) ?? 0;
            if (units <= 0) return false;

            // Determine which tier this crucible will have from its output
            var outputAttr = targetSlot.Itemstack.Attributes?["output"];
            bool isSteel = false;
            if (outputAttr is ItemstackAttribute itemstackAttr && itemstackAttr.value != null)
            {
                itemstackAttr.value.ResolveBlockOrItem(world);
                if (itemstackAttr.value.Collectible != null)
                {
                    if (itemstackAttr.value.Collectible.Code.Path == "ingot-steel")
                        isSteel = true;
                }
            }

            if (!isSteel) return false;

            // Client: assume success and let the server confirm
            if (world.Side != EnumAppSide.Server)
            {
                // The client plays the sound and consumes the event without changing inventory;
                // the server does the actual swap.
                world.PlaySoundAt(new AssetLocation("game:sounds/block/ceramicplace"), begs.Pos, 0, player, true, 16f);
                __result = true;
                return true;
            }

            // Server: replace smelted crucible with sealed crucible, preserving unit count
            Block sealedBlock = world.GetBlock(new AssetLocation("cruciblefurnace:cruciblesealed-fire-fired"));
            // If the sealed block is missing, the next slot is still tried by the caller's loop.
            if (sealedBlock == null) return false;

            var newStack = new ItemStack(sealedBlock, 1);
            // The smelted unit count becomes steelUnits, which BlockSealedCrucible reads back for
            // display.
            newStack.Attributes.SetInt("steelUnits", units);
            targetSlot.Itemstack = newStack;
            targetSlot.MarkDirty();

            // Consume one lid
            lidSlot.TakeOut(1);
            lidSlot.MarkDirty();

            world.PlaySoundAt(new AssetLocation("game:sounds/block/ceramicplace"), begs.Pos, 0, player, true, 16f);
            begs.MarkDirty(true);

            __result = true;
            return true;
        }

        /// <summary>
        /// Determine which relative crucible a click position refers to, respecting
        /// the storage's rotation. Uses HitPosition.X/Z, shifted to be relative to the block center.
        /// Quadrants (pre-rotation):
        ///   NW (-,-) → 0, SW (-,+) → 1, NE (+,-) → 2, SE (+,+) → 3
        /// </summary>
        private static int GetClickedSlot(BlockSelection bs, float meshAngle)
        {
            if (bs == null || bs.HitPosition == null) return -1;

            // Example: HitPosition.X 0.8 gives relX 0.3, the east half.
            double relX = bs.HitPosition.X - 0.5; // -0.5..0.5
            double relZ = bs.HitPosition.Z - 0.5;

            // Rotate the click position back into the storage's local space
            if (meshAngle != 0)
            {
                // Rotating by the negative angle undoes the storage rotation; with meshAngle π/2,
                // a click at (0.3, 0) maps to (0, -0.3), exactly on an axis, which counts as south
                // because >= 0 is used.
                double cos = System.Math.Cos(-meshAngle);
                double sin = System.Math.Sin(-meshAngle);
                double newX = relX * cos - relZ * sin;
                double newZ = relX * sin + relZ * cos;
                relX = newX;
                relZ = newZ;
            }

            // Values exactly on the center line count as east or south.
            bool east = relX >= 0;
            bool south = relZ >= 0;

            if (!east && !south) return 0; // NW
            if (!east && south) return 1;   // SW
            if (east && !south) return 2;  // NE
            return 3;                       // SE
        }

        /// <summary>
        /// Create a CrucibleFurnace from GroundStorage with 2+ coke and sealed crucibles.
        /// </summary>
        private static bool HandleCreateFurnace(BlockEntityGroundStorage begs, IPlayer player, ref bool __result)
        {
            IWorldAccessor world = begs.Api.World;

            // Check for sealed crucibles in the inventory
            bool hasSealed = false;
            int checkCount = System.Math.Min(4, begs.Inventory.Count);
            for (int i = 0; i < checkCount; i++)
            {
                if (begs.Inventory[i].Empty) continue;
                // Substring match accepts any sealed crucible variant, not only the fire-fired
                // code.
                if (begs.Inventory[i].Itemstack.Collectible.Code.Path.Contains("cruciblesealed"))
                {
                    hasSealed = true;
                    break;
                }
            }

            if (!hasSealed) return true;

            Block furnaceBlock = world.GetBlock(new AssetLocation("cruciblefurnace:cruciblefurnaceblock"));
            if (furnaceBlock == null) return true;

            // The block must be registered with the BlockCrucibleFurnace class for creation to
            // proceed.
            if (!(furnaceBlock is BlockCrucibleFurnace cfBlock)) return true;

            if (cfBlock.TryCreateFurnace(world, player, begs.Pos))
            {
                __result = true;
                return false;
            }

            return true;
        }

        // === Helper ===

        private static bool IsMetalItem(string code)
        {
            return code == "metalbit-steel" ||
                   code == "ingot-steel" ||
                   code == "metalbit-blistersteel" ||
                   code == "ingot-blistersteel";
        }
    }
}
