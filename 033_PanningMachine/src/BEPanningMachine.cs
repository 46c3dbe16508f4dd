/*
 * Runs a mechanically powered panning block entity. A player loads pannable material into one
 * input slot, and a server tick turns network speed into progress, so that every five units of
 * progress trigger one panning step. Each step first pushes any stranded result into the container
 * in front. It then either moves a single item into an internal panning slot or rolls the pan's
 * drop table for the item already there, removing it after a configured number of rolls. Drop
 * tables are looked up by the pan variant read from block attributes. Both inventories and the
 * roll count are saved to tree attributes.
 */
using System.Reflection;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace PanningMachine
{
    public class BEPanningMachine : BlockEntityContainer
    {
        /// <summary>
        /// The only player-facing slot, holding the material stack that waits to be panned.
        /// </summary>
        private InventoryGeneric inv;
        private BEBehaviorPanningMachine pmBehavior;
        /// <summary>
        /// Slot 0 holds the single item currently being panned, and slot 1 holds a result that
        /// could not be pushed into the front container.
        /// </summary>
        private InventoryGeneric internalInv;
        private float rotateY = 0;
        /// <summary>
        /// Accumulated progress toward the next panning step; it is not written to tree attributes,
        /// so it restarts at zero after a reload.
        /// </summary>
        private float timer;

        public override InventoryBase Inventory
        {
            get
            {
                return inv;
            }
        }

        internal InventoryBase InternalInventory
        {
            get
            {
                return internalInv;
            }
        }

        private const float PanningInterval = 5f;
        public override string InventoryClassName => "panningmachine";
        public string InternalInventoryClassName => "panningmachineInternal";
        private bool requiresWater;
        /// <summary>
        /// Number of drop rolls already made on the item in the panning slot; it is reset whenever
        /// a new item enters or the slot changes.
        /// </summary>
        private int panningSlotProcessCount = 0;
        /// <summary>
        /// Read from the mod system on every use rather than cached, so changes in that source take
        /// effect on the next check.
        /// </summary>
        private int MaxPanningProcesses => PanningMachineModSystem.GetMaxPanningProcesses(Api);
        private readonly AssetLocation panningSound = new AssetLocation("game:sounds/player/panning.ogg");

        public BlockFacing Facing { get; protected set; } = BlockFacing.NORTH;
        private bool HasWearAndTear;

        // Stores the pan variant for this machine
        private AssetLocation panSource;

        public BEPanningMachine() : base()
        {
            inv = new InventoryGeneric(1, null, null);
            internalInv = new InventoryGeneric(2, null, null);
            // Only internal slot changes reset the roll counter; changes to the input slot do not
            // raise this handler.
            internalInv.SlotModified += OnSlotModified;
        }

        public override void Initialize(ICoreAPI api)
        {
            Facing = BlockFacing.FromCode(Block.Variant["side"]);
            if (Facing == null)
            {
                Facing = BlockFacing.NORTH;
            }
            requiresWater = PanningMachineModSystem.GetRequiresWater(api);

            // Maps the facing index to a Y rotation in degrees: north 180, east 90, west 270 and
            // south (index 2) 0. The value rotates the base mesh and is part of its cache key.
            rotateY = Facing.Index switch
            {
                0 => 180,
                1 => 90,
                3 => 270,
                _ => 0,
            };
            base.Initialize(api);

            // Read pan variant from block attributes
            string panSourceString = Block.Attributes?["panSource"].AsString("game:pan-wooden") ?? "game:pan-wooden";
            panSource = new AssetLocation(panSourceString);

            // Ensure drop table is loaded
            BlockPanningMachine.EnsureDropsLoaded(api.World, panSource);

            // Initialize inventories
            Inventory.LateInitialize($"{InventoryClassName}-{Pos}", api);
            // The block position is part of each inventory id, so every machine's two inventories
            // stay separate.
            InternalInventory.LateInitialize($"{InternalInventoryClassName}-{Pos}", api);

            // Find behaviors
            pmBehavior = GetBehavior<BEBehaviorPanningMachine>();

            if (api.World.Side == EnumAppSide.Server)
            {
                // Panning advances only on the server, every 200 ms; clients see the results
                // through MarkDirty syncs.
                RegisterGameTickListener(OnServerTick, 200);
            }

            HasWearAndTear = Api.ModLoader.IsModEnabled("wearandtear");
        }

        private void OnServerTick(float dt)
        {
            // A missing network or a speed of zero or below stops progress entirely.
            if (pmBehavior?.Network == null || pmBehavior.Network.Speed <= 0)
            {
                return;
            }

            float gearedRatioSqrt = (float)Math.Sqrt(pmBehavior.GearedRatio);
            float baseRequiredForce = 0.78125f;
            // With dt 0.2, speed 1, multiplier 1 and GearedRatio 1, each tick adds 0.2 × 0.78125 =
            // 0.15625, so one step takes 32 ticks, about 6.4 s. If Config is null the whole
            // product is null and 1.6 is used in its place.
            timer += MathF.Abs((dt * pmBehavior.Network.Speed * PanningMachineModSystem.Config?.SpeedMultiplier) ?? 1.6f) * gearedRatioSqrt * baseRequiredForce;

            if (timer >= PanningInterval)
            {
                // Subtracting the interval keeps the overshoot for the next step, but at most one
                // step runs per tick.
                timer -= PanningInterval;
                Panning();
            }
        }

        private bool IsInWater()
        {
            // Any liquid in the machine's own cell counts. The cell above and the four horizontal
            // neighbours count only when they are liquid and their code path contains "water"; the
            // cell below is never checked.
            if (Api.World.BlockAccessor.GetBlock(Pos).IsLiquid())
                return true;

            return
                IsLiquidWater(Pos.UpCopy(1)) ||
                IsLiquidWater(Pos.AddCopy(BlockFacing.NORTH)) ||
                IsLiquidWater(Pos.AddCopy(BlockFacing.SOUTH)) ||
                IsLiquidWater(Pos.AddCopy(BlockFacing.EAST)) ||
                IsLiquidWater(Pos.AddCopy(BlockFacing.WEST));
        }

        private bool IsLiquidWater(BlockPos pos)
        {
            Block block = Api.World.BlockAccessor.GetBlock(pos);
            return block != null && block.MatterState == EnumMatterState.Liquid && block.Code.Path.Contains("water");
        }

        // Try to output an item to the front container.
        // If stack is not null, it clones and puts the stack.
        // If itemSlot is not null, it puts the actual slot contents.
        private bool TryOutputToFrontContainer(ItemStack stack = null, ItemSlot itemSlot = null)
        {
            BlockPos frontPos = Pos.AddCopy(Facing);
            Block block = Api.World.BlockAccessor.GetBlock(frontPos);
            if (block is BlockMultiblock multiblock)
            {
                // A multiblock filler is resolved to its core block, so the container's block
                // entity is found.
                frontPos = frontPos.AddCopy(-multiblock.Offset);
            }
            BlockEntity entity = Api.World.BlockAccessor.GetBlockEntity(frontPos);
            if (!(entity is BlockEntityContainer bec))
            {
                return false;
            }

            // When only a stack is given, a throwaway slot holds a clone, so the caller's stack is
            // never altered. When a slot is given, items move out of that real slot.
            ItemSlot tempSlot = itemSlot;
            if (tempSlot == null)
            {
                tempSlot = new ItemSlot(null);
                tempSlot.Itemstack = stack?.Clone();
            }
            for (int i = 0; i < bec.Inventory.Count; i++)
            {
                ItemSlot testSlot = bec.Inventory[i];
                // Returns true as soon as any slot accepts at least one item, even when only part
                // of the stack moves.
                if (tempSlot.TryPutInto(Api.World, testSlot) > 0)
                {
                    testSlot.MarkDirty();
                    bec.MarkDirty();
                    return true;
                }
            }

            return false;
        }

        private void Panning()
        {
            // Without nearby water the whole step is skipped, including flushing the output slot.
            if (requiresWater && !IsInWater())
            {
                return;
            }

            ItemSlot materialSlot = inv[0];
            ItemSlot panningSlot = internalInv[0];
            ItemSlot outputSlot = internalInv[1];

            // 1. Try to output anything in the output slot to the front container
            if (!outputSlot.Empty)
            {
                if (!TryOutputToFrontContainer(null, outputSlot))
                {
                    // A result stuck in the output slot blocks loading and panning until the front
                    // container accepts it.
                    return; // Can't output, so stop processing
                }
            }

            // 2. Move new material to panning slot
            if (panningSlot.Empty && 
                !materialSlot.Empty &&
                CanBePanned(materialSlot.Itemstack))
            {
                // The slot is empty, move one item from input to panning
                ItemStack takeStack = materialSlot.Itemstack.Clone();
                // Only one item is panned at a time; the rest of the stack stays in the input
                // slot.
                takeStack.StackSize = 1;
                panningSlot.Itemstack = takeStack;
                materialSlot.TakeOut(1);
                panningSlotProcessCount = 0;
                panningSlot.MarkDirty();
                materialSlot.MarkDirty();
                MarkDirty();
            }
            // 3. Do panning process
            else if (!panningSlot.Empty && panningSlotProcessCount < MaxPanningProcesses)
            {
                ProcessPanningSlot(panningSlot, outputSlot);
            }
        }

        private void ProcessPanningSlot(ItemSlot panningSlot, ItemSlot outputSlot)
        {
            // Only the code path is used, so the domain is dropped before the wildcard match.
            string blockCode = GetBlockCodeFromStack(panningSlot.Itemstack);
            if (blockCode == null)
            {
                return;
            }

            ItemStack resultStack = CreateDrop(blockCode);

            // Try to output result directly to front container
            if (resultStack != null)
            {
                // The result goes to the front container first, and to the output slot only if
                // that slot is empty. If both are blocked the method returns without counting the
                // roll, so the same item is rolled again next step.
                if (!TryOutputToFrontContainer(resultStack))
                {
                    if (!outputSlot.Empty)
                    {
                        return;
                    }
                    outputSlot.Itemstack = resultStack;
                    outputSlot.MarkDirty();
                }
            }

            // A roll that yields no drop still counts as one process.
            panningSlotProcessCount++;
            Api.World.PlaySoundAt(panningSound, Pos.X, Pos.Y, Pos.Z, null, true, 8f);

            // Remove the panning item once all processes are done
            if (panningSlotProcessCount >= MaxPanningProcesses)
            {
                panningSlot.Itemstack = null;
                panningSlot.MarkDirty();
                panningSlotProcessCount = 0;
            }
            MarkDirty();
        }

        private static string GetBlockCodeFromStack(ItemStack stack)
        {
            return stack?.Collectible?.Code != null ? stack.Collectible.Code.Path : null;
        }

        private ItemStack CreateDrop(string fromBlockCode)
        {
            var drops = GetDropsForBlockCode(fromBlockCode);
            if (drops == null) return null;

            Block pannedBlock = Api.World.GetBlock(new AssetLocation(fromBlockCode));
            // The rock variant of the panned block fills "{rocktype}" placeholders; it is null
            // when the code does not resolve to a block or the block has no such variant.
            string rockType = pannedBlock?.Variant["rock"];

            // Shuffling changes which entry is tried first on each call. Each entry gets its own
            // independent roll and the first success is returned, so at most one item drops per
            // process. With two entries at chance 0.5 each, the chance of getting something is
            // 0.75.
            drops.Shuffle(Api.World.Rand);

            for (int j = 0; j < drops.Length; j++)
            {
                PanningDrop drop = drops[j];
                double rnd = Api.World.Rand.NextDouble();
                float chance = drop.Chance.nextFloat();
                ItemStack result = drop.ResolvedItemstack;

                if (drop.Code.Path.Contains("{rocktype}"))
                {
                    // Placeholder entries are resolved on every roll to a block or item for this
                    // rock type; an unknown code yields null and that entry cannot drop.
                    result = ResolveItemStack(drop.Type, drop.Code.Path.Replace("{rocktype}", rockType));
                }

                if (rnd < chance && result != null)
                {
                    return result.Clone();
                }
            }

            return null;
        }

        private PanningDrop[] GetDropsForBlockCode(string blockCode)
        {
            var allDrops = BlockPanningMachine.GetDropsForPan(panSource);
            if (allDrops == null) return null;

            PanningDrop[] drops = null;
            // The loop does not stop at the first match, so when several wildcard keys match, the
            // last one in key order decides the drops.
            foreach (string val in allDrops.Keys)
            {
                if (WildcardUtil.Match(val, blockCode))
                {
                    drops = allDrops[val];
                }
            }

            return drops;
        }

        private ItemStack ResolveItemStack(EnumItemClass type, string code)
        {
            if (type == EnumItemClass.Block)
            {
                Block block = Api.World.GetBlock(new AssetLocation(code));
                // Returns a single-item stack, or null when the code names no registered block or
                // item of the given class.
                return block != null ? new ItemStack(block) : null;
            }
            else
            {
                Item item = Api.World.GetItem(new AssetLocation(code));
                return item != null ? new ItemStack(item) : null;
            }
        }

        // Check if a block is pannable (with or without particles)
        public virtual bool IsPannableMaterial(Block block)
        {
            // A block counts as pannable only when its attributes mark "pannable" as true.
            return block.Attributes != null && block.Attributes.IsTrue("pannable");
        }

        private bool CanBePanned(ItemStack itemstack)
        {
            if (itemstack?.Collectible == null) return false;

            // Check if it's a pannable material
            if (itemstack.Collectible is Block block)
            {
                return IsPannableMaterial(block);
            }

            // If not a block, check if it has panning drops
            var drops = BlockPanningMachine.GetDropsForPan(panSource);
            if (drops == null) return false;

            string code = itemstack.Collectible.Code.Path;
            foreach (string val in drops.Keys)
            {
                if (WildcardUtil.Match(val, code))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnSlotModified(int slotid)
        {
            // If the panning slot is modified, reset panning counter
            if (slotid == 0)
            {
                // Slot 0 is the panning slot, so any reported change there restarts the roll count
                // for the item now in it.
                panningSlotProcessCount = 0;
            }
            MarkDirty();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // The timer is not saved, only the slots and the roll count.
            if (Inventory != null)
            {
                TreeAttribute inventoryTree = new TreeAttribute();
                Inventory.ToTreeAttributes(inventoryTree);
                tree["inventory"] = inventoryTree;
            }
            if (InternalInventory != null)
            {
                TreeAttribute internalInventoryTree = new TreeAttribute();
                InternalInventory.ToTreeAttributes(internalInventoryTree);
                tree["internalInventory"] = internalInventoryTree;
            }
            tree.SetInt("panningSlotProcessCount", panningSlotProcessCount);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            if (Inventory != null && tree.HasAttribute("inventory"))
            {
                Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            }
            if (InternalInventory != null && tree.HasAttribute("internalInventory"))
            {
                InternalInventory.FromTreeAttributes(tree.GetTreeAttribute("internalInventory"));
            }
            if (Api != null)
            {
                // Runs only once Api is set, so only the player-facing inventory resolves its
                // stacks here.
                Inventory.AfterBlocksLoaded(Api.World);
            }
            if (tree.HasAttribute("panningSlotProcessCount"))
            {
                panningSlotProcessCount = tree.GetInt("panningSlotProcessCount");
            }
        }

        /// <summary>
        /// Always returns true, so every interaction is treated as handled, including ones that
        /// change nothing.
        /// </summary>
        public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;

            // Put item in
            if (!activeSlot.Empty)
            {
                ItemStack handItemStack = activeSlot.Itemstack;
                // Held items that cannot be panned are ignored.
                if (!CanBePanned(handItemStack))
                {
                    return true;
                }

                ItemSlot inputSlot = Inventory[0];
                if (inputSlot.Empty)
                {
                    // Put entire stack in
                    inputSlot.Itemstack = handItemStack.Clone();
                    activeSlot.Itemstack = null;
                    activeSlot.MarkDirty();
                    inputSlot.MarkDirty();
                    MarkDirty();
                    return true;
                }

                // Handle stacking - check if same item and compatible
                if (inputSlot.Itemstack.Collectible.Code.Equals(handItemStack.Collectible.Code))
                {
                    int availableSpace = handItemStack.Collectible.MaxStackSize - inputSlot.StackSize;
                    if (availableSpace <= 0)
                    {
                        // The input is full, so no transfer needed
                        return true;
                    }

                    int toMove = Math.Min(availableSpace, handItemStack.StackSize);
                    inputSlot.Itemstack.StackSize += toMove;
                    activeSlot.TakeOut(toMove);
                    inputSlot.MarkDirty();
                    activeSlot.MarkDirty();
                    MarkDirty();
                    return true;
                }

                // Different items, don't allow stacking
                return true;
            }

            // Take item out
            // Check both output and material input for items to remove
            ItemSlot outputSlot = InternalInventory[1];
            ItemSlot materialInputSlot = Inventory[0];

            // Choose which slot to take from (prioritize output slot)
            ItemSlot slotToTakeFrom = null;
            if (!outputSlot.Empty)
            {
                slotToTakeFrom = outputSlot;
            }
            else if (!materialInputSlot.Empty)
            {
                slotToTakeFrom = materialInputSlot;
            }

            if (slotToTakeFrom != null)
            {
                ItemStack takenStack = slotToTakeFrom.Itemstack.Clone();
                // The slot is cleared before the give attempt and restored if the player's
                // inventory rejects the stack.
                slotToTakeFrom.Itemstack = null;

                if (byPlayer.InventoryManager.TryGiveItemstack(takenStack, false))
                {
                    slotToTakeFrom.MarkDirty();
                    MarkDirty();
                    return true;
                }
                else
                {
                    // If the player inventory is full, put it back
                    slotToTakeFrom.Itemstack = takenStack;
                }
            }
            return true;
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            ICoreClientAPI capi = Api as ICoreClientAPI;

            // The mesh is built once per pan path and rotation and shared by every machine with
            // that pair. Building it uses the client API, so this only works where Api is a client
            // API.
            MeshData baseMesh = ObjectCacheUtil.GetOrCreate(Api, "panningmachinebasemesh-" + panSource.Path + "-" + rotateY, () =>
            {
                Shape shape = Shape.TryGet(capi, "panningmachine:shapes/block/panningmachine-base.json");
                capi.Tesselator.TesselateShape(Block, shape, out MeshData mesh, new Vec3f(0, rotateY, 0));
                return mesh;
            });

            mesher.AddMeshData(baseMesh);
            // Each behaviour, including the mechanical one that sets its axis, adds its own mesh
            // after the base.
            for (int i = 0; i < Behaviors.Count; i++)
            {
                Behaviors[i].OnTesselation(mesher, tesselator);
            }
            return base.OnTesselation(mesher, tesselator);
        }

        // Reference to the behaviors list in BlockEntity
        private static readonly FieldInfo behaviorsField = typeof(BlockEntity).GetField("Behaviors", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            // Lists the input stack, the item being panned with its roll progress, and any
            // stranded output, or a "nothing" line when all three are empty.
            dsc.AppendLine($"{GetLang("processing")}:");
            bool nothingInput = true;
            if (!inv[0].Empty)
            {
                nothingInput = false;
                dsc.AppendLine($"  {GetLang("input")}: {inv[0].StackSize} x {inv[0].GetStackName()}");
            }
            if (!internalInv[0].Empty)
            {
                nothingInput = false;
                dsc.AppendLine($"  {GetLang("panning")}: {internalInv[0].StackSize} x {internalInv[0].GetStackName()} ({panningSlotProcessCount}/{MaxPanningProcesses} {GetLang("processes")})");
            }
            if (!internalInv[1].Empty)
            {
                nothingInput = false;
                dsc.AppendLine($"  {GetLang("output")}: {internalInv[1].StackSize} x {internalInv[1].GetStackName()}");
            }
            if (nothingInput)
            {
                dsc.AppendLine($"  {GetLang("nothing")}");
            }
            if (requiresWater)
            {
                // Water is checked live each time the info is shown, using the same neighbour rule
                // as panning.
                dsc.AppendLine($"{GetLang("water")}: {(IsInWater() ? GetLang("available") : GetLang("required"))}");
            }
            if (HasWearAndTear)
            {
                TryAppendWearAndTearInfoOnly(forPlayer, dsc);
            }
        }

        /// <summary>
        /// Walks the behaviours, finds those whose type's full name starts with "WearAndTear.", and
        /// invokes any GetBlockInfo(IPlayer, StringBuilder) they have. A single blank line goes
        /// before the first one found. Any exception is swallowed so the rest of the block info
        /// still shows.
        /// </summary>
        private void TryAppendWearAndTearInfoOnly(IPlayer forPlayer, StringBuilder dsc)
        {
            try
            {
                if (behaviorsField?.GetValue(this) is not System.Collections.IEnumerable behaviors)
                {
                    return;
                }

                // Get info from behaviors with namespace "WearAndTear"
                bool appended = false;
                foreach (object behavior in behaviors)
                {
                    if (behavior == null) continue;

                    System.Type behaviorType = behavior.GetType();
                    if (!(behaviorType.FullName ?? "").StartsWith("WearAndTear.")) continue;

                    System.Reflection.MethodInfo method = behaviorType.GetMethod(
                        "GetBlockInfo",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null,
                        [typeof(IPlayer), typeof(StringBuilder)],
                        null
                    );

                    if (method != null)
                    {
                        if (!appended)
                        {
                            dsc.AppendLine();
                            appended = true;
                        }
                        method.Invoke(behavior, [forPlayer, dsc]);
                    }
                }
            }
            catch
            {
            }
        }

        private static string GetLang(string key)
        {
            // Every key is looked up in the "panningmachine" language domain.
            return Lang.Get("panningmachine:" + key);
        }
    }
}
