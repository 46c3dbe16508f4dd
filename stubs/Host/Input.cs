// The `key` verb: presses a hotkey, holds it down or lets it go; the movement keys steer the player's controls.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public partial class GameHost
    {
        /// <summary>Presses a hotkey (it fires), holds it down (it fires as it goes down), or lets it go: `key code [down|up]`.</summary>
        void Key(string code, string action)
        {
            var input = Client.InputImpl;
            if (!input.HotKeys.ContainsKey(code)) { Print("[error] No such hotkey: " + code); return; }
            bool down = action != "up", wasHeld = input.HeldHotKeys.Contains(code);
            if (action == "down") input.HeldHotKeys.Add(code); else input.HeldHotKeys.Remove(code);
            if (down && !wasHeld) input.TriggerHotKey(code);
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var controls = api.Player.Entity.Controls;
                if (code == "jump") controls.Jump = action == "down";
                if (code == "sneak") controls.Sneak = action == "down";
                if (code == "sitdown" && down) controls.FloorSitting = !controls.FloorSitting;
            }
            Print("Key " + code + (action != null ? " " + action : ""));
        }
    }
}
