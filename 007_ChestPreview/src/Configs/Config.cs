/*
 * Plain settings object holding the preview mode, column counts, nearby radius and container
 * filter lists, with defaults used when no file or value is present.
 */
using Vintagestory.API.Client;

namespace ChestPreview.Configs
{
    public sealed class Config
    {
        public string Mode { get; set; } = PreviewModes.UNDER_CURSOR;
        public int BillboardColumnsPerBlock { get; set; } = 4;
        public int ColumnsUnderCursor { get; set; } = 10;
        public int PreviewNearbyRadius { get; set; } = 8;
        public bool BillboardIgnoreFront { get; set; } = false;
        public bool WhitelistedContainersOnly { get; set; } = true;
        /// <summary>
        /// Filters are kept as single comma-separated strings.
        /// </summary>
        public string WhitelistedContainers { get; set; } = "barrel, crate, chest-*, trunk-*, storagevessel-*, stationarybasket-*, labeledchest-*, groundstorage";
        public string BlacklistedContainers { get; set; } = "";
        public bool GroundStorageOnlyContainers { get; set; } = true;

    }
}
