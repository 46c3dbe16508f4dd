// Stand-in for more engine API surface: entity classes and behaviors by name, entity events, land
// claims, collision and ray tests, block layers, the save game and player mod data, the server
// config, key events, and small math and attribute helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("003_RunicMagic")]

namespace Vintagestory.API.Common
{
    public delegate bool BlockFilter(BlockPos pos, Block block);

    public delegate bool EntityFilter(Entity e);

    public partial interface ICoreAPI
    {
        void RegisterEntityClass(string entityClassName, EntityProperties config);
    }

    public partial interface IEventAPI
    {
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;
    }

    public partial interface IWorldAccessor
    {
        List<CollectibleObject> Collectibles { get; }
        string SavegameIdentifier { get; }
        void SpawnPriorityEntity(Entity entity);
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null);
    }

    public partial interface IBlockAccessor
    {
        bool IsValidPos(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, int layer);
    }

    public partial interface IPlayer
    {
        EntitySelection CurrentEntitySelection { get; }
    }

    public static class PlayerExtensions
    {
        /// <summary>Whether the entity is within the player's reach (5 blocks, plus the tolerance).</summary>
        public static bool IsInInteractionRangeOf(this IPlayer player, Entity target, float tolerance = 0)
            => player?.Entity != null && target != null && player.Entity.Pos.XYZ.DistanceTo(target.Pos.XYZ) <= 5f + tolerance;

        /// <summary>Gives the stack; extraInv also lets other open inventories take it (here: the same ones).</summary>
        public static bool TryGiveItemstack(this IPlayerInventoryManager inventoryManager, ItemStack itemstack, bool slotNotifyEffect = false, bool extraInv = false)
            => inventoryManager.TryGiveItemstack(itemstack, slotNotifyEffect);
    }

    public partial class EntityControls
    {
        public void StopAllMovement()
        {
            Forward = Backward = Left = Right = Up = Down = Jump = Sneak = Sprint = false;
        }
    }

    public partial class SimpleParticleProperties
    {
        public int VertexFlags;
        public int LightEmission;
    }

    public partial class DamageSource
    {
        public int TicksPerDuration = 1;
    }
}

namespace Vintagestory.API.Server
{
    using Vintagestory.API.Common;

    public delegate void ActiveSlotChangeDelegate(IServerPlayer byPlayer, ActiveSlotChangeEventArgs eventArgs);

    public partial interface IServerPlayer
    {
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        void RemoveModdata(string key);
    }

    public partial interface IServerEventAPI
    {
        event ActiveSlotChangeDelegate AfterActiveSlotChanged;
    }

    public interface IServerConfig
    {
        bool AllowPvP { get; }
    }

}

namespace Vintagestory.API.Client
{
    public delegate void OnKeyDelegate(KeyEvent e);

    public partial interface IClientEventAPI
    {
        event OnKeyDelegate KeyDown;
    }

    public partial interface ICoreClientAPI
    {
        List<GuiDialog> OpenedGuis { get; }
    }

    public partial class KeyEvent
    {
        public bool CommandPressed;
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class Vec3d
    {
    }

    public partial class BlockPos
    {
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>The engine's global constants under their Config name. The public copy is in
    /// Common (several mods reach it with only Common imported), so this one is visible only to the
    /// mod that names it fully qualified; a public second copy would make the simple name ambiguous.</summary>
    internal static class GlobalConstants
    {
        public const int GeneralChatGroup = Vintagestory.API.Common.GlobalConstants.GeneralChatGroup;
    }
}

namespace Vintagestory.API.Datastructures
{
    using Vintagestory.API.Common;

    public partial interface ITreeAttribute
    {
        bool TryGetAttribute(string key, out IAttribute value);
    }

    public partial class TreeAttribute
    {
        public bool TryGetAttribute(string key, out IAttribute value) => attributes.TryGetValue(key, out value);
    }

    public class IntArrayAttribute : ScalarAttribute<int[]>
    {
        public IntArrayAttribute() { }
        public IntArrayAttribute(int[] value) : base(value) { }
        public override IAttribute Clone() => new IntArrayAttribute((int[])value?.Clone());
    }
}
