using HarmonyLib;
using Vintagestory.GameContent;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Noprotectedzones
{
    /// <summary>
    /// Defaults for a fresh server; the mod system stores this back to noprotectedzones.json on
    /// every start, so fields added later appear in existing files with these values.
    /// </summary>
    public class NoProtectedZonesConfig
    {
        // ---- Anger points per infraction (default anger is 0 = neutral) ----
        public double BreakBlockAnger = 1.0;          // building / deconstructing near a trader (hardcore; set 0 to disable)
        public double TheftAnger = 3.0;               // opening storage / tool racks

        // ---- Tier thresholds (anger accumulates over time, default 0) ----
        public double MildThreshold = 1.0;            // >=1 anger: price markup begins
        public double DoubleThreshold = 3.0;          // >=3 anger: doubled prices
        public double AttackThreshold = 5.0;          // >=5 anger: trader attacks you on sight

        // ---- Price markups above threshold ----
        public float MildMarkup = 1.5f;               // +50% from anger 1
        /// <summary>
        /// Costs are multiplied and rounded up, and gains are divided and rounded down, so a 2.0
        /// markup makes a 10-gear item cost 20 and a 10-gear sale pay 5.
        /// </summary>
        public float DoubleMarkup = 2.0f;             // x2 from anger 3

        /// <summary>
        /// Example: at 1.5 per hour, theft anger of 3.0 fades to zero in two in-game hours.
        /// </summary>
        public double DecayPerHour = 1.5;             // anger lost per in-game hour
        public double KillHostileYears = 1.0;         // killing a trader: hostile (attack-on-sight) window (in-game years)
        public float TraderZoneRadius = 15f;          // considered "near a trader"
        public float HostileTriggerRange = 30f;       // attack players within this range of a hostile trader
        /// <summary>
        /// Values under 250 are raised to 250 when the tick listener is registered.
        /// </summary>
        public int HostileTickIntervalMs = 1500;      // how often server checks to trigger attacks
        public bool NotifyPlayer = true;
        /// <summary>
        /// When false, the hostility tick, the infraction hooks and the help command all return
        /// early, and no badge packets are sent.
        /// </summary>
        public bool EnableTraderReputation = true;    // set false to disable all markups/attacks/logs

        // ---- UI / notifications (optional flavour; all on by default) ----
        public bool ShowHudBadge = true;              // show the on-screen mood badge near traders
        public bool ShowEntryMessage = true;          // one-time chat banner when entering trader territory
        public bool ShowNpzHelp = true;               // "/npz help"-style command listing
    }
}
