/*
 * Builds an instance of a mod's packet type by reflection, lets the caller fill its fields, and
 * sends it on a client network channel, then syncs the host so the server has handled it on
 * return.
 */
using Host;

namespace Tests
{
    /// <summary>Sends a mod's own packet type from the client, as a mod's settings page would.</summary>
    public static class Packets
    {
        public static void SendFromClient(GameHost host, string channel, string assembly, string typeName, Action<object> fill)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assembly).GetType(typeName, true);
            var packet = Activator.CreateInstance(type);
            fill(packet);
            var target = host.Client.NetworkImpl.GetChannel(channel);
            typeof(Channel).GetMethods().Single(m => m.Name == "SendPacket" && m.GetParameters().Length == 1)
                .MakeGenericMethod(type).Invoke(target, new[] { packet });
            host.Sync();
        }

        /// <summary>
        /// Sets a public field by name; GetField with only a name does not find private fields.
        /// </summary>
        public static void Set(object obj, string field, object value) => obj.GetType().GetField(field).SetValue(obj, value);
    }
}
