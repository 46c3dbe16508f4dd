// Stand-in for the combat mod's projectile entity: it tells listeners of a click through a static
// event instead of entity behaviors, and gives back its stack when collected.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace CombatOverhaul.RangedSystems
{
    public delegate void ProjectileInteractedDelegate(ProjectileEntity projectile, EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode);

    public class ProjectileEntity : Entity
    {
        public static event ProjectileInteractedDelegate OnInteracted;

        public ItemStack ProjectileStack { get; set; }

        public override bool IsInteractable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => ProjectileStack != null;
        }

        public override bool CanCollect(Entity byEntity) => Alive && ProjectileStack != null;

        public override ItemStack OnCollected(Entity byEntity) => ProjectileStack;

        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode);
            OnInteracted?.Invoke(this, byEntity, itemslot, hitPosition, mode);
        }
    }

    public class CombatOverhaulSystem : ModSystem
    {
        public override void Start(ICoreAPI api) => api.RegisterEntity("CombatOverhaul.ProjectileEntity", typeof(ProjectileEntity));
    }
}
