// Stand-in for the base game's traders: the trading humanoid, its trade inventory with prices and carts,
// and the conversation and emotion-state behaviors.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    /// <summary>A slot of the trade inventory: its stack and what that stack costs, in gears.</summary>
    public class ItemSlotTrade : ItemSlot
    {
        public int Price;

        public ItemSlotTrade(InventoryBase inventory) : base(inventory) { }
    }

    /// <summary>What the trader sells and buys (from its tradeProps), and the two carts of the open trade.</summary>
    public class InventoryTrader : InventoryBase
    {
        protected EntityTradingHumanoid traderEntity;
        public readonly List<ItemSlotTrade> SellingSlots = new List<ItemSlotTrade>();
        public readonly List<ItemSlotTrade> BuyingSlots = new List<ItemSlotTrade>();
        public readonly List<ItemSlotTrade> BuyingCartSlots = new List<ItemSlotTrade>();
        public readonly List<ItemSlotTrade> SellingCartSlots = new List<ItemSlotTrade>();

        public InventoryTrader(string inventoryID, ICoreAPI api) : base(inventoryID, api) { }

        IEnumerable<ItemSlotTrade> AllSlots => SellingSlots.Concat(BuyingSlots).Concat(BuyingCartSlots).Concat(SellingCartSlots);
        public override int Count => AllSlots.Count();
        public override ItemSlot this[int slotId] { get => AllSlots.ElementAt(slotId); set { } }

        public void LateInitialize(string inventoryID, ICoreAPI api, EntityTradingHumanoid entity)
        {
            base.LateInitialize(inventoryID, api);
            traderEntity = entity;
            var tradeProps = entity.Properties?.Attributes?["tradeProps"];
            Fill(SellingSlots, tradeProps?["selling"]?["list"], api);
            Fill(BuyingSlots, tradeProps?["buying"]?["list"], api);
        }

        void Fill(List<ItemSlotTrade> slots, JsonObject list, ICoreAPI api)
        {
            foreach (var entry in list?.AsArray() ?? new JsonObject[0])
            {
                var code = new AssetLocation(entry["code"].AsString());
                var collectible = entry["type"].AsString("item") == "block" ? (CollectibleObject)api.World.GetBlock(code) : api.World.GetItem(code);
                if (collectible == null) continue;
                int size = entry["stacksize"].AsInt(1);
                slots.Add(new ItemSlotTrade(this)
                {
                    Itemstack = collectible is Block block ? new ItemStack(block, size) : new ItemStack((Item)collectible, size),
                    Price = entry["price"].AsInt(1)
                });
            }
        }

        /// <summary>Puts times × the selling slot's stack into the buying cart.</summary>
        public void AddToBuyingCart(int sellingIndex, int times = 1)
        {
            var source = SellingSlots[sellingIndex];
            var stack = source.Itemstack.Clone();
            stack.StackSize *= times;
            BuyingCartSlots.Add(new ItemSlotTrade(this) { Itemstack = stack, Price = source.Price * times });
        }

        /// <summary>Moves the stack into the selling cart when the trader buys it: the price is per whole listed stack.</summary>
        public bool AddToSellingCart(ItemSlot fromSlot)
        {
            var wanted = BuyingSlots.FirstOrDefault(s => s.Itemstack.Collectible == fromSlot.Itemstack?.Collectible);
            if (wanted == null) return false;
            int units = fromSlot.StackSize / wanted.Itemstack.StackSize;
            if (units == 0) return false;
            var stack = fromSlot.TakeOut(units * wanted.Itemstack.StackSize);
            SellingCartSlots.Add(new ItemSlotTrade(this) { Itemstack = stack, Price = wanted.Price * units });
            return true;
        }

        /// <summary>What the buying cart costs the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTotalCost() => BuyingCartSlots.Sum(s => s.Price);

        /// <summary>What the selling cart pays the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTotalGain() => SellingCartSlots.Sum(s => s.Price);
    }

    public class EntityTradingHumanoid : EntityAgent
    {
        public const int PlayerOpenTradePacketId = 1001;
        public const int PlayerCloseTradePacketId = 1002;

        public InventoryTrader Inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory = new InventoryTrader("traderInv", api);
            Inventory.LateInitialize("traderInv-" + EntityId, api, this);
        }

        /// <summary>Opening the trade notes who trades in tradingPlayerUID; closing it clears that.</summary>
        public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
        {
            base.OnReceivedClientPacket(player, packetid, data);
            if (packetid == PlayerOpenTradePacketId) WatchedAttributes.SetString("tradingPlayerUID", player.PlayerUID);
            if (packetid == PlayerCloseTradePacketId) WatchedAttributes.RemoveAttribute("tradingPlayerUID");
        }
    }

    /// <summary>Talking to an entity: the conversation starts with BeginConvoPacketId.</summary>
    public class EntityBehaviorConversable : EntityBehavior
    {
        public const int BeginConvoPacketId = 1213;
        public readonly HashSet<string> TalkingPlayerUids = new HashSet<string>();

        public EntityBehaviorConversable(Entity entity) : base(entity) { }

        public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
        {
            if (packetid == BeginConvoPacketId) TalkingPlayerUids.Add(player.PlayerUID);
        }

        public override string PropertyName() => "conversable";
    }

    /// <summary>Emotion states (from the behavior's "states" list) that an event triggers, each toward a source entity.</summary>
    public class EntityBehaviorEmotionStates : EntityBehavior
    {
        readonly HashSet<string> knownStates = new HashSet<string>();
        public readonly Dictionary<string, long> ActiveStatesById = new Dictionary<string, long>();

        public EntityBehaviorEmotionStates(Entity entity) : base(entity) { }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            foreach (var state in attributes["states"].AsArray() ?? new JsonObject[0]) knownStates.Add(state["code"].AsString());
        }

        public bool IsInEmotionState(string statecode) => ActiveStatesById.ContainsKey(statecode);

        /// <summary>Enters the state if the entity has it; logs the first time.</summary>
        public bool TryTriggerState(string statecode, double rndValue, long sourceEntityId)
        {
            if (!knownStates.Contains(statecode)) return false;
            if (!ActiveStatesById.TryGetValue(statecode, out var previous) || previous != sourceEntityId)
                entity.World.Logger.Notification("{0} #{1} enters emotion state {2} toward entity #{3}", entity.Code, entity.EntityId, statecode, sourceEntityId);
            ActiveStatesById[statecode] = sourceEntityId;
            return true;
        }

        public override string PropertyName() => "emotionstates";
    }
}
