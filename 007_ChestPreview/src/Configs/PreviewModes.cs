/*
 * Names the accepted preview mode strings and maps any other value to one of them.
 */
namespace ChestPreview.Configs
{
    public static class PreviewModes
    {
        public const string NONE = "None";
        public const string UNDER_CURSOR = "UnderCursor";
        public const string ON_HOVERED_CONTAINER = "OnHoveredContainer";
        public const string ON_NEARBY_CONTAINERS = "OnNearbyContainers";

        public static string Normalize(string mode)
        {
            // Matching is exact, so "undercursor" or null falls to the default arm and becomes
            // OnHoveredContainer, not the UnderCursor config default.
            return mode switch
            {
                NONE => NONE,
                UNDER_CURSOR => UNDER_CURSOR,
                ON_HOVERED_CONTAINER => ON_HOVERED_CONTAINER,
                ON_NEARBY_CONTAINERS => ON_NEARBY_CONTAINERS,
                _ => ON_HOVERED_CONTAINER
            };
        }
    }
}
