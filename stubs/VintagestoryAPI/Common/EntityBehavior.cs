// Stand-in for the engine's entity behaviors: a packet the client sent to the entity.
namespace Vintagestory.API.Common.Entities
{
    public abstract partial class EntityBehavior
    {
        public virtual void OnReceivedClientPacket(Vintagestory.API.Server.IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
    }
}
