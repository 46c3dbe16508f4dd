/*
 * Lets players give a held item stack a custom name and description through a server chat command,
 * and shows that text in tooltips and on placed blocks. The command writes strings and lock flags
 * into the stack's attributes. AssetsFinalize attaches a behavior to every item and block. The
 * block behavior copies the strings into the chunk's mod data under the block position when the
 * block is placed, reads them back for the placed block's name and info, removes them when the
 * block is broken, and puts them back on the stack when the block is picked. On the client,
 * Harmony patches take over held-item info and names, so the custom text replaces the default
 * tooltip unless shift is held.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace itemizer
{
    /// <summary>
    /// Item-side behavior; when itemizerName is set, the builder is cleared, so the game's own name
    /// is dropped and only the italic custom name remains.
    /// </summary>
    public class ItemizerBehavior : CollectibleBehavior
    {
        public ItemizerBehavior(CollectibleObject obj) : base(obj)
        {
        }


        public override void GetHeldItemName(StringBuilder sb, ItemStack itemStack)
        {
            // With an empty default, a missing attribute and an explicitly empty one both leave
            // the name untouched.
            string val = itemStack.Attributes.GetString("itemizerName", "");
            if (val != "")
            {
                sb.Clear();
                sb.Append("<i>" + val + "</i>");
            }

        }
    }
    /// <summary>
    /// Block-side behavior that moves the custom text between stack attributes and per-chunk mod
    /// data, so it lasts while the item exists as a placed block.
    /// </summary>
    public class ItemizerBlockBehavior : BlockBehavior
    {
        public ItemizerBlockBehavior(Block block) : base(block)
        {
        }


        public override void GetPlacedBlockName(StringBuilder sb, IWorldAccessor world, BlockPos pos)
        {
            base.GetPlacedBlockName(sb, world, pos);
            // The chunk is found by integer division of block coordinates by the chunk size. For a
            // chunk size of 32, block X 70 lands in chunk X 2. The key is the position's string
            // form plus a suffix, matching the keys written in DoPlaceBlock and read or removed
            // elsewhere, so changing the suffix in one place breaks the lookup.
            string desc = world.ChunkProvider.GetChunk(pos.X / GlobalConstants.ChunkSize, pos.Y / GlobalConstants.ChunkSize, pos.Z / GlobalConstants.ChunkSize).GetModdata<string>(pos + "-itemizername", "");
            // The placed name replaces the base name verbatim, without the italics used for the
            // held name.
            if (desc != "")
            {
                sb.Clear();
                sb.Append(desc);
                return;

            }
        }

        /// <summary>
        /// The stored description goes before the block's normal info, separated from it by a blank
        /// line.
        /// </summary>
        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            string desc = world.ChunkProvider.GetChunk(pos.X / GlobalConstants.ChunkSize, pos.Y / GlobalConstants.ChunkSize, pos.Z / GlobalConstants.ChunkSize).GetModdata<string>(pos + "-itemizerdesc", "");
            string baseInfo = base.GetPlacedBlockInfo(world, pos, forPlayer);
            if (desc == "")
            {
                return base.GetPlacedBlockInfo(world, pos, forPlayer);
            }
            else
            {
                return desc + "\n\n" + baseInfo;
            }
        }

        /// <summary>
        /// For a held block the description comes from the stack attribute, not from chunk data,
        /// and is appended in italics after the base info with a trailing blank line.
        /// </summary>
        public override string GetHeldBlockInfo(IWorldAccessor world, ItemSlot inSlot)
        {
            string appendable = base.GetHeldBlockInfo(world, inSlot);
            string desc = inSlot.Itemstack.Attributes.GetString("itemizerDesc", "");
            return appendable + (desc == "" ? "" : "\n<i>" + inSlot.Itemstack.Attributes.GetString("itemizerDesc", "") + "</i>\n\n");
        }
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling)
        {
            // Missing arguments make the method return false before base placement runs.
            if (world == null) return false;
            if (byPlayer == null) return false;
            if (byItemStack == null) return false;
            if (blockSel == null) return false;
            // Base placement runs first; the strings are then stored under blockSel.Position, the
            // same position the info, break and pick methods look up.
            bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack, ref handling);
            string itemizerName = byItemStack.Attributes.GetString("itemizerName", "");
            if (itemizerName != "")
            {
                world.ChunkProvider.GetChunk(blockSel.Position.X / GlobalConstants.ChunkSize, blockSel.Position.Y / GlobalConstants.ChunkSize, blockSel.Position.Z / GlobalConstants.ChunkSize).SetModdata(blockSel.Position + "-itemizername", itemizerName);
            }
            string itemizerDesc = byItemStack.Attributes.GetString("itemizerDesc", "");
            if (itemizerDesc != "")
            {
                world.ChunkProvider.GetChunk(blockSel.Position.X / GlobalConstants.ChunkSize, blockSel.Position.Y / GlobalConstants.ChunkSize, blockSel.Position.Z / GlobalConstants.ChunkSize).SetModdata(blockSel.Position + "-itemizerdesc", itemizerDesc);
            }
            return placed;
        }
        /// <summary>
        /// Clears both entries so a later block at this position does not inherit the text.
        /// </summary>
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling)
        {
            // Any exception from the base call or the chunk lookup is caught and ignored. If the
            // base call throws, the two entries are not removed.
            try
            {
                base.OnBlockBroken(world, pos, byPlayer, ref handling);
                IWorldChunk chunk = world.ChunkProvider.GetChunk(pos.X / GlobalConstants.ChunkSize, pos.Y / GlobalConstants.ChunkSize, pos.Z / GlobalConstants.ChunkSize);
                chunk.RemoveModdata(pos + "-itemizerdesc");
                chunk.RemoveModdata(pos + "-itemizername");
            }
            catch
            {

            }
        }
        /// <summary>
        /// When a block is picked, the returned stack gets the placed block's name and description
        /// back as attributes.
        /// </summary>
        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
            ItemStack itemStack = base.OnPickBlock(world, pos, ref handling);
            if (itemStack != null)
            {
                // The attributes are written to a clone rather than to the object base returned.
                itemStack = itemStack.Clone();
            }
            IWorldChunk chunk = world.ChunkProvider.GetChunk(pos.X / GlobalConstants.ChunkSize, pos.Y / GlobalConstants.ChunkSize, pos.Z / GlobalConstants.ChunkSize);
            string itemizerDesc = chunk.GetModdata<string>(pos + "-itemizerdesc", "");
            string itemizerName = chunk.GetModdata<string>(pos + "-itemizername", "");
            // A null stack from base is returned unchanged; neither attribute is written.
            if (itemizerDesc != "" && itemStack != null)
            {
                itemStack.Attributes.SetString("itemizerDesc", itemizerDesc);
            }
            if (itemizerName != "" && itemStack != null)
            {
                itemStack.Attributes.SetString("itemizerName", itemizerName);
            }
            return itemStack;
        }
    }
    /// <summary>
    /// Mod entry point: registers the behaviors on both sides, applies client-only Harmony patches,
    /// and adds the chat command on the server.
    /// </summary>
    public class ItemizerMod : ModSystem
    {
        readonly Harmony harmony = new Harmony("fr.obmero.itemizer");

        public ICoreAPI Api;
        public static ICoreClientAPI capi;
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            this.Api = api;
            // Registration by class name happens on both sides; AssetsFinalize below also attaches
            // instances directly.
            api.RegisterBlockBehaviorClass("itemizerBlockBehavior", typeof(ItemizerBlockBehavior));
            api.RegisterCollectibleBehaviorClass("itemizerBehavior", typeof(ItemizerBehavior));

        }
        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            capi = api;
            // The patches are applied only in StartClientSide, so tooltip rewriting happens on the
            // client alone.
            System.Reflection.MethodInfo unpatched = typeof(CollectibleObject).GetMethod("GetHeldItemInfo");
            System.Reflection.MethodInfo patch = typeof(Itemizer_CollectibleInfoPatch).GetMethod("ItemizerCollectibleGetHeldItemInfoPrefix");
            harmony.Patch(unpatched, new HarmonyMethod(patch));

            // The prefix on CollectibleBehavior.GetHeldItemInfo stops each behavior from adding
            // its own lines while a description is shown.
            System.Reflection.MethodInfo unpatched2 = typeof(CollectibleBehavior).GetMethod("GetHeldItemInfo");
            System.Reflection.MethodInfo patch2 = typeof(Itemizer_ItemBehaviorInfoPatch).GetMethod("GetHeldItemInfoPrefix");
            harmony.Patch(unpatched2, new HarmonyMethod(patch2));

            // ItemShield and ItemWearable declare their own GetHeldItemInfo overrides, which a
            // patch on the base method does not reach, so they get the same prefix.
            harmony.Patch(typeof(Vintagestory.GameContent.ItemShield).GetMethod("GetHeldItemInfo"), new HarmonyMethod(patch2));
            harmony.Patch(typeof(Vintagestory.GameContent.ItemWearable).GetMethod("GetHeldItemInfo"), new HarmonyMethod(patch2));

            // Blocks carry no ItemizerBehavior, so their held name gets the custom name from this postfix.
            harmony.Patch(typeof(CollectibleObject).GetMethod("GetHeldItemName"), postfix: new HarmonyMethod(typeof(Itemizer_CollectibleInfoPatch).GetMethod("ItemizerCollectibleGetNameInfoPostfix")));
        }

        /// <summary>
        /// Runs once assets are loaded and adds ItemizerBehavior to every item and
        /// ItemizerBlockBehavior to every block. Append builds a new array that replaces the old
        /// one.
        /// </summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            foreach (Item obj in api.World.Items)
            {
                obj.CollectibleBehaviors = obj.CollectibleBehaviors.Append<CollectibleBehavior>(new ItemizerBehavior(obj));
            }
            foreach (Block obj in api.World.Blocks)
            {
                obj.BlockBehaviors = obj.BlockBehaviors.Append<BlockBehavior>(new ItemizerBlockBehavior(obj));

            }

        }
        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            CommandArgumentParsers parsers = api.ChatCommands.Parsers;
            // Only the chat privilege is required, so any player allowed to chat can run the
            // command.
            api.ChatCommands.Create("itemizer").RequiresPrivilege(Privilege.chat).WithArgs(new ICommandArgumentParser[]
            {
            parsers.WordRange("command", "name", "desc","descline", "delname", "deldesc", "lock", "unlock"),
            }).WithArgs(new ICommandArgumentParser[]
            {
            parsers.All("value"),
            }).HandleWith(new OnCommandDelegate(ItemizerCommand));
        }
        /// <summary>
        /// The first argument is split at its first space into an operation and a value. For
        /// example, "name Iron Blade" gives operation "name" and value "Iron Blade", with a value length
        /// of 15 - 4 - 1 = 10. With no space, value stays empty.
        /// </summary>
        TextCommandResult ItemizerCommand(TextCommandCallingArgs args)
        {
            IPlayer player = args.Caller.Player;
            int indexOfSpace = args[0].ToString().IndexOf(" ");
            string operation = "";
            string value = "";
            if (!args[0].ToString().Contains(" "))
            {
                operation = args[0].ToString();
            }
            else
            {
                operation = args[0].ToString().Substring(0, indexOfSpace);
                value = args[0].ToString().Substring(indexOfSpace + 1, args[0].ToString().Length - operation.Length - 1);
            }
            // Every operation works on the active hotbar slot, so an empty hand fails before
            // parsing matters.
            if (player.InventoryManager.ActiveHotbarSlot.Empty)
            {
                return TextCommandResult.Error("[Itemizer] You have to hold an item to use Itemizer.");
            }
            else
            {
                // Marks the slot for resync before the branches run, so attribute changes made
                // below reach the client.
                player.InventoryManager.ActiveHotbarSlot.MarkDirty();
                
                bool isMessageNull = value == "" || value == null;
                // Editing is blocked only when all three hold: the stack is locked, the caller
                // lacks gamemode, and the caller is not the player who locked it.
                if (player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetBool("itemizerLocked", false) == true && player.HasPrivilege(Privilege.gamemode) == false && player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetString("itemizerLockedBy", "") != player.PlayerUID)
                {
                    // If the stored UID matches no known player, the null-conditional gives null
                    // and the name in the message is empty.
                    return TextCommandResult.Error("[Itemizer] This item has been locked by " + Api.World.PlayerByUid(player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetString("itemizerLockedBy", ""))?.PlayerName + ". Only them or someone with gamemode privilege can change or unlock this item.");
                }
                switch (operation)
                {
                    // The name is stored raw; the italics are added only when it is displayed.
                    case "name":
                        if (isMessageNull)
                        {
                            return TextCommandResult.Error("[Itemizer] Please provide a name or desc.");
                        }
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetString("itemizerName", value);
                        return TextCommandResult.Success("[Itemizer] Set name to \"" + value + "\"!");

                    case "desc":
                        if (isMessageNull)
                        {
                            return TextCommandResult.Error("[Itemizer] Please provide a name or desc.");
                        }
                        // Typed escapes are turned into real characters: a literal backslash-n
                        // becomes a newline, and \< and \> become angle brackets. For example,
                        // typing a\nb stores two lines, a and b.
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetString("itemizerDesc", value.Replace(@"\n", "\n").Replace(@"\<","<").Replace(@"\>",">"));
                        return TextCommandResult.Success("[Itemizer] Desc set!");

                    case "descline":
                        if (isMessageNull)
                        {
                            return TextCommandResult.Error("[Itemizer] Please provide a name or desc.");
                        }
                        // Adds value after a "<br>" break. When no description exists yet, the
                        // result begins with "<br>".
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetString("itemizerDesc", player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetString("itemizerDesc", "") + "<br>" + value);
                        return TextCommandResult.Success("[Itemizer] Line added!");
                    case "delname":
                        // Getters default to empty, so removing the attribute brings back the
                        // stack's normal name.
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.RemoveAttribute("itemizerName");
                        return TextCommandResult.Success("[Itemizer] Name deleted!");
                    case "deldesc":
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.RemoveAttribute("itemizerDesc");
                        return TextCommandResult.Success("[Itemizer] Desc deleted!");

                    case "lock":
                        // Records the locker's UID for the check above. itemizerTrusted is set
                        // only when the locker has gamemode.
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetBool("itemizerLocked", true);
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetString("itemizerLockedBy", player.PlayerUID);
                        if(player.HasPrivilege(Privilege.gamemode) == true)
                        {
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetBool("itemizerTrusted", true);
                        }
                        return TextCommandResult.Success("[Itemizer] Item locked! Only you or someone with gamemode privilege can now change its description.");
                    case "unlock":
                        // The lock flag is removed but itemizerLockedBy stays; the earlier check
                        // lets only the locker or a gamemode player get here while the stack is
                        // locked.
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.RemoveAttribute("itemizerLocked");
                        player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetBool("itemizerTrusted", false);
                        return TextCommandResult.Success("[Itemizer] Item unlocked!");

                    case "trusted":
                        // Only reads the flag that lock and unlock maintain.
                        if (player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetBool("itemizerTrusted", false))
                        {
                            return TextCommandResult.Success("[Itemizer] Item is trusted! It was created by someone with gamemode privilege.");
                        }
                        else
                        {
                            return TextCommandResult.Success("[Itemizer] Item is NOT trusted! Its description might not be endorsed by admins.");
                        }


                    default:
                        return TextCommandResult.Error("[Itemizer] Invalid operaition: \"" + operation + "\"");
                }
            }
        }
    }

    /// <summary>
    /// Client-side Harmony patches on CollectibleObject's held-item info and name.
    /// </summary>
    public class Itemizer_CollectibleInfoPatch
    {
        /// <summary>
        /// The prefix returns false to skip the original GetHeldItemInfo whenever a description is
        /// set. The description is wrapped in \0 markers, and the first check returns true if that
        /// exact marked text is already in the builder, so it is not appended twice.
        /// </summary>
        [HarmonyPrefix]
        public static bool ItemizerCollectibleGetHeldItemInfoPrefix(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world)
        {
            StringBuilder sb = dsc;
            if (sb.ToString().Contains("\0<i>" + inSlot.Itemstack.Attributes.GetString("itemizerDesc", "") + "</i>\n\0"))
            {

                return true;
            }

            if (inSlot.Itemstack.Attributes.GetString("itemizerDesc", "") == "")
            {
                return true;
            }
            // Casting world.Api to the client API depends on this prefix being installed only
            // client-side. Without shift the builder is cleared, leaving only the description;
            // with shift, text already in the builder stays and the description follows it.
            if (!((IPlayer)((world.Api as ICoreClientAPI).World.Player)).Entity.Controls.ShiftKey && inSlot.Itemstack.Attributes.GetString("itemizerDesc", "") != "")
            {
                dsc.Clear();
            }

            dsc.Append("\0" + "<i>");
            dsc.Append(inSlot.Itemstack.Attributes.GetString("itemizerDesc", ""));
            dsc.Append("</i>" + "\n\0");

            return false;
        }
        /// <summary>
        /// Harmony uses this postfix's return value as the new result. With itemizerName set, any
        /// item or block shows the italic custom name; otherwise the original result passes
        /// through.
        /// </summary>
        [HarmonyPostfix]
        public static string ItemizerCollectibleGetNameInfoPostfix(string __result, ItemStack itemStack)
        {
            string val = itemStack.Attributes.GetString("itemizerName", "");
            if (val != "")
            {

                return "<i>" + val + "</i>";
            }
            else
            {
                return __result;
            }
        }
    }

    /// <summary>
    /// Prefix shared by behavior, shield and wearable GetHeldItemInfo. It returns true, running the
    /// original, when there is no description or shift is held, and returns false, skipping it,
    /// otherwise.
    /// </summary>
    public class Itemizer_ItemBehaviorInfoPatch
    {
        [HarmonyPrefix]
        public static bool GetHeldItemInfoPrefix(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            if (inSlot.Itemstack.Attributes.GetString("itemizerDesc", "") == "" || ((IPlayer)((world.Api as ICoreClientAPI).World.Player)).Entity.Controls.ShiftKey == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
