/*
 * Adds a per-player bulk setting and a Harmony prefix that changes how a crate takes items when
 * Shift and Ctrl are both held. On the client, the B hotkey flips the static IsBulkToggled and
 * sends the new value over the cratefulNetwork channel; the server stores it in ServerBulks by
 * player UID. The prefix on BlockEntityCrate.OnBlockInteractStart reads the client flag or the
 * server dictionary, depending on the world side. It then moves player slots holding the crate's
 * top item into the crate, once, or repeatedly while bulk is on. Start applies the attribute-based
 * patches on both sides, and Dispose removes them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;

using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Crateful
{
    public class CratefulModSystem : ModSystem
    {
        private Harmony harmonyInstance;

        private const string HarmonyId = "Crateful.BlockEntityCratePatch";
        /// <summary>
        /// Changed only by ToggleBulk on the client; Start resets it on the server, where the
        /// prefix reads ServerBulks instead.
        /// </summary>
        public static bool IsBulkToggled { get; private set; }
        public ICoreClientAPI capi;
        private IClientNetworkChannel CNC;
        
        private IServerNetworkChannel SNC;
        /// <summary>
        /// Keyed by PlayerUID; a player who never sent a value has no entry and reads as off
        /// through GetValueOrDefault.
        /// </summary>
        public static Dictionary<string, bool> ServerBulks = new();

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            if (api.Side == EnumAppSide.Server)
            {
                IsBulkToggled = false;
            }

            harmonyInstance = new Harmony(HarmonyId);
            // PatchAll applies the HarmonyPatch-attributed classes in this assembly, here
            // Patch_BlockEntityCrate_Interact, so interactions on either side go through the
            // prefix.
            harmonyInstance.PatchAll(Assembly.GetExecutingAssembly());
            api.Logger.Notification("[Crateful] patched crate interaction " + api.Side.ToString());
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            base.StartClientSide(capi);
            this.capi = capi;

            // The channel name and bool message type match the server registration in
            // StartServerSide, which is what lets the packets reach OnClientMessage.
            CNC = capi.Network.RegisterChannel("cratefulNetwork")
                .RegisterMessageType<bool>();

            capi.Input.RegisterHotKey("cratefulBulkToggle", "Toggle Crate Bulk", GlKeys.B, HotkeyType.GUIOrOtherControls);
            capi.Input.SetHotKeyHandler("cratefulBulkToggle", ToggleBulk);
        }

        private bool ToggleBulk(KeyCombination hk)
        {
            // The local value flips first, so the client prefix uses it at once; the packet then
            // brings the server's copy for this player into line.
            IsBulkToggled = !IsBulkToggled;
            capi?.ShowChatMessage("Crate bulk insertion: " + (IsBulkToggled ? "on" : "off"));

            CNC?.SendPacket(IsBulkToggled);
            return true;
        }
        
        public override void StartServerSide(ICoreServerAPI sapi)
        {
            base.StartServerSide(sapi);

            // Recreated on each server start so entries from an earlier session in the same
            // process are dropped.
            ServerBulks = new Dictionary<string, bool>();
            
            SNC = sapi.Network.RegisterChannel("cratefulNetwork")
                .RegisterMessageType<bool>()
                .SetMessageHandler<bool>(OnClientMessage);
        }
        
        private void OnClientMessage(IPlayer fromPlayer, bool packet)
        {
            // The last packet wins: each toggle overwrites the player's entry.
            ServerBulks[fromPlayer.PlayerUID] = packet;
        }

        public override void Dispose()
        {
            if (harmonyInstance != null)
            {
                harmonyInstance.UnpatchAll(HarmonyId);
                harmonyInstance = null;
            }

            base.Dispose();
        }
    }
    /// <summary>
    /// When Shift and Ctrl are held and the crate is not empty, the prefix moves matching items
    /// from the player into the crate itself and skips the original if anything moved.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityCrate), "OnBlockInteractStart")]
    public class Patch_BlockEntityCrate_Interact
    {
        // Reflection for private method
        // private void didMoveItems(ItemStack stack, IPlayer byPlayer)
        private static readonly MethodInfo DidMoveItemsMethod = AccessTools.Method(typeof(BlockEntityCrate), "didMoveItems", new Type[] { typeof(ItemStack), typeof(IPlayer) });

        /// <summary>
        /// Returns the active hotbar slot if its stack equals the target, with
        /// GlobalConstants.IgnoredStackAttributes ignored; otherwise the first matching slot found
        /// while walking the inventory; otherwise null. Slots listed in skippedSlots are never
        /// returned.
        /// </summary>
        public static ItemSlot FindMatchingSlot(IWorldAccessor world, IPlayer player, ItemStack targetCrateStack, List<ItemSlot> skippedSlots = null)
        {
            if (skippedSlots == null) skippedSlots = new List<ItemSlot>();

            ItemSlot foundSlot = null;

            // Check Active Slot (Highest Priority)
            ItemSlot activeSlot = player.InventoryManager.ActiveHotbarSlot;
            if (!skippedSlots.Contains(activeSlot) && 
                !activeSlot.Empty && 
                activeSlot.Itemstack != null && 
                activeSlot.Itemstack.StackSize > 0 &&
                activeSlot.Itemstack.Equals(world, targetCrateStack, GlobalConstants.IgnoredStackAttributes))
            {
                return activeSlot;
            }

            // Scan Player Inventory
            player.Entity.WalkInventory((ItemSlot slot) => {
                if (skippedSlots.Contains(slot) || slot.Empty || slot.Itemstack == null) return true;
                
                if (slot.Itemstack.Equals(world, targetCrateStack, GlobalConstants.IgnoredStackAttributes))
                {
                    foundSlot = slot;
                    return false; // Stop walking
                }
                return true;
            });

            return foundSlot;
        }

        public static bool Prefix(BlockEntityCrate __instance, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
        {
            bool ShiftDown = byPlayer.Entity.Controls.ShiftKey;
            bool CtrlDown = byPlayer.Entity.Controls.CtrlKey;
            
            IWorldAccessor world = __instance.Api.World;

            if (!ShiftDown || !CtrlDown) return true; // Vanilla behavior

            // Get Target Stack (Top of Crate)
            ItemSlot top = __instance.Inventory.FirstNonEmptySlot;
            if (top == null) return true; // Vanilla behavior if crate empty

            // Initial Source (One time find)
            ItemSlot inSlot = FindMatchingSlot(world, byPlayer, top.Itemstack);
            if (inSlot == null || inSlot.Empty || inSlot.Itemstack == null) return true; // Vanilla behavior if no result found

            // Get Setting
            bool isMassEnabled;

            // The client prefix reads its own static toggle, while the server, running the same
            // prefix for every player, looks up the value that player last sent.
            if (world.Side == EnumAppSide.Client)
            {
                isMassEnabled = CratefulModSystem.IsBulkToggled;
            }
            else
            {
                isMassEnabled = CratefulModSystem.ServerBulks.GetValueOrDefault(byPlayer.PlayerUID, false);
            }

            List<ItemSlot> skippedSlots = new List<ItemSlot>();
            bool movedAny = false;

            // Mass Loop (if settings on)
            do
            {
                // Refresh Source slot for subsequent iterations
                if (movedAny) 
                {
                    // A second pass is reached only after the previous source was emptied, so this
                    // finds the next slot holding the crate's item; a null result ends the bulk
                    // loop.
                    inSlot = FindMatchingSlot(world, byPlayer, top.Itemstack, skippedSlots);
                    if (inSlot == null || inSlot.Empty || inSlot.Itemstack == null) break;
                }

                // --- Inner Loop: Fill Crate via Round Robin ---
                var usedCrateSlots = new List<ItemSlot>();
                bool crateWasModified = false;
                
                // Each pass asks the crate for its best slot not yet in usedCrateSlots, so no slot
                // is tried twice and there are at most Inventory.Count attempts. For example, if
                // each free crate slot accepts 32 and the source holds 70, the passes move 32, 32
                // and 6, and the loop stops because the source is empty.
                while (inSlot != null && inSlot.Itemstack != null && inSlot.StackSize > 0 && usedCrateSlots.Count < __instance.Inventory.Count)
                {
                    WeightedSlot dest = __instance.Inventory.GetBestSuitedSlot(inSlot, null, usedCrateSlots);
                    if (dest.slot == null) break; 
                    
                    int sourceQty = inSlot.StackSize;
                    // TryPutInto returns how many items actually moved; a result of zero still
                    // adds the slot to usedCrateSlots below, so the loop cannot retry it.
                    int movedQty = inSlot.TryPutInto(world, dest.slot, sourceQty);
                    
                    if (movedQty > 0)
                    {
                        movedAny = true;
                        crateWasModified = true;
                        
                        // Call the crate's private hook
                        if (DidMoveItemsMethod != null)
                        {
                            // Called once per successful move with the destination's stack; it
                            // goes through reflection because the method is private, and it is
                            // skipped if the lookup found nothing.
                            DidMoveItemsMethod.Invoke(__instance, new object[] { dest.slot.Itemstack, byPlayer });
                        }
                        
                        world.Logger.Audit("{0} Put {1}x{2} into Crate at {3}.",
                            byPlayer.PlayerName, 
                            movedQty, 
                            dest.slot.Itemstack?.Collectible?.Code, 
                            __instance.Pos);
                    }
                    
                    usedCrateSlots.Add(dest.slot);
                }
                
                if (crateWasModified)
                {
                   // inSlot is still the source here, so marking it dirty syncs its reduced or
                   // emptied stack.
                   inSlot.MarkDirty(); 
                }

                // If source has leftovers (full crate), skip it for next iteration
                if (inSlot != null && inSlot.Itemstack != null && inSlot.StackSize > 0)
                {
                    skippedSlots.Add(inSlot);
                    break; // Source has items left -> Crate is full. Stop.
                }
            }
            while (isMassEnabled);

            // Finalize State
            if (movedAny)
            {
                // The active hotbar slot is marked too, since the source may have been any
                // inventory slot; MarkDirty(true) on the crate also asks clients to redraw it.
                byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                __instance.MarkDirty(true);
                
                // __result becomes the original's return value, so the interaction reports as
                // handled without the crate's own insertion running.
                __result = true;
                return false; // Cancel original
            }

            // Reached when nothing moved, for example when the crate had no suitable slot with
            // room, so the crate's own logic still runs.
            return true; // Run original
        }
    }
}
