/*
 * Tracks a crucible being filled with steel or blister steel, plus a flux for blister steel, until
 * it is sealed with a lid. Each player interaction goes through OnPlayerInteractStart, which tries
 * adding metal, then flux, then sealing. Each successful step takes items from the active hotbar
 * slot, updates the shared counters and calls MarkDirty. Sealing replaces this block with a
 * ground-storage block holding a sealed crucible stack that carries the metal units. Breaking the
 * block instead drops the crucible, metal bits and flux.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CrucibleFurnace
{
    public class BlockEntityCrucibleAssembly : BlockEntity
    {
        /// <summary>
        /// Cap on MetalUnits; 600 is six ingots or 120 bits.
        /// </summary>
        public const int MaxMetalUnits = 600;

        // game values: 5 per bit, 100 per ingot
        public const int UnitsPerBit = 5;
        public const int UnitsPerIngot = 100;

        static readonly AssetLocation SoundLoosestone = new AssetLocation("game:sounds/block/loosestone");
        static readonly AssetLocation SoundCeramicPlace = new AssetLocation("game:sounds/block/ceramicplace");
        static readonly AssetLocation CrucibleFiredCode = new AssetLocation("game:crucible-fire-fired");
        static readonly AssetLocation SealedCrucibleCode = new AssetLocation("cruciblefurnace:cruciblesealed-fire-fired");
        static readonly AssetLocation GroundStorageCode = new AssetLocation("game:groundstorage");

        /// <summary>
        /// State read by the properties and changed by the Try methods; an empty string means no
        /// metal or flux has been chosen yet. All five fields are saved and loaded through the tree
        /// attributes.
        /// </summary>
        public int MetalUnits = 0;
        public int FluxAmount = 0;
        public string MetalType = "";
        public string FluxType = "";
        public float MeshAngle = 0;

        /// <summary>
        /// Flux count needed to finish, which depends on the flux already chosen. It is 0 for steel
        /// and also while FluxType is still empty.
        /// </summary>
        public int RequiredFlux
        {
            get
            {
                if (MetalType != "blistersteel") return 0;
                if (FluxType == "borax") return 1;
                if (FluxType == "quartz") return 3;
                if (FluxType == "lime") return 6;
                return 0;
            }
        }

        /// <summary>
        /// Steel never needs flux. The FluxType check matters because RequiredFlux is 0 while no
        /// flux is chosen, so "0 &gt;= 0" alone would pass an unfluxed blister steel load.
        /// </summary>
        public bool FluxComplete => MetalType != "blistersteel" || (FluxType != "" && FluxAmount >= RequiredFlux);
        /// <summary>
        /// Sealing needs at least some metal, plus complete flux when the metal is blister steel.
        /// </summary>
        public bool CanSeal => MetalUnits > 0 && (MetalType == "steel" || FluxComplete);

        public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) return false;

            var code = slot.Itemstack.Collectible.Code.Path;
            // Holding Shift or Ctrl moves up to five items per click; otherwise one.
            bool bulk = player.Entity.Controls.ShiftKey || player.Entity.Controls.CtrlKey;
            int qty = bulk ? 5 : 1;

            // Handlers are tried in order and each returns false without touching the slot when
            // the held item doesn't apply. The method returns false when nothing was consumed.
            if (TryAddMetal(player, slot, code, qty)) return true;
            if (TryAddFlux(player, slot, code, qty)) return true;
            if (code == "cruciblelid" && TrySeal(player, slot)) return true;
            return false;
        }

        private bool TryAddMetal(IPlayer player, ItemSlot slot, string code, int qty)
        {
            string metalType = "";
            int unitsPer = 0;

            if (code == "metalbit-steel") { metalType = "steel"; unitsPer = UnitsPerBit; }
            else if (code == "ingot-steel") { metalType = "steel"; unitsPer = UnitsPerIngot; }
            else if (code == "metalbit-blistersteel") { metalType = "blistersteel"; unitsPer = UnitsPerBit; }
            else if (code == "ingot-blistersteel") { metalType = "blistersteel"; unitsPer = UnitsPerIngot; }
            else return false;

            // A crucible holds a single metal type, so a second type is rejected.
            if (MetalType != "" && MetalType != metalType) return false;

            int remainingSpace = MaxMetalUnits - MetalUnits;
            if (remainingSpace <= 0) return false;

            // Caps the item count so units never pass the maximum. With 550 units held, an ingot
            // gives 50 / 100 = 0 and is rejected. Bits give 50 / 5 = 10, so a bulk click adds 5
            // bits (25 units).
            int maxByUnits = remainingSpace / unitsPer;
            int toAdd = Math.Min(qty, Math.Min(maxByUnits, slot.StackSize));
            if (toAdd <= 0) return false;

            slot.TakeOut(toAdd);
            slot.MarkDirty();
            MetalType = metalType;
            MetalUnits += toAdd * unitsPer;

            Api.World.PlaySoundAt(SoundLoosestone, Pos, 0, player, true);
            MarkDirty();
            (player as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        private bool TryAddFlux(IPlayer player, ItemSlot slot, string code, int qty)
        {
            if (MetalType != "blistersteel") return false;
            if (MetalUnits <= 0) return false;

            string neededFlux = "";
            int reqQuantity = 0;

            if (code == "powder-borax") { neededFlux = "borax"; reqQuantity = 1; }
            else if (code == "crushed-quartz") { neededFlux = "quartz"; reqQuantity = 3; }
            else if (code == "lime") { neededFlux = "lime"; reqQuantity = 6; }
            else return false;

            // Once a flux type is chosen, other flux types are refused.
            if (FluxType != "" && FluxType != neededFlux) return false;
            // A flux already at its required amount takes no more.
            if (FluxType == neededFlux && FluxAmount >= reqQuantity) return false;

            FluxType = neededFlux;
            // Only the missing amount is taken. With quartz at 1 of 3, remainingFlux is 2, so a
            // bulk click of 5 takes 2.
            int remainingFlux = reqQuantity - FluxAmount;
            int toAdd = Math.Min(qty, Math.Min(remainingFlux, slot.StackSize));
            if (toAdd <= 0) return false;

            slot.TakeOut(toAdd);
            slot.MarkDirty();
            FluxAmount += toAdd;

            Api.World.PlaySoundAt(SoundLoosestone, Pos, 0, player, true);
            MarkDirty();
            (player as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

      /// <summary>
      /// Turns the filled crucible into a sealed crucible placed as ground storage. It does nothing
      /// and returns false if sealing isn't allowed or the sealed block isn't registered.
      /// </summary>
      private bool TrySeal(IPlayer player, ItemSlot lidSlot)
        {
            if (!CanSeal) return false;

            // use sealed crucible block for storage
            var sealedBlock = Api.World.GetBlock(SealedCrucibleCode);

            if (sealedBlock != null)
            {
                var stack = new ItemStack(sealedBlock); // simple constructor
                // Only the metal count goes onto the sealed stack; metal type and flux are not
                // written to it.
                stack.Attributes.SetInt("steelUnits", MetalUnits);

                lidSlot.TakeOut(1);
                lidSlot.MarkDirty();
                Api.World.PlaySoundAt(SoundCeramicPlace, Pos, 0, player, true);

                // set down sealed crucible as ground storage
                var groundStorageBlock = Api.World.GetBlock(GroundStorageCode);
                if (groundStorageBlock != null)
                {
                    // Replacing the block swaps out this block entity, so from here on the
                    // contents exist only in the sealed stack.
                    Api.World.BlockAccessor.SetBlock(groundStorageBlock.Id, Pos);
                    var be = Api.World.BlockAccessor.GetBlockEntity(Pos) as BlockEntityGroundStorage;
                    if (be != null)
                    {
                        be.MeshAngle = this.MeshAngle; // preserve rotation

                        be.Inventory[0].Itemstack = stack;
                        be.Inventory[0].MarkDirty();

                        // set properties for the crucible item
                        var storable = stack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>();
                        // When the sealed block has ground-storage properties, a copy is forced to
                        // a single centered slot. Otherwise the ground storage works out its own
                        // properties.
                        if (storable != null && storable.StorageProps != null)
                        {
                            var forced = storable.StorageProps.Clone();
                            forced.Layout = EnumGroundStorageLayout.SingleCenter;
                            be.ForceStorageProps(forced);
                        }
                        else
                        {
                            be.DetermineStorageProperties(null);
                        }
                        be.MarkDirty();
                        return true;
                    }
                }

                // fallback
                Api.World.BlockAccessor.SetBlock(0, Pos);
                Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hover text listing the contents, the flux progress and what is still needed.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Contents:");
            if (MetalUnits > 0)
            {
                string metalName = MetalType == "blistersteel" ? "Blister steel" : "Steel";
                dsc.AppendLine("  " + MetalUnits + " units of " + metalName);
            }
            if (FluxAmount > 0 && FluxType != "")
            {
                // Any flux type other than borax or quartz is shown as Lime.
                string fluxName = FluxType == "borax" ? "Borax" : (FluxType == "quartz" ? "Crushed quartz" : "Lime");
                dsc.AppendLine("  " + FluxAmount + "/" + RequiredFlux + " " + fluxName);
            }
            if (MetalType == "blistersteel" && MetalUnits > 0 && FluxType == "")
                dsc.AppendLine("  Needs flux: 1 borax, 3 crushed quartz, or 6 lime");
            if (CanSeal)
                dsc.AppendLine("  Ready to seal with a crucible lid");
        }

        /// <summary>
        /// Returns everything as items: the empty fired crucible, the metal as bits and the flux
        /// as-is. Ingots come back as bits; one ingot of 100 units gives 20 bits.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            var dropPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);

            var block = Api.World.GetBlock(CrucibleFiredCode);
            if (block != null) Api.World.SpawnItemEntity(new ItemStack(block), dropPos);

            if (MetalUnits > 0)
            {
                string metalBit = MetalType == "blistersteel" ? "game:metalbit-blistersteel" : "game:metalbit-steel";
                var bitItem = Api.World.GetItem(new AssetLocation(metalBit));
                if (bitItem != null)
                {
                    // Integer division drops any remainder, but TryAddMetal only adds multiples of
                    // 5, so 550 units give exactly 110 bits.
                    int drops = MetalUnits / UnitsPerBit;
                    if (drops > 0) Api.World.SpawnItemEntity(new ItemStack(bitItem, drops), dropPos);
                }
            }
            if (FluxAmount > 0 && FluxType != "")
            {
                // Any flux type other than borax or quartz is dropped as lime.
                string fluxCode = FluxType == "borax" ? "game:powder-borax" : (FluxType == "quartz" ? "game:crushed-quartz" : "game:lime");
                var fluxItem = Api.World.GetItem(new AssetLocation(fluxCode));
                if (fluxItem != null) Api.World.SpawnItemEntity(new ItemStack(fluxItem, FluxAmount), dropPos);
            }
            base.OnBlockBroken(byPlayer);
        }

        /// <summary>
        /// Keys must match ToTreeAttributes. Missing keys load as an empty crucible with no
        /// rotation.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            MetalType = tree.GetString("metalType", "");
            MetalUnits = tree.GetInt("metalUnits", 0);
            FluxType = tree.GetString("fluxType", "");
            FluxAmount = tree.GetInt("fluxAmount", 0);
            MeshAngle = tree.GetFloat("meshAngle", 0f);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("metalType", MetalType);
            tree.SetInt("metalUnits", MetalUnits);
            tree.SetString("fluxType", FluxType);
            tree.SetInt("fluxAmount", FluxAmount);
            tree.SetFloat("meshAngle", MeshAngle);
        }
    }
}
