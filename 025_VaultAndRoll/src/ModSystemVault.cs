/*
 * Wires the mod up on each side. The client builds networking, animations, effects, roll, vault
 * and input in dependency order. The server loads config through networking and applies the
 * Harmony patches.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace VaultAndRoll
{
    public sealed class ModSystemVault : ModSystem
    {
        private Input? input;
        private VaultController? vault;
        private Networking? net;
        private Animations? anim;
        private Effects? effects;
        private Roll? roll;

        /// <summary>
        /// Loads on both sides; each Start override builds only that side's parts.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => true;

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);

            // Networking is created first so its channels exist before Animations registers with
            // it.
            net = new Networking();
            net.InitClient(api);

            // The Animations constructor stores itself in Networking's static reference.
            anim = new Animations(api);

            effects = new Effects();
            effects.Start(api);

            roll = new Roll();
            roll.Start(api);

            vault = new VaultController();
            // vault uses Animations + Effects for the vault animation and sound
            vault.Start(api, anim, effects);

            // Input comes last because its hotkey dispatches into the vault and roll objects.
            input = new Input();
            input.Start(api, vault, roll);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);

            net = new Networking();
            net.InitServer(api);

            // Roll damage mitigation (server-side). Applied via Harmony.
            new Harmony("VaultAndRoll.RollMitigation").PatchAll();
        }

        public override void Dispose()
        {
            // Input is disposed first, so its hotkey handler is removed before the controllers it
            // calls are torn down.
            input?.Dispose(); input = null;
            vault?.Dispose(); vault = null;
            net = null;
            anim = null;
            effects?.Dispose(); effects = null;
            roll?.Dispose(); roll = null;
            base.Dispose();
        }
    }
}
