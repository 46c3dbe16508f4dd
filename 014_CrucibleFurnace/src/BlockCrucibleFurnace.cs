/*
 * Turns a ground-storage pile of sealed crucibles into a working crucible furnace and then governs
 * that furnace block. TryCreateFurnace checks the held coke, the crucibles and a 3x3x3 shell of
 * fireclay parts through IsValidMultiblock. It then swaps in this block and copies the crucibles
 * into the new BlockEntityCrucibleFurnace. Lighting goes through the IIgnitable methods, which
 * read CanIgnite and call TryIgnite on that entity, while light level, hints and pathing cost
 * follow its Lit, IsComplete, FiringComplete and IsBurning state. On the server, a neighbour
 * change while the furnace burns re-runs the structure check and extinguishes the furnace if the
 * check fails.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CrucibleFurnace
{
    public class BlockCrucibleFurnace : Block, IIgnitable
    {
        /// <summary>
        /// Built once in OnLoaded and returned by GetPlacedBlockInteractionHelp while the furnace
        /// is complete, unlit and not yet fired.
        /// </summary>
        private WorldInteraction[] igniteInteraction;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            var stacks = BlockBehaviorCanIgnite.CanIgniteStacks(api, true);
            igniteInteraction = new WorldInteraction[]
            {
                new WorldInteraction()
                {
                    ActionLangCode = "blockhelp-firepit-ignite",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCode = "shift",
                    Itemstacks = stacks.ToArray(),
                    GetMatchingStacks = (wi, bs, es) =>
                    {
                        var be = api.World.BlockAccessor.GetBlockEntity(bs.Position) as BlockEntityCrucibleFurnace;
                        if (be != null && be.CanIgnite) return wi.Itemstacks;
                        return null;
                    }
                }
            };
        }

        /// <summary>
        /// Returned by GetLightHsv only while the entity at the position reports Lit; otherwise the
        /// block's normal light applies.
        /// </summary>
        public byte[] litFurnaceLightHsv = new byte[] { 4, 7, 14 };

        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
        {
            // With a null pos, no entity is looked up and the base light is returned.
            if (pos != null)
            {
                var be = blockAccessor.GetBlockEntity(pos) as BlockEntityCrucibleFurnace;
                if (be != null && be.Lit) return litFurnaceLightHsv;
            }
            return base.GetLightHsv(blockAccessor, pos, stack);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityCrucibleFurnace;
            // Without a furnace entity here, the click is reported as not handled.
            if (be == null) return false;

            return be.OnPlayerInteractStart(byPlayer, blockSel);
        }

        public bool TryCreateFurnace(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
        {
            // Check if player is holding at least 2 coke
            var handSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // All three coke checks run before the ground storage is read. A hand holding a single
            // coke or any non-coke item therefore fails silently, with no error message.
            if (handSlot.Empty) return false;
            if (!IsCoke(handSlot.Itemstack)) return false;
            if (handSlot.StackSize < 2) return false;

            // Check if there are crucibles on the ground storage
            var be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage;
            if (be == null) return false;

            bool hasCrucibles = false;
            // Slots 0 to 3 are scanned. Empty slots are skipped, any occupied slot that is not a
            // sealed crucible aborts creation, and at least one sealed crucible is required. For
            // example, two sealed crucibles and two empty slots pass, but one sealed and one
            // unsealed crucible fail.
            for (int i = 0; i < 4; i++)
            {
                if (!be.Inventory[i].Empty)
                {
                    if (!IsSealedCrucible(be.Inventory[i].Itemstack))
                    {
                        // The error text appears only where the block's api is a client api;
                        // elsewhere the method just returns false.
                        if (api is ICoreClientAPI capi) {
                            capi.TriggerIngameError(this, "invalidcrucible", "Can only be fired with sealed crucibles.");
                        }
                        return false;
                    }
                    hasCrucibles = true;
                }
            }
            if (!hasCrucibles) return false;

            // Check multiblock structure
            if (!IsValidMultiblock(world, pos))
            {
                if (api is ICoreClientAPI clientApi) {
                    clientApi.TriggerIngameError(this, "invalidstructure", "The crucible furnace multiblock structure is not complete.");
                }
                return false;
            }

            // Create the crucible furnace
            var inv = be.Inventory;
            float meshAngle = be.MeshAngle;

            // Replace with crucible furnace block
            world.BlockAccessor.SetBlock(this.Id, pos);

            var newBe = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityCrucibleFurnace;
            if (newBe == null) return false;

            // Move crucibles to furnace inventory
            for (int i = 0; i < System.Math.Min(4, inv.Count); i++)
            {
                // Clone gives the furnace its own stacks; a null stack in a slot stays null.
                newBe.CrucibleInventory[i].Itemstack = inv[i].Itemstack?.Clone();
            }

            // The ground storage's rotation is carried over so the furnace faces the same way. The
            // entity's OnCreated then runs with the creating player, and MarkDirty(true) flags the
            // change with a client redraw.
            newBe.MeshAngle = meshAngle;
            newBe.OnCreated(byPlayer);
            newBe.MarkDirty(true);
            return true;
        }

        public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
        {
            var be = byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityCrucibleFurnace;
            // When there is no furnace entity or CanIgnite is false, the attempt is refused and
            // other ignite handling is also prevented.
            if (be == null || !be.CanIgnite) return EnumIgniteState.NotIgnitablePreventDefault;

            // The igniter must be held for more than 4 seconds; at exactly 4 seconds the state is
            // still Ignitable.
            return secondsIgniting > 4 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }

        public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
        {
            // Later handlers are stopped once ignition completes. An igniter that is not a player
            // passes a null player to TryIgnite.
            handling = EnumHandling.PreventSubsequent;
            var be = byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityCrucibleFurnace;
            be?.TryIgnite((byEntity as EntityPlayer)?.Player);
        }

        EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting)
        {
            // The furnace never lights item stacks held against it.
            return EnumIgniteState.NotIgnitable;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            var be = world.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntityCrucibleFurnace;
            if (be == null) return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);

            // Before IsComplete, the only hint is the shift-right-click with 2 coke that
            // TryCreateFurnace requires. If the coke item does not resolve, the default hints are
            // used instead.
            if (!be.IsComplete)
            {
                var cokeItem = world.GetItem(new AssetLocation("game:coke"));
                if (cokeItem == null) return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);

                var cokeStack = new ItemStack(cokeItem, 2);

                return new WorldInteraction[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "blockhelp-pitkiln-build",
                        MouseButton = EnumMouseButton.Right,
                        HotKeyCode = "shift",
                        Itemstacks = new ItemStack[] { cokeStack },
                        GetMatchingStacks = (wi, bs, es) =>
                        {
                            // Rechecked at hover time, so the hint disappears once the furnace
                            // becomes complete.
                            var be2 = world.BlockAccessor.GetBlockEntity(bs.Position) as BlockEntityCrucibleFurnace;
                            if (be2 == null || be2.IsComplete) return null;
                            return wi.Itemstacks;
                        }
                    }
                };
            }

            // While lit, after firing, or in any other state, the default hints are shown.
            if (be.IsComplete && !be.Lit && !be.FiringComplete)
                return igniteInteraction;

            return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        }

        public override float GetTraversalCost(BlockPos pos, EnumAICreatureType creatureType)
        {
            // Only humanoid and land-creature pathing is adjusted; other creature types get the
            // base cost.
            if (creatureType != EnumAICreatureType.Humanoid && creatureType != EnumAICreatureType.LandCreature)
                return base.GetTraversalCost(pos, creatureType);

            var be = GetBlockEntity<BlockEntityCrucibleFurnace>(pos);
            // A burning furnace costs 10000 against 1 otherwise, so path searches for these
            // creatures strongly avoid it.
            return be != null && be.IsBurning ? 10000 : 1f;
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            return "Crucible Furnace";
        }

        /// <summary>
        /// If the structure gets broken, extinguish the furnace.
        /// </summary>
        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibPos)
        {
            base.OnNeighbourBlockChange(world, pos, neibPos);

            // The check runs only on the server and only for a burning furnace. An unlit furnace
            // is left alone even if its shell is broken.
            if (world.Side != EnumAppSide.Server) return;

            var be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityCrucibleFurnace;
            if (be == null || !be.IsBurning) return;

            // Check if the multiblock is still valid
            if (!IsValidMultiblock(world, pos))
            {
                be.Extinguish();
            }
        }

        /// <summary>
        /// Check if an item is coke.
        /// </summary>
        public static bool IsCoke(ItemStack stack)
        {
            // Matches on the path alone, so a coke item from any domain qualifies.
            return stack?.Collectible?.Code.Path == "coke";
        }

        /// <summary>
        /// Check if an item is a sealed crucible.
        /// </summary>
        public static bool IsSealedCrucible(ItemStack stack)
        {
            // Any code path that begins with cruciblesealed counts, whatever its variant. A null
            // stack or collectible gives false.
            return stack?.Collectible?.Code.Path.StartsWith("cruciblesealed") == true;
        }

        /// <summary>
        /// Check fireclay bricks arranged in a 3x3x3 around the furnace position.
        /// 
        /// 1. Fireclay Grating in lowest center
        /// 2. Any Crucible Furnace Door in upper center
        /// 3. Fireclay Bricks everywhere else
        /// </summary>
        public static bool IsValidMultiblock(IWorldAccessor world, BlockPos centerPos)
        {
            // One BlockPos is reused for all 26 neighbour lookups and keeps the centre's
            // dimension.
            var checkPos = new BlockPos(centerPos.dimension);

            // Returns false on the first wrong block. Besides the door above and the grating
            // below, all 24 other neighbours must be fireclay bricks.
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        // Skip center (furnace position)
                        if (dx == 0 && dz == 0 && dy == 0) continue;

                        checkPos.Set(centerPos.X + dx, centerPos.Y + dy, centerPos.Z + dz);
                        var block = world.BlockAccessor.GetBlock(checkPos);

                        if (dy == 1 && dx == 0 && dz == 0)
                        {
                            // Need a crucible furnace door.
                            if (!IsCrucibleFurnaceDoor(block)) return false;
                        }
                        else if (dy == -1 && dx == 0 && dz == 0)
                        {
                            // Need a fireclay grating.
                            if (!IsFireclayGrating(block)) return false;
                        }
                        else
                        {
                            // Need any fireclay brick
                            if (!IsFireclayBrick(block)) return false;
                        }
                    }
                }
            }
            return true;
        }

        public static bool IsCrucibleFurnaceDoor(Block block)
        {
            return block?.Code.Path.StartsWith("cruciblefurnacedoor") == true;
        }

        public static bool IsFireclayGrating(Block block)
        {
            return block?.Code.Path.StartsWith("refractorybrickgrating") == true;
        }

        /// <summary>
        /// Accepts refractory bricks, or clay bricks whose path contains fire anywhere; plain clay
        /// bricks are rejected.
        /// </summary>
        public static bool IsFireclayBrick(Block block)
        {
            if (block == null) return false;
            var path = block.Code.Path;
            return path.StartsWith("refractorybricks") ||
                   (path.StartsWith("claybricks") && path.Contains("fire"));
        }
    }
}
