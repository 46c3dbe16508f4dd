using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using VaultAndRoll;

namespace VaultAndRoll
{
    /// <summary>
    /// Registers the vault hotkey and dispatches to VaultController or the roll.
    /// The vault hotkey is context-aware: when the player is airborne it arms
    /// the roll (its ONE entry point); when grounded it toggles a vault.
    /// </summary>
    internal sealed class Input : IDisposable
    {
        private ICoreClientAPI? capi;
        /// <summary>
        /// Records whether this instance installed the handler, so Dispose clears only a handler it
        /// set itself.
        /// </summary>
        private bool registered;

        private VaultController? vault;
        private Roll? roll;

        public void Start(ICoreClientAPI api, VaultController vaultController, Roll rollController)
        {
            capi    = api ?? throw new ArgumentNullException(nameof(api));
            vault   = vaultController ?? throw new ArgumentNullException(nameof(vaultController));
            roll    = rollController  ?? throw new ArgumentNullException(nameof(rollController));

            // default V, rebindable in the controls settings screen
            capi.Input.RegisterHotKey(
                "vault",
                "Vault & Roll",
                Vintagestory.API.Client.GlKeys.V,
                HotkeyType.CharacterControls,
                false, false, false);

            capi.Input.SetHotKeyHandler("vault", OnVaultHotKey);

            registered = true;
        }

        public void Dispose()
        {
            if (registered && capi != null)
            {
                capi.Input.SetHotKeyHandler("vault", null);
                registered = false;
            }
            capi = null;
            vault = null;
            roll = null;
        }

        /// <summary>
        /// Single dispatcher for the vault hotkey. In the air we route to the
        /// roll (arming its input window); on the ground we toggle the vault.
        /// </summary>
        private bool OnVaultHotKey(KeyCombination e)
        {
            var player = capi?.World?.Player?.Entity;
            // With no player entity the press is not handled. Every other path returns true, even
            // when the roll or vault ignores the press.
            if (player == null) return false;

            // OnGround is read when the key is pressed, so the same key arms a roll in mid-air and
            // toggles a vault when standing.
            if (!player.OnGround)
            {
                // AIRBORNE: this is the roll's single entry point.
                roll?.Arm(player);
                return true;
            }

            // GROUNDED: vault toggle.
            vault?.Toggle();
            return true;
        }
    }
}
