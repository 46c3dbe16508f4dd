/*
 * Reports the client's right-button state and whether the active hotbar slot is empty, for the
 * interactability and ray patches.
 */
using Vintagestory.API.Client;

namespace ClickToPick;

internal static class InputGate
{
    public static ICoreClientAPI Capi;

    public static bool RmbDown => Capi != null && (Capi.Input.InWorldMouseButton.Right || Capi.Input.MouseButton.Right);
    public static bool HandIsEmpty
    {
        get
        {
            var slot = Capi?.World?.Player?.InventoryManager?.ActiveHotbarSlot;
            return slot == null || slot.Empty;
        }
    }
}
