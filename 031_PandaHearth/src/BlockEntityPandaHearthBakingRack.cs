/*
 * Runs a three-shelf baking rack: a shelf takes bake items only once a sheet block sits in that
 * shelf's own slot, and each shelf holds four bake items. A server tick every four seconds reads
 * heat from neighbouring heat-distributor block entities, or the local climate if none is hotter,
 * and moves each occupied slot's heat toward that rack temperature. Once a slot is hot enough, its
 * bake progress rises, and the item is swapped for its baked result through its baking properties
 * or through the collectible's own smelting. Per-slot heat, progress and rise live in a
 * HearthBakeSlot array that shares indices with the first twelve inventory slots, and both are
 * saved and loaded together. Player clicks pick a shelf by hit height, while clients rebuild
 * meshes, each item stretched vertically by its rise factor, only when a visual hash changes.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using PandaHearth.Compat;
using PandaHearth.Inventory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PandaHearth
{
    /// <summary>
    /// Baking Rack — three independent shelves, each with 4 bake slots and 1 sheet slot.
    /// </summary>
    public class BlockEntityPandaHearthBakingRack : BlockEntityDisplay
    {
        /// <summary>
        /// Inventory layout is shelf-major: bake slot k of shelf s sits at index s*4+k (0-11), and
        /// shelf s's sheet slot sits at 12+s. For example, shelf 2's last bake slot is index 11 and
        /// its sheet slot is index 14.
        /// </summary>
        private const int    SHELF_COUNT       = 3;
        private const int    SLOTS_PER_SHELF   = 4;
        private const int    BAKE_SLOT_COUNT   = SHELF_COUNT * SLOTS_PER_SHELF;  // 12
        private const int    TOTAL_SLOTS       = BAKE_SLOT_COUNT + SHELF_COUNT;   // 15
        /// <summary>
        /// Period of the server tick listener, and also the fixed time step used for heating and
        /// baking whatever dt the tick reports.
        /// </summary>
        private const float  TICK_INTERVAL_MS  = 4000f;
        /// <summary>
        /// Upper clamp on the sampled rack temperature.
        /// </summary>
        private const float  PEAK_TEMP         = 300f;

        private const int BAKE_STAGE_STEPS = 100;

        private InventoryHearth   inventory;
        /// <summary>
        /// Entry i holds the heat, progress and rise state for inventory slot i, so every move or
        /// replacement of a bake item must also reset or rebuild the matching entry.
        /// </summary>
        private HearthBakeSlot[]  bakeSlots;  // [12]
        /// <summary>
        /// UID of the last player to click the rack, for any click, pickups included. It is passed
        /// to XSkillsBridge for the speed multiplier and completion callbacks, and it is persisted.
        /// </summary>
        private string            lastPlacerUid;
        /// <summary>
        /// Copy of the single item most recently taken off a shelf. Placing an item or removing a
        /// sheet clears it, and OnPlayerInteract uses it to turn a click with a matching stack into
        /// another pickup.
        /// </summary>
        private ItemStack         lastRemovedStack;
        /// <summary>
        /// Set when a rise factor changes or a bake finishes, so the next tick sends a redraw
        /// instead of a plain sync.
        /// </summary>
        private bool              _needsRedraw;

        public override InventoryBase Inventory  => inventory;
        public override string        InventoryClassName => "pandahearth-rack";
        public override int           DisplayedItems     => BAKE_SLOT_COUNT;

        private float   rackTemperature = 20f;
        public float    RackTemperature => rackTemperature;

        /// <summary>
        /// Client-only; compared with ComputeVisualHash after loading so that meshes are rebuilt
        /// only when something visible changed.
        /// </summary>
        private long _lastVisualHash;
        /// <summary>
        /// Truncated temperature and whole-percent progress last sent to clients. Ticks only mark
        /// the entity dirty when these integers differ, so changes smaller than one degree or one
        /// percent are not synced.
        /// </summary>
        private int  _lastSyncedTemp;
        private int[] _lastSyncedPct = new int[BAKE_SLOT_COUNT];

        public BlockEntityPandaHearthBakingRack()
        {
            inventory = new InventoryHearth(TOTAL_SLOTS);
            bakeSlots = new HearthBakeSlot[BAKE_SLOT_COUNT];
            for (int i = 0; i < BAKE_SLOT_COUNT; i++)
                bakeSlots[i] = new HearthBakeSlot();
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // The inventory id includes the block position, so each rack gets its own inventory.
            inventory.LateInit(InventoryClassName + "-" + Pos, api);
            // Only the server simulates heating and baking; clients receive the results through
            // tree attributes.
            if (api.Side == EnumAppSide.Server)
                RegisterGameTickListener(OnServerTick, (int)TICK_INTERVAL_MS);
        }

        private ItemSlot BakeSlot(int s, int k) => inventory[s * SLOTS_PER_SHELF + k];
        private int      BakeIndex(int s, int k) => s * SLOTS_PER_SHELF + k;
        private ItemSlot ShelfSlot(int s) => inventory[BAKE_SLOT_COUNT + s];
        /// <summary>
        /// A shelf counts as usable only while its sheet slot holds a stack.
        /// </summary>
        private bool ShelfFilled(int s)    => !ShelfSlot(s).Empty;

        private bool ShelfHasItems(int s)
        {
            for (int k = 0; k < SLOTS_PER_SHELF; k++)
                if (!BakeSlot(s, k).Empty) return true;
            return false;
        }

        // ── Shelf cook speed bonus ─────────────────────────────────────

        /// <summary>
        /// Reads the "cookSpeedMultiplier" attribute from the shelf sheet block.
        /// Falls back to 1.0 if not set. The config may override it per block path.
        /// </summary>
        private float ShelfCookBonus(int s)
        {
            // Without a sheet the bonus is neutral, so the shelf bakes at normal speed.
            if (!ShelfFilled(s)) return 1f;
            var block = ShelfSlot(s).Itemstack?.Block;
            // A missing attribute gives 1. The config can then override the value by block path;
            // with no config loaded, the block's own value is returned.
            float blockBonus  = block?.Attributes?["cookSpeedMultiplier"].AsFloat(1f) ?? 1f;
            string path = block?.Code?.Path;
            return PandaHearthSystem.Config?.GetCookSpeed(path, blockBonus) ?? blockBonus;
        }

        // ── Temperature ────────────────────────────────────────────────

        // Neighbour sampling — only count a cell if the block is a PandaHearth heatdistrub block.
        private float SampleNetworkHeat(int ambient)
        {
            // Starts at ambient and keeps the highest neighbour output after a 6% loss. A
            // distributor at 200 gives 188; one at 350 gives 329, which is clamped to 300.
            // Neighbours cooler than ambient leave ambient in place.
            float network = ambient;
            // Only the 5 cells East, West, North, South, Down are sampled.
            BlockPos[] neighbours =
            {
                Pos.EastCopy(1), Pos.WestCopy(1),
                Pos.NorthCopy(1), Pos.SouthCopy(1),
                Pos.DownCopy(1)
            };
            foreach (BlockPos npos in neighbours)
            {
                if (Api.World.BlockAccessor.GetBlockEntity(npos) is BlockEntityPandaHearthHeatdistrub disrub)
                {
                    float output = disrub.GetThermalOutput() * 0.94f; // -6% heat loss
                    if (output > network) network = output;
                }
            }
            return Math.Min(network, PEAK_TEMP);
        }

        private int SampleAmbient()
        {
            var climate = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues);
            // A null climate falls back to 20; otherwise the cast truncates toward zero.
            return climate != null ? (int)climate.Temperature : 20;
        }

        // MARK: Bake Timing

        private void OnServerTick(float dt)
        {
            int ambient = SampleAmbient();
            // The rack temperature jumps straight to the sampled value; smoothing happens only per
            // slot in UpdateSlotHeat.
            rackTemperature = SampleNetworkHeat(ambient);

            bool anyItems = false;
            for (int s = 0; s < SHELF_COUNT; s++)
            {
                // A shelf without a sheet or without items is skipped entirely, so its slots' heat
                // and progress stay where they were.
                if (!ShelfFilled(s) || !ShelfHasItems(s)) continue;
                anyItems = true;
                AdvanceShelf(s, dt);
            }

            // A pending redraw takes priority. The snapshot is taken first so that the following
            // tick does not send the same state again.
            if (_needsRedraw)
            {
                _needsRedraw = false;
                SnapshotSyncState();
                MarkDirty(redrawOnClient: true);
                return;
            }

            // Otherwise the client is synced only when a truncated temperature or percentage has
            // moved.
            if (!HasSyncStateChanged(anyItems)) return;
            SnapshotSyncState();
            MarkDirty(redrawOnClient: false);
        }

        private bool HasSyncStateChanged(bool anyItems)
        {
            if ((int)rackTemperature != _lastSyncedTemp) return true;
            // When no shelf advanced this tick, progress cannot have changed, so only the
            // temperature comparison matters.
            if (!anyItems) return false;
            for (int s = 0; s < SHELF_COUNT; s++)
                for (int k = 0; k < SLOTS_PER_SHELF; k++)
                {
                    if (BakeSlot(s, k).Empty) continue;
                    int idx = BakeIndex(s, k);
                    if ((int)(bakeSlots[idx].BakeProgress * 100f) != _lastSyncedPct[idx]) return true;
                }
            return false;
        }

        private void SnapshotSyncState()
        {
            _lastSyncedTemp = (int)rackTemperature;
            for (int s = 0; s < SHELF_COUNT; s++)
                for (int k = 0; k < SLOTS_PER_SHELF; k++)
                {
                    int idx = BakeIndex(s, k);
                    // Empty slots are recorded as 0 so that a later item starts from a clean
                    // comparison.
                    _lastSyncedPct[idx] = BakeSlot(s, k).Empty ? 0 : (int)(bakeSlots[idx].BakeProgress * 100f);
                }
        }

        private void AdvanceShelf(int s, float dt)
        {
            float tickSecs    = TICK_INTERVAL_MS / 1000f;   // 4s — fixed, independent of actual dt
            float shelfBonus  = ShelfCookBonus(s);

            for (int k = 0; k < SLOTS_PER_SHELF; k++)
            {
                if (BakeSlot(s, k).Empty) continue;
                int idx = BakeIndex(s, k);
                UpdateSlotHeat(idx, tickSecs);
                // Slots below 80 degrees still warm up but gain no progress. AdvanceBakeProgress
                // also requires the browning threshold, which is 160 by default.
                if (bakeSlots[idx].SlotHeat < 80f) continue;
                AdvanceBakeProgress(s, k, idx, shelfBonus, tickSecs);
            }
        }

        private void UpdateSlotHeat(int idx, float tickSecs)
        {
            float current   = bakeSlots[idx].SlotHeat;
            float delta     = Math.Abs(rackTemperature - current);
            // The step grows with the gap. With the rack at 300 and a slot at 20, the gap of 280
            // gives (2+7)*4=36, so the slot reaches 56; the next gap of 244 gives 32.4, reaching
            // 88.4. The Min and Max calls stop it from overshooting the rack temperature.
            float rateSecs  = (2f + delta / 40f) * tickSecs;

            if (current < rackTemperature)
                bakeSlots[idx].SlotHeat = Math.Min(current + rateSecs, rackTemperature);
            else if (current > rackTemperature)
                bakeSlots[idx].SlotHeat = Math.Max(current - rateSecs, rackTemperature);
        }

        private void AdvanceBakeProgress(int s, int k, int idx, float shelfBonus, float tickSecs)
        {
            var   slot     = BakeSlot(s, k);
            float heat     = bakeSlots[idx].SlotHeat;
            // Non-positive stored values fall back to a browning threshold of 160 and a duration
            // of 1 second.
            float browning = bakeSlots[idx].BrowningThreshold > 0f ? bakeSlots[idx].BrowningThreshold : 160f;
            float duration = bakeSlots[idx].FullBakeDuration  > 0f ? bakeSlots[idx].FullBakeDuration  : 1f;

            if (heat < browning) return;

            // Heat above the threshold speeds baking up to 30x. At heat 240 with threshold 160 the
            // factor is 1.5; with duration 60 and both multipliers at 1, each tick adds
            // 1.5*4/60=0.1, so the bake takes 10 ticks (40 s).
            float heatFactor  = GameMath.Clamp(heat / browning, 1f, 30f);
            float skillSpeed  = XSkillsBridge.GetCookingSpeedMultiplier(lastPlacerUid);
            float progressPerTick = heatFactor * tickSecs / duration * shelfBonus * skillSpeed;
            bakeSlots[idx].BakeProgress += progressPerTick;

            var props = BakingProperties.ReadFrom(slot.Itemstack);
            if (props != null)
            {
                // Maps progress between LevelFrom and LevelTo onto 0..1, then interpolates the
                // vertical scale. The result is rounded to two decimals, so a redraw is requested
                // only when the rise changes by a visible 0.01 step.
                float p  = GameMath.Clamp((bakeSlots[idx].BakeProgress - props.LevelFrom) / (props.LevelTo - props.LevelFrom), 0f, 1f);
                float sy = GameMath.Mix(props.StartScaleY, props.EndScaleY, p);
                float newRise = (float)Math.Round(sy * 100) / 100f;
                if (Math.Abs(newRise - bakeSlots[idx].RiseFactor) > 0.001f) _needsRedraw = true;
                bakeSlots[idx].RiseFactor = newRise;
                if (bakeSlots[idx].BakeProgress >= 1f) CompleteBake(s, k, idx, props);
            }
            else
            {
                // Items without baking properties fall back to the collectible's own smelting once
                // progress reaches 1.
                if (bakeSlots[idx].BakeProgress >= 1f) AttemptSmelt(s, k, idx);
            }
        }

        private void CompleteBake(int s, int k, int idx, BakingProperties bp)
        {
            var  slot     = BakeSlot(s, k);
            float slotHeat = bakeSlots[idx].SlotHeat;

            // Read stashed attributes before replacing the stack
            string[] madeWith     = (slot.Itemstack?.Attributes["madeWith"] as StringArrayAttribute)?.value;
            float[]  expandedSats = (slot.Itemstack?.Attributes["expandedSats"] as FloatArrayAttribute)?.value;

            ItemStack resolved = ResolveItemStack(bp.ResultCode, slot.Itemstack.Class);
            // If the result code does not resolve, the slot keeps its item with progress at or
            // above 1, and the next tick tries again.
            if (resolved == null) return;
            if (madeWith     != null) resolved.Attributes["madeWith"]     = new StringArrayAttribute(madeWith);
            if (expandedSats != null) resolved.Attributes["expandedSats"] = new FloatArrayAttribute(expandedSats);

            (slot.Itemstack.Collectible as IBakeableCallback)?.OnBaked(slot.Itemstack, resolved);
            slot.Itemstack = resolved;
            // The slot state is rebuilt from the result stack but keeps the current heat, so a
            // further stage continues without reheating from zero.
            bakeSlots[idx] = new HearthBakeSlot(resolved) { SlotHeat = slotHeat };
            XSkillsBridge.OnBakeComplete(lastPlacerUid, slot, bp.LevelFrom, bp.LevelTo);
            _needsRedraw = true;
        }

        private void AttemptSmelt(int s, int k, int idx)
        {
            var  slot     = BakeSlot(s, k);
            // Receives whatever DoSmelt produces; if it stays empty, the original item is left
            // untouched.
            var  dummy    = new DummySlot(null);
            float slotHeat = bakeSlots[idx].SlotHeat;

            if (!slot.Itemstack.Collectible.CanSmelt(Api.World, inventory, slot.Itemstack, null)) return;

            slot.Itemstack.Collectible.DoSmelt(Api.World, inventory, slot, dummy);
            if (dummy.Empty) return;

            slot.Itemstack = dummy.Itemstack;
            bakeSlots[idx] = new HearthBakeSlot(dummy.Itemstack) { SlotHeat = slotHeat };
            // Smelted results are reported to XSkillsBridge with the full 0..1 level range.
            XSkillsBridge.OnBakeComplete(lastPlacerUid, slot, 0f, 1f);
            _needsRedraw = true;
        }

        private ItemStack ResolveItemStack(string code, EnumItemClass cls)
        {
            if (string.IsNullOrEmpty(code)) return null;
            var loc = new AssetLocation(code);
            // The original stack's class decides whether the result code is looked up as a block
            // or as an item.
            if (cls == EnumItemClass.Block)
            {
                var b = Api.World.GetBlock(loc);
                return b != null ? new ItemStack(b) : null;
            }
            else
            {
                var i = Api.World.GetItem(loc);
                return i != null ? new ItemStack(i) : null;
            }
        }

        // MARK: Player Interaction

        private static readonly float[] SHELF_Y_VOXELS = { 0f, 5f, 10f };

        public bool OnPlayerInteract(IPlayer byPlayer, BlockSelection bs)
        {
            lastPlacerUid = byPlayer.PlayerUID;

            // HitPosition.Y is within the block (0..1) and selects the shelf by height.
            int  shelf = ShelfFromHit(bs.HitPosition.Y);
            // Holding Ctrl switches pickups and placement to their repeat-until-done variants.
            bool all   = byPlayer.Entity.Controls.CtrlKey;
            var  active = byPlayer.InventoryManager.ActiveHotbarSlot;

            if (active.Empty) return DoEmptyHand(byPlayer, shelf, all);

            var col = active.Itemstack.Collectible;

            if (IsBakingSheet(col))
            {
                if (ShelfFilled(shelf)) return false;
                return DoInsertSheet(active, byPlayer, shelf);
            }

            // An item is bakeable if it carries bakingProperties, or if its combustible props bake
            // it below 260 degrees.
            bool isBakeable = col.Attributes?["bakingProperties"] != null ||
                              (col.CombustibleProps?.SmeltingType == EnumSmeltType.Bake &&
                               col.CombustibleProps.MeltingPoint < 260f);

            if (isBakeable && ShelfFilled(shelf))
            {
                // Without Ctrl, clicking again while holding a stack equal to the last removed
                // item takes another item off the shelf instead of putting it back. With Ctrl
                // held, this branch is skipped and the click places items.
                if (!all && lastRemovedStack != null &&
                    active.Itemstack.Equals(Api.World, lastRemovedStack, GlobalConstants.IgnoredStackAttributes) &&
                    ShelfHasItems(shelf))
                    return DoPickupBakes(byPlayer, shelf, false);

                return DoPlace(active, byPlayer, shelf, all);
            }

            // A non-sheet item that is not bakeable, or a bakeable item on a shelf without a
            // sheet, does nothing.
            return false;
        }

        private static int ShelfFromHit(double hitY)
        {
            // Thresholds match SHELF_Y_VOXELS in sixteenths. A hit at Y 0.4 (6.4 voxels) lands on
            // shelf 1.
            if (hitY < 5.0 / 16.0) return 0;
            if (hitY < 10.0 / 16.0) return 1;
            return 2;
        }

        /// <summary>
        /// Sheets are recognised only by the pandahearth domain and a path prefix.
        /// </summary>
        private static bool IsBakingSheet(CollectibleObject col) =>
            col?.Code != null && col.Code.Domain == "pandahearth" && col.Code.Path.StartsWith("pandahearthbakingtop");

        private bool DoEmptyHand(IPlayer byPlayer, int shelf, bool all)
        {
            // With an empty hand, the items come off first; the sheet can be removed only once its
            // shelf holds no items.
            if (!ShelfFilled(shelf)) return false;
            if (ShelfHasItems(shelf)) return DoPickupBakes(byPlayer, shelf, all);
            return DoRemoveSheet(byPlayer, shelf);
        }

        private bool DoInsertSheet(ItemSlot active, IPlayer byPlayer, int shelf)
        {
            // Moves exactly one sheet; a failed transfer leaves everything unchanged.
            if (active.TryPutInto(Api.World, ShelfSlot(shelf), 1) <= 0) return false;
            updateMeshes();
            MarkDirty(redrawOnClient: true);
            Api.World.PlaySoundAt(new AssetLocation("sounds/player/buildhigh"), (Entity)byPlayer.Entity, byPlayer);
            byPlayer.InventoryManager.BroadcastHotbarSlot();
            return true;
        }

        private bool DoPickupBakes(IPlayer byPlayer, int shelf, bool all)
        {
            bool anyTook = false, took;
            do
            {
                took = false;
                // Each pass takes one item, scanning from the highest slot down. With all set,
                // passes repeat until a pass finds nothing.
                for (int k = SLOTS_PER_SHELF - 1; k >= 0; k--)
                {
                    var slot = BakeSlot(shelf, k);
                    if (slot.Empty) continue;
                    var taken = slot.TakeOut(1);
                    lastRemovedStack = taken?.Clone();
                    // If the player's inventory cannot take the item, it drops at the block
                    // centre.
                    if (!byPlayer.InventoryManager.TryGiveItemstack(taken))
                        Api.World.SpawnItemEntity(taken, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    // Resets the rise so the vacated position is not drawn stretched when the next
                    // item is placed there.
                    bakeSlots[BakeIndex(shelf, k)].RiseFactor = 1f;
                    anyTook = took = true;
                    break;
                }
            } while (took && all);

            if (anyTook)
            {
                Api.World.PlaySoundAt(new AssetLocation("sounds/player/throw"), (Entity)byPlayer.Entity, byPlayer);
                updateMeshes();
                MarkDirty(redrawOnClient: true);
                byPlayer.InventoryManager.BroadcastHotbarSlot();
            }
            return anyTook;
        }

        private bool DoRemoveSheet(IPlayer byPlayer, int shelf)
        {
            var taken = ShelfSlot(shelf).TakeOutWhole();
            if (taken == null) return false;
            lastRemovedStack = null;
            if (!byPlayer.InventoryManager.TryGiveItemstack(taken))
                Api.World.SpawnItemEntity(taken, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            updateMeshes();
            MarkDirty(redrawOnClient: true);
            Api.World.PlaySoundAt(new AssetLocation("sounds/player/throw"), (Entity)byPlayer.Entity, byPlayer);
            byPlayer.InventoryManager.BroadcastHotbarSlot();
            return true;
        }

        private bool DoPlace(ItemSlot initial, IPlayer byPlayer, int shelf, bool fillAll)
        {
            bool any = false;
            var itemCode = initial.Itemstack?.Collectible?.Code;
            var active   = initial;
            BakingProperties bp;
            bool placed;
            do
            {
                // When the held stack runs out during fill-all, the same item code is looked for
                // in the hotbar and then the backpack.
                if (active.Empty)
                {
                    if (!fillAll || itemCode == null) break;
                    active = FindBakeableInInventory(byPlayer, itemCode);
                    if (active == null) break;
                }
                bp = BakingProperties.ReadFrom(active.Itemstack);
                // Items without baking properties, or marked large, cannot go on the rack's small
                // slots; the loop stops there.
                if (bp == null || bp.LargeItem) break;
                placed = false;
                for (int k = 0; k < SLOTS_PER_SHELF; k++)
                {
                    if (!BakeSlot(shelf, k).Empty) continue;
                    if (active.TryPutInto(Api.World, BakeSlot(shelf, k), 1) <= 0) continue;
                    // A fresh slot state is built from the placed stack, so heat and progress
                    // start over for the new item.
                    bakeSlots[BakeIndex(shelf, k)] = new HearthBakeSlot(BakeSlot(shelf, k).Itemstack);
                    // Clearing this means the next click with the same item places it rather than
                    // picking one up.
                    lastRemovedStack = null;
                    any = placed = true;
                    break;
                }
            } while (placed && fillAll);

            if (any)
            {
                updateMeshes();
                MarkDirty(redrawOnClient: true);
                Api.World.PlaySoundAt(new AssetLocation("sounds/player/buildhigh"), (Entity)byPlayer.Entity, byPlayer);
                byPlayer.InventoryManager.BroadcastHotbarSlot();
            }
            return any;
        }

        private ItemSlot FindBakeableInInventory(IPlayer byPlayer, AssetLocation itemCode)
        {
            string[] labels = { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName };
            foreach (var label in labels)
            {
                var inv = byPlayer.InventoryManager.GetOwnInventory(label);
                if (inv == null) continue;
                foreach (var slot in inv)
                {
                    if (slot.Empty) continue;
                    // AssetLocation equality compares domain and path, so stacks with the same
                    // code but different attributes still match.
                    if (slot.Itemstack.Collectible?.Code != itemCode) continue;
                    return slot;
                }
            }
            return null;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
        {
            // Temperatures at or below 25 are shown simply as Cold.
            sb.AppendLine(rackTemperature <= 25f
                ? Lang.Get("Temperature: {0}", Lang.Get("Cold"))
                : Lang.Get("Temperature: {0}°C", (int)rackTemperature));
            sb.AppendLine();

            string[] shelfNames =
            {
                Lang.Get("pandahearth:pandahearth-rack-shelf-bottom"),
                Lang.Get("pandahearth:pandahearth-rack-shelf-middle"),
                Lang.Get("pandahearth:pandahearth-rack-shelf-top"),
            };

            for (int s = 0; s < SHELF_COUNT; s++)
            {
                sb.Append(shelfNames[s]);
                if (!ShelfFilled(s)) { sb.Append(" - ").AppendLine(Lang.Get("pandahearth:pandahearth-rack-shelf-empty")); continue; }

                sb.Append(" - ").AppendLine(ShelfSlot(s).Itemstack.GetName());
                for (int k = 0; k < SLOTS_PER_SHELF; k++)
                {
                    if (BakeSlot(s, k).Empty) continue;
                    int idx = BakeIndex(s, k);
                    var stack = BakeSlot(s, k).Itemstack;
                    var bp = BakingProperties.ReadFrom(stack);
                    sb.Append("  • ").Append(stack.GetName());
                    sb.Append($" ({(int)bakeSlots[idx].SlotHeat}°C)");
                    if (bp != null)
                    {
                        // Progress is capped at 100% for display, because a stalled completion can
                        // leave the stored value above 1.
                        int pct = (int)Math.Min(bakeSlots[idx].BakeProgress * 100f, 100f);
                        sb.Append($" - {pct}%");
                    }
                    sb.AppendLine();
                }
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
            tree.SetFloat("rackTemp", rackTemperature);
            if (lastPlacerUid != null) tree.SetString("placerUid", lastPlacerUid);
            // Slot states are written with their index so that ReadFromTree can restore each one
            // to the same position.
            for (int i = 0; i < BAKE_SLOT_COUNT; i++)
                bakeSlots[i].WriteToTree(tree, i);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            inventory.FromTreeAttributes(tree);
            rackTemperature = tree.GetFloat("rackTemp", 20f);
            lastPlacerUid   = tree.GetString("placerUid");
            for (int i = 0; i < BAKE_SLOT_COUNT; i++)
                bakeSlots[i] = HearthBakeSlot.ReadFromTree(tree, i);

            for (int s = 0; s < SHELF_COUNT; s++)
                for (int k = 0; k < SLOTS_PER_SHELF; k++)
                {
                    var slot = BakeSlot(s, k);
                    int idx = BakeIndex(s, k);
                    // An occupied slot whose stored duration is below 5 is rebuilt from its stack
                    // while keeping its heat, so loaded items regain their bake timing.
                    if (!slot.Empty && bakeSlots[idx].FullBakeDuration < 5f)
                    {
                        float heat = bakeSlots[idx].SlotHeat;
                        bakeSlots[idx] = new HearthBakeSlot(slot.Itemstack) { SlotHeat = heat };
                    }
                }

            // Only clients render, and they rebuild meshes only when a visual hash differs from
            // the last one.
            if (Api?.Side == EnumAppSide.Client)
            {
                long hash = ComputeVisualHash();
                if (hash != _lastVisualHash)
                {
                    _lastVisualHash = hash;
                    updateMeshes();
                }
            }
        }

        private long ComputeVisualHash()
        {
            // Mixes the sheet ids, the bake item ids and rise*1000 into one value; a rise of 1.23
            // contributes 1230, so any 0.01 change alters the hash.
            long h = 17;
            for (int s = 0; s < SHELF_COUNT; s++)
                h = h * 31 + (ShelfSlot(s).Itemstack?.Collectible?.Id ?? 0);
            for (int i = 0; i < BAKE_SLOT_COUNT; i++)
            {
                var stack = inventory[i]?.Itemstack;
                h = h * 31 + (stack?.Collectible?.Id ?? 0);
                h = h * 31 + (int)(bakeSlots[i].RiseFactor * 1000);
            }
            return h;
        }

        // Transform matrices (bake items) 
        protected override float[][] genTransformationMatrices()
        {
            float[][] matrices = new float[BAKE_SLOT_COUNT][];
            // Four slot offsets in block units form a 2x2 grid around the block centre.
            Vec3f[] positions = {
                new(-0.125f, 0f, -0.15625f),
                new(-0.125f, 0f,  0.15625f),
                new( 0.1875f, 0f, -0.15625f),
                new( 0.1875f, 0f,  0.15625f),
            };

            for (int s = 0; s < SHELF_COUNT; s++)
            {
                // Items rest one voxel above their shelf's base. For shelf 1, that is
                // (5+1)/16=0.375.
                float shelfY = (SHELF_Y_VOXELS[s] + 1f) / 16f;
                for (int k = 0; k < SLOTS_PER_SHELF; k++)
                {
                    int idx = BakeIndex(s, k);
                    float ry = bakeSlots[idx].RiseFactor;
                    // Read right to left, the model is shifted so the block centre sits at the
                    // origin, scaled by 0.9 horizontally and by the rise vertically, shifted back,
                    // and then moved to its slot. Scaling Y about y=0 keeps the item's base on the
                    // shelf as it rises.
                    matrices[idx] = new Matrixf()
                        .Translate(positions[k].X, shelfY + positions[k].Y, positions[k].Z)
                        .Translate(0.5f, 0f, 0.5f)
                        .Scale(0.9f, ry, 0.9f)
                        .Translate(-0.5f, 0f, -0.5f)
                        .Values;
                }
            }
            return matrices;
        }

        // Mesh cache key - override base, append rise factor
        protected override string getMeshCacheKey(ItemSlot slot)
        {
            // Rise is part of the cache key so that differently risen copies of the same item get
            // their own meshes. Slots that are not bake slots use 1.
            float ry = 1f;
            for (int i = 0; i < BAKE_SLOT_COUNT; i++)
                if (inventory[i] == slot) { ry = bakeSlots[i].RiseFactor; break; }
            return base.getMeshCacheKey(slot) + "-r" + ry;
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Matrices are regenerated on every tesselation, so current rise factors are used.
            tfMatrices = genTransformationMatrices();
            if (Api is ICoreClientAPI capi)
            {
                for (int s = 0; s < SHELF_COUNT; s++)
                {
                    if (!ShelfFilled(s)) continue;
                    var block = ShelfSlot(s).Itemstack?.Block;
                    if (block == null) continue;
                    // The default sheet mesh is cloned before it is shifted to its shelf height,
                    // so the shared mesh is left unchanged.
                    var mesh = capi.TesselatorManager.GetDefaultBlockMesh(block)?.Clone();
                    if (mesh == null) continue;
                    mesh.Translate(0f, SHELF_Y_VOXELS[s] / 16f, 0f);
                    mesher.AddMeshData(mesh, 1);
                }
            }
            return base.OnTesselation(mesher, tessThreadTesselator);
        }
    }
}
