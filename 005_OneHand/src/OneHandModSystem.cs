/*
 * Applies Harmony patches that restrict the player to one usable hand. Hotbar slots other than 0
 * and 11 and bag slots 1 to 3 are replaced with slots that refuse items, and active hotbar
 * selection is clamped to the hand or the backpack index. CollectibleObject.GetStorageFlags also
 * reports the offhand flag, and the HUD hotbar is relaid out as three one-column grids.
 * OneHandModSystem drives OneHandPatcher: Start applies the common patches, StartClientSide adds
 * the client-only ones, and Dispose removes them all. Construction right-clicks are redirected to
 * take ingredients from ConstructionIngredientInventory instead of the hotbar inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace OneHand
{
    public sealed class OneHandModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            OneHandPatcher.ApplyCommon(api);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            OneHandPatcher.ApplyClient(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // Nothing server-specific is patched here; the common patches were already applied in
            // Start.
            base.StartServerSide(api);
        }

        public override void Dispose()
        {
            // Unpatching resets both applied flags, so a later Start reinstalls the patches
            // instead of returning early.
            OneHandPatcher.UnpatchAll();
            base.Dispose();
        }
    }

    /// <summary>
    /// The Harmony instance and the two flags are static and shared by every caller in the process,
    /// so the flags stop a second call from applying the same patches twice.
    /// </summary>
    internal static class OneHandPatcher
    {
        private const string HarmonyId = "onehand";
        private static Harmony harmony;
        private static bool commonPatched;
        private static bool clientPatched;

        internal static void ApplyCommon(ICoreAPI api)
        {
            if (commonPatched) return;
            commonPatched = true;
            // The instance is created by whichever of ApplyCommon or ApplyClient runs first, and
            // both use the same id, so UnpatchAll removes the patches of both.
            if (harmony == null) harmony = new Harmony(HarmonyId);

            Patch_InventoryPlayerHotbar_NewSlot();
            Patch_InventoryPlayerBackPacks_NewSlot();
            Patch_InventoryPlayerBackPacks_GetSuitability();
            Patch_InventoryPlayerBackPacks_ActivateSlot();
            Patch_PlayerInventoryManager_set_ActiveHotbarSlotNumber();
            Patch_CollectibleObject_GetStorageFlags();
            Patch_RightClickConstruction_tryConsumeIngredients();
        }

        internal static void ApplyClient(ICoreClientAPI api)
        {
            if (clientPatched) return;
            clientPatched = true;
            if (harmony == null) harmony = new Harmony(HarmonyId);

            Patch_ClientPlayerInventoryManager_set_ActiveHotbarSlotNumber();
            Patch_ClientPlayerInventoryManager_SetActiveHotbarSlotNumberFromServer();
            Patch_HudHotbar_OnKeySlot();
            Patch_HudHotbar_ComposeGuis();
        }

        internal static void UnpatchAll()
        {
            // Errors from unpatching are swallowed so Dispose still reaches base.Dispose; the
            // Harmony instance is kept for reuse.
            try { harmony?.UnpatchAll(HarmonyId); }
            catch { }
            commonPatched = false;
            clientPatched = false;
        }

        /// <summary>
        /// Example with backpackIndex 10: requested 5 gives 0, 10 gives 10, 12 gives 10 and -3
        /// gives 0. With backpackIndex 11, requesting 10 gives 0.
        /// </summary>
        private static int ClampIndex(int requested, int backpackIndex)
        {
            // Only the hand slot (0) and the backpack slot can be active.
            if (requested <= 0) return 0;                          // 0 (hand) and negative values select the hand.
            if (requested >= backpackIndex) return backpackIndex;  // the backpack index and beyond select the backpack.
            return 0;                                              // everything in between collapses to the hand.
        }

        /// <summary>
        /// Returns 11 only when the hotbar inventory has more than ten slots and slot 10 holds an
        /// item. Every other case returns 10, including a missing method, a result that is not an
        /// IInventory, or any exception. Reflection is needed because the manager arrives as a
        /// plain object from the patched engine types.
        /// </summary>
        private static int DetermineBackpackIndexFromInventoryManager(object inventoryManagerObj)
        {
            try
            {
                MethodInfo mi = AccessTools.Method(inventoryManagerObj.GetType(), "GetHotbarInventory");
                if (mi == null) return 10;
                object invObj = mi.Invoke(inventoryManagerObj, Array.Empty<object>());
                if (invObj is IInventory inv)
                {
                    int count = inv.Count;
                    if (count > 10)
                    {
                        ItemSlot s10 = inv[10];
                        if (s10 != null && !s10.Empty) return 11;
                    }
                }
            }
            catch { }
            return 10;
        }

        // ---------- Common-side patch helpers ----------

        private static void Patch_InventoryPlayerHotbar_NewSlot()
        {
            // Each Patch_ installer resolves its target by type name and signature and returns
            // quietly if either lookup fails, so a missing type disables only that one patch.
            Type type = AccessTools.TypeByName("Vintagestory.Common.InventoryPlayerHotbar");
            if (type == null) return;
            MethodInfo newSlot = AccessTools.Method(type, "NewSlot", new[] { typeof(int) });
            if (newSlot == null) return;
            harmony?.Patch(newSlot, postfix: new HarmonyMethod(typeof(OneHandPatcher),
                nameof(InventoryPlayerHotbar_NewSlot_Postfix)));
        }

        /// <summary>
        /// __0 is the slot id given to NewSlot; replacing __result swaps the vanilla slot for a
        /// locked one as the hotbar creates its slots.
        /// </summary>
        private static void InventoryPlayerHotbar_NewSlot_Postfix(object __instance, int __0, ref ItemSlot __result)
        {
            int slotid = __0;
            if (slotid == 0 || slotid == 11) return; // hand (0) and backpack (11) keep their vanilla slots
            InventoryBase inv = __instance as InventoryBase;
            if (inv == null) return;

            ItemSlotOneHandLocked s = new ItemSlotOneHandLocked(inv);
            if (slotid >= 0 && slotid <= 9)
            {
                // The background shows the one-based key number, e.g. slot 4 displays "5".
                s.BackgroundIcon = (1 + slotid).ToString() ?? "";
            }
            else
            {
                // Slots outside 0-9 get no background numeral.
                s.BackgroundIcon = "";
            }
            __result = s;
        }

        private static void Patch_InventoryPlayerBackPacks_NewSlot()
        {
            Type type = AccessTools.TypeByName("Vintagestory.Common.InventoryPlayerBackpacks");
            if (type == null) return;
            MethodInfo newSlot = AccessTools.Method(type, "NewSlot", new[] { typeof(int) });
            if (newSlot == null) return;
            harmony?.Patch(newSlot, postfix: new HarmonyMethod(typeof(OneHandPatcher),
                nameof(InventoryPlayerBackPacks_NewSlot_Postfix)));
        }

        /// <summary>
        /// Slot 0 and any id outside 0 to 3 keep the slot that vanilla created.
        /// </summary>
        private static void InventoryPlayerBackPacks_NewSlot_Postfix(object __instance, int __0, ref ItemSlot __result)
        {
            int slotId = __0;
            if (slotId == 0) return;
            if (slotId < 0 || slotId > 3) return;
            InventoryBase inv = __instance as InventoryBase;
            if (inv == null) return;

            ItemSlotOneHandLocked s = new ItemSlotOneHandLocked(inv);
            s.BackgroundIcon = "basket";
            __result = s;
        }

        private static void Patch_InventoryPlayerBackPacks_GetSuitability()
        {
            // A bag may only be moved into the first bag slot; any other target slot is refused
            // by returning -1 from GetSuitability, leaving the source slot untouched.
            Type type = AccessTools.TypeByName("Vintagestory.Common.InventoryPlayerBackpacks");
            if (type == null) return;
            MethodInfo meth = AccessTools.Method(type, "GetSuitability", new[] { typeof(ItemSlot), typeof(ItemSlot), typeof(bool) });
            if (meth == null) return;
            harmony?.Patch(meth,
                prefix: new HarmonyMethod(typeof(OneHandPatcher), nameof(InventoryPlayerBackPacks_GetSuitability_Prefix)),
                postfix: null);
        }

        /// <summary>
        /// Returning false skips the original GetSuitability and uses __result, while returning
        /// true runs it unchanged. The refusal applies only to a bag-flagged stack whose target's
        /// slot id in this inventory is not 0.
        /// </summary>
        private static bool InventoryPlayerBackPacks_GetSuitability_Prefix(object __instance, ItemSlot sourceSlot, ItemSlot targetSlot, ref float __result)
        {
            if (sourceSlot?.Itemstack?.Collectible == null || targetSlot == null) return true; // let vanilla handle empty/null
            if ((sourceSlot.Itemstack.Collectible.GetStorageFlags(sourceSlot.Itemstack) & EnumItemStorageFlags.Backpack) == 0)
            {
                return true; // not a bag -> default behaviour
            }
            if (!(__instance is InventoryBase inv)) return true;
            if (inv.GetSlotId(targetSlot) == 0) return true; // transfer into the first bag slot -> allowed
            // Any other transfer of a bag is refused, leaving the source unchanged.
            __result = -1f;
            return false;
        }

        private static void Patch_InventoryPlayerBackPacks_ActivateSlot()
        {
            // Activating slot 0 keeps the vanilla behaviour. Only bags in the other slots are suppressed.
            Type type = AccessTools.TypeByName("Vintagestory.Common.InventoryPlayerBackpacks");
            if (type == null) return;
            MethodInfo meth = AccessTools.Method(type, "ActivateSlot", new[] { typeof(int), typeof(ItemSlot), typeof(ItemStackMoveOperation).MakeByRefType() });
            if (meth == null) return;
            harmony?.Patch(meth,
                prefix: new HarmonyMethod(typeof(OneHandPatcher), nameof(InventoryPlayerBackPacks_ActivateSlot_Prefix)),
                postfix: null);
        }

        /// <summary>
        /// Empty slots, non-bag stacks and slot 0 fall through to vanilla; otherwise the original
        /// ActivateSlot is skipped and its result is set to null.
        /// </summary>
        private static bool InventoryPlayerBackPacks_ActivateSlot_Prefix(int __0, ItemSlot __1, ref object __result)
        {
            int slotId = __0;
            ItemSlot slot = __1;
            if (slotId == 0) return true;
            if (slot?.Itemstack?.Collectible == null) return true; // let vanilla handle empty
            if ((slot.Itemstack.Collectible.GetStorageFlags(slot.Itemstack) & EnumItemStorageFlags.Backpack) == 0)
            {
                return true; // not a bag -> default behaviour
            }
            __result = null;
            return false;
        }

        private static void Patch_PlayerInventoryManager_set_ActiveHotbarSlotNumber()
        {
            Type type = AccessTools.TypeByName("Vintagestory.Common.PlayerInventoryManager");
            if (type == null) return;
            MethodInfo setter = AccessTools.PropertySetter(type, "ActiveHotbarSlotNumber");
            if (setter == null) return;
            harmony?.Patch(setter,
                prefix: new HarmonyMethod(typeof(OneHandPatcher), nameof(PlayerInventoryManager_set_ActiveHotbarSlotNumber_Prefix)),
                postfix: null);
        }

        /// <summary>
        /// Rewrites the argument before the setter body runs, so the value it stores is already
        /// clamped by ClampIndex.
        /// </summary>
        private static void PlayerInventoryManager_set_ActiveHotbarSlotNumber_Prefix(object __instance, ref int __0)
        {
            int backpackIdx = DetermineBackpackIndexFromInventoryManager(__instance);
            __0 = ClampIndex(__0, backpackIdx);
        }

        private static void Patch_CollectibleObject_GetStorageFlags()
        {
            MethodInfo meth = AccessTools.Method(typeof(CollectibleObject), "GetStorageFlags", new[] { typeof(ItemStack) });
            if (meth == null) return;
            harmony?.Patch(meth,
                postfix: new HarmonyMethod(typeof(OneHandPatcher), nameof(CollectibleObject_GetStorageFlags_Postfix)));
        }

        private static void CollectibleObject_GetStorageFlags_Postfix(ref EnumItemStorageFlags __result)
        {
            // The OR keeps every flag the original computed and adds Offhand, so any stack passed
            // through this method qualifies for offhand storage checks.
            __result |= EnumItemStorageFlags.Offhand;
        }

        private static void Patch_RightClickConstruction_tryConsumeIngredients()
        {
            MethodInfo target = AccessTools.Method(typeof(RightClickConstruction), "tryConsumeIngredients",
                new[] { typeof(EntityAgent), typeof(ItemSlot) });
            if (target == null) return;
            harmony?.Patch(target, transpiler: new HarmonyMethod(typeof(OneHandPatcher),
                nameof(RightClickConstruction_tryConsumeIngredients_Transpiler)));
        }

        /// <summary>
        /// Rewrites only the first call to IPlayerInventoryManager.GetHotbarInventory. The manager
        /// is already on the stack for that call, so inserting Ldarg_1 pushes argument 1 as the
        /// helper's second parameter, giving GetConstructionIngredientInventory the (manager,
        /// entity) pair its static signature expects.
        /// </summary>
        private static IEnumerable<CodeInstruction> RightClickConstruction_tryConsumeIngredients_Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getHotbarInventory = AccessTools.Method(typeof(IPlayerInventoryManager), "GetHotbarInventory");
            MethodInfo getConstructionInventory = AccessTools.Method(typeof(OneHandPatcher),
                nameof(GetConstructionIngredientInventory));
            bool replaced = false;

            foreach (CodeInstruction instruction in instructions)
            {
                if (!replaced && instruction.Calls(getHotbarInventory))
                {
                    CodeInstruction loadEntity = new(OpCodes.Ldarg_1);
                    // Labels move to the inserted load so any branch that targeted the original
                    // call still runs the argument push before the new call.
                    loadEntity.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = getConstructionInventory;
                    yield return loadEntity;
                    yield return instruction;
                    replaced = true;
                    continue;
                }

                yield return instruction;
            }

            // Throwing when nothing matched makes the patch fail visibly instead of leaving the
            // method untouched.
            if (!replaced)
            {
                throw new InvalidOperationException("Could not find RightClickConstruction hotbar inventory lookup.");
            }
        }

        /// <summary>
        /// A new inventory is built on every call, so the list of nearby items reflects the moment
        /// the ingredients are consumed.
        /// </summary>
        private static IInventory GetConstructionIngredientInventory(IPlayerInventoryManager inventoryManager,
            EntityAgent byEntity)
        {
            return new ConstructionIngredientInventory(inventoryManager, byEntity);
        }

        private static void Patch_ClientPlayerInventoryManager_set_ActiveHotbarSlotNumber()
        {
            Type type = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientPlayerInventoryManager");
            if (type == null) return;
            MethodInfo setter = AccessTools.PropertySetter(type, "ActiveHotbarSlotNumber");
            if (setter == null) return;
            harmony?.Patch(setter,
                prefix: new HarmonyMethod(typeof(OneHandPatcher), nameof(ClientPlayerInventoryManager_set_ActiveHotbarSlotNumber_Prefix)));
        }

        private static void ClientPlayerInventoryManager_set_ActiveHotbarSlotNumber_Prefix(object __instance, ref int __0)
        {
            int backpackIdx = DetermineBackpackIndexFromInventoryManager(__instance);
            __0 = ClampIndex(__0, backpackIdx);
        }

        private static void Patch_ClientPlayerInventoryManager_SetActiveHotbarSlotNumberFromServer()
        {
            Type type = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientPlayerInventoryManager");
            if (type == null) return;
            MethodInfo mi = AccessTools.Method(type, "SetActiveHotbarSlotNumberFromServer", new[] { typeof(int) });
            if (mi == null) return;
            harmony?.Patch(mi,
                prefix: new HarmonyMethod(typeof(OneHandPatcher), nameof(ClientPlayerInventoryManager_SetActiveHotbarSlotNumberFromServer_Prefix)));
        }

        private static void ClientPlayerInventoryManager_SetActiveHotbarSlotNumberFromServer_Prefix(object __instance, ref int __0)
        {
            int backpackIdx = DetermineBackpackIndexFromInventoryManager(__instance);
            __0 = ClampIndex(__0, backpackIdx);
        }

        private static void Patch_HudHotbar_OnKeySlot()
        {
            Type type = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudHotbar");
            if (type == null) return;
            MethodInfo mi = AccessTools.Method(type, "OnKeySlot", new[] { typeof(int), typeof(bool) });
            if (mi == null) return;
            harmony?.Patch(mi, prefix: new HarmonyMethod(typeof(OneHandPatcher), nameof(HudHotbar_OnKeySlot_Prefix)));
        }

        /// <summary>
        /// Follows the same rule as DetermineBackpackIndexFromInventoryManager, but reads the HUD's
        /// hotbarInv field. Any reflection failure leaves the index at 10, and the key is still
        /// clamped.
        /// </summary>
        private static void HudHotbar_OnKeySlot_Prefix(object __instance, ref int __0)
        {
            int requested = __0;
            int backpackIdx = 10;
            try
            {
                FieldInfo fi = AccessTools.Field(__instance.GetType(), "hotbarInv");
                if (fi != null)
                {
                    object invObj = fi.GetValue(__instance);
                    if (invObj is IInventory inv)
                    {
                        if (inv.Count > 10)
                        {
                            ItemSlot s10 = inv[10];
                            if (s10 != null && !s10.Empty) backpackIdx = 11;
                        }
                    }
                }
            }
            catch { }
            __0 = ClampIndex(requested, backpackIdx);
        }

        private static void Patch_HudHotbar_ComposeGuis()
        {
            Type type = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudHotbar");
            if (type == null) return;
            MethodInfo compose = AccessTools.Method(type, "ComposeGuis", Type.EmptyTypes);
            if (compose == null) return;
            harmony?.Patch(compose, transpiler: new HarmonyMethod(typeof(OneHandPatcher),
                nameof(HudHotbar_ComposeGuis_Transpiler)));
        }

        /// <summary>
        /// Every call to the seven-parameter AddItemSlotGrid goes to AddOneHandSlotGrid, whose
        /// identical parameter list leaves the evaluation stack unchanged. The first float constant
        /// 850 becomes a call to GetHotbarDialogWidth, which takes no arguments and pushes a float
        /// just as the constant did.
        /// </summary>
        private static IEnumerable<CodeInstruction> HudHotbar_ComposeGuis_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo addItemSlotGrid = AccessTools.Method(typeof(GuiComposerHelpers), "AddItemSlotGrid", new[]
            {
                typeof(GuiComposer), typeof(IInventory), typeof(Action<object>),
                typeof(int), typeof(int[]), typeof(ElementBounds), typeof(string)
            });
            MethodInfo addOneHandSlotGrid = AccessTools.Method(typeof(OneHandPatcher), nameof(AddOneHandSlotGrid));
            MethodInfo getDialogWidth = AccessTools.Method(typeof(OneHandPatcher), nameof(GetHotbarDialogWidth));
            if (addItemSlotGrid == null || addOneHandSlotGrid == null || getDialogWidth == null)
            {
                throw new InvalidOperationException("Could not resolve HudHotbar layout methods.");
            }

            int gridCallsReplaced = 0;
            bool widthReplaced = false;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(addItemSlotGrid))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = addOneHandSlotGrid;
                    gridCallsReplaced++;
                }
                else if (!widthReplaced && instruction.opcode == OpCodes.Ldc_R4 &&
                         instruction.operand is float width && Math.Abs(width - 850f) < 0.001f)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = getDialogWidth;
                    widthReplaced = true;
                }

                yield return instruction;
            }

            // The layout expects exactly three grids and the width constant; any other outcome
            // throws rather than produce a partly rewritten HUD.
            if (gridCallsReplaced != 3 || !widthReplaced)
            {
                throw new InvalidOperationException("Could not rewrite the HudHotbar layout.");
            }
        }

        /// <summary>
        /// Of the caller's layout it keeps only bounds.fixedY, placing each grid as one column at a
        /// fixed x by key: offhand 0, hotbar 1, backpack 2. The offhand grid keeps its selective
        /// slots. The hotbar and backpack grids show only their first selective slot, or slot 0
        /// when none are given. Any other key throws.
        /// </summary>
        private static GuiComposer AddOneHandSlotGrid(GuiComposer composer, IInventory inventory,
            Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key)
        {
            int column = key == "offhandgrid" ? 0 :
                key == "hotbargrid" ? 1 :
                key == "backpackgrid" ? 2 :
                throw new InvalidOperationException("Unexpected HudHotbar slot grid.");
            int[] slots = key == "offhandgrid" ? selectiveSlots :
                selectiveSlots != null && selectiveSlots.Length > 0 ? new[] { selectiveSlots[0] } : SingleSlot0;

            // Example: the backpack grid, column 2, starts ElementToDialogPadding plus two slot
            // steps from the dialog's left edge.
            double x = GuiStyle.ElementToDialogPadding + column * GetHotbarSlotStep();
            ElementBounds slotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.LeftFixed, x, bounds.fixedY, 1, 1);
            return composer.AddItemSlotGrid(inventory, sendPacket, 1, slots, slotBounds, key);
        }

        /// <summary>
        /// One slot width plus padding on both sides, which is the horizontal distance between
        /// adjacent columns.
        /// </summary>
        private static double GetHotbarSlotStep() =>
            GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding * 2;

        /// <summary>
        /// Computed as 2 × ElementToDialogPadding + 3 × (slot size + padding) + 2 × padding, sized
        /// for the three columns.
        /// </summary>
        private static float GetHotbarDialogWidth()
        {
            double gapToCenter = GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding;
            double centerWidth = GuiElementItemSlotGridBase.unscaledSlotPadding * 2;
            return (float)(GuiStyle.ElementToDialogPadding * 2 + gapToCenter * 3 + centerWidth);
        }

        /// <summary>
        /// A shared one-element array holding slot index 0, used when a grid has no selective
        /// slots; this class never writes to it.
        /// </summary>
        private static readonly int[] SingleSlot0 = new int[1];
    }
}
