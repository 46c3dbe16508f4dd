/*
 * Holds the two persisted on/off toggles flipped by hotkeys.
 */
namespace ChestPreview.Configs
{
    public class State
    {
        public bool PreviewNearbyToggleActive
        {
            get; set;

        } = false;
        public bool PreviewToggleActive
        {
            get; set;
        } = false;
    }
}
