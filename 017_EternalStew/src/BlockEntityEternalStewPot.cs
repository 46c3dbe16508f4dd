/*
 * Runs a stew pot that may sit on a stove block entity directly below it. The pot's cooked state
 * lives in the EsStewData held by Stew, while raw additions wait in a locked list of pending
 * stacks until a simmer finishes and FinalizePendingIngredients cooks them into Stew. A 250 ms
 * tick listener heats or cools the pot toward a target taken from the stove and advances simmer
 * progress. It also moves the stew between Raw, Simmering, Cooked, KeptWarm and Cooling, adding
 * warm or cooling hours from the game calendar. Stew and the pending list are saved to tree
 * attributes and to the item from CreatePickupStack, then restored by FromTreeAttributes or
 * OnBlockPlaced. On the server, tick changes are synced at most once per second unless a visible
 * flag changes; on the client, OnTesselation adds a cached stew mesh and a lid renderer is kept
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EternalStew
{
    /// <summary>
    /// Holds two kinds of content: Stew, which is already cooked data, and pendingIngredients,
    /// which are raw stacks still waiting for a simmer to finish. interactionLock guards the
    /// pending list and the simmer-time fields derived from it.
    /// </summary>
    public class BlockEntityEternalStewPot : BlockEntity
    {
        /// <summary>
        /// A value of -1 means no tick listener is registered. RegisterTick only registers while
        /// this is negative, and OnBlockUnloaded resets it to -1 so a later load can register
        /// again.
        /// </summary>
        private long tickListenerId = -1;
        /// <summary>
        /// Defaults to 48 and is replaced in Initialize by the block attribute
        /// "coolingPerishHours". UpdateStewState passes it to ApplyCoolingPerish with a floor of
        /// 0.1, so a zero or negative attribute cannot reach that call.
        /// </summary>
        private float coolingPerishHours = 48f;
        /// <summary>
        /// Taken by every method that reads or rewrites pendingIngredients. InteractionLock exposes
        /// it so code outside this class can hold the same lock while it works on the pot.
        /// </summary>
        private readonly object interactionLock = new object();
        /// <summary>
        /// Raw stacks added through AddPendingIngredient. Stacks with the same serving key are
        /// merged into one entry, and the list is emptied when the simmer completes or when a pot
        /// is placed from an item that has none.
        /// </summary>
        private readonly List<ItemStack> pendingIngredients = new List<ItemStack>();
        /// <summary>
        /// Key used inside the block entity's saved tree. The item form of the pot uses the
        /// separate key on the next line.
        /// </summary>
        private const string PendingIngredientsTreeKey = "pendingIngredients";
        /// <summary>
        /// Attribute key on the picked-up item stack. OnBlockPlaced reads it back when the pot is
        /// placed again.
        /// </summary>
        private const string PendingIngredientsItemAttrKey = "esPendingIngredients";
        /// <summary>
        /// World milliseconds of the last retention log line. The initial -1 lets the first call
        /// through, and later calls within RetentionLogIntervalMs are dropped unless forced.
        /// </summary>
        private long lastRetentionLogMs = -1L;
        private const long RetentionLogIntervalMs = 2000L;
        private const float ServerTickSyncIntervalSeconds = 1f;
        /// <summary>
        /// Seconds of tick time gathered while a server sync is pending. It is reset to zero when
        /// FlushPendingServerTickSync sends the sync.
        /// </summary>
        private float serverTickSyncElapsedSeconds;
        /// <summary>
        /// Set when a tick changed anything on the server. Cleared only by
        /// FlushPendingServerTickSync.
        /// </summary>
        private bool serverTickSyncPending;

        /// <summary>
        /// Last stew mesh handed to the chunk tesselator. It is set to null whenever the stew's
        /// look changes.
        /// </summary>
        private MeshData stewMesh;
        /// <summary>
        /// Set by FromTreeAttributes when it runs without a client Api, for example before
        /// Initialize. Initialize on the client then calls MarkDirty(true) and clears it.
        /// </summary>
        private bool pendingMeshRebuild;
        /// <summary>
        /// Starts true so that the first tesselation builds a mesh instead of returning nothing.
        /// </summary>
        private bool stewMeshDirty = true;

        /// <summary>
        /// Mod system that turns a visual descriptor into a food-mix mesh. It is fetched in
        /// Initialize, or lazily in GetOrCreateStewMesh if it is still null there.
        /// </summary>
        private EsMealMeshBuilder mealMeshBuilder;
        /// <summary>
        /// Non-null only on the client. Every mesh, shape and renderer path returns early when it
        /// is null.
        /// </summary>
        private ICoreClientAPI capi;
        /// <summary>
        /// Created by EnsureRenderer and released by DisposeRenderer. Whether it exists changes how
        /// FinalizeStewMesh treats a pot whose lid is showing.
        /// </summary>
        private EternalStewPotRenderer lidRenderer;

        // Shape locations default to these and may be overridden from block JSON
        private AssetLocation contentsShapeLoc = new AssetLocation("eternalstew:shapes/block/eternalstewstewpot-contents");
        /// <summary>
        /// Replaced by "lidShapeLoc" from the block's liquidContainerProps when that value is
        /// present.
        /// </summary>
        private AssetLocation lidShapeLoc = new AssetLocation("eternalstew:shapes/block/eternalstewstewpot-lid");

        // Cached meshes — parsed from shapes ONCE client-side per pot, not per-render
        private Shape contentsShape;
        /// <summary>
        /// First lid tesselation result. GetLidMesh hands out clones, so callers that move or merge
        /// the mesh cannot change the cached copy.
        /// </summary>
        private MeshData lidMeshCached;

        // How far the liquid plane may rise within the pot when full (blocks, applied in Y).
        private float liquidMaxYTranslate = 0.35f;

        /// <summary>
        /// Has a private setter. The whole object is replaced only by SetStew, OnBlockPlaced and
        /// FromTreeAttributes; other code changes its fields in place.
        /// </summary>
        public EsStewData Stew
        {
            get;
            private set;
        } = new EsStewData();

        // Calendar hours at the last tick; not persisted.
        private double lastCalendarHours = -1;

        /// <summary>
        /// A read-only view of the live list rather than a copy, so it reflects later adds and
        /// clears.
        /// </summary>
        public IReadOnlyList<ItemStack> PendingIngredients => pendingIngredients;

        public bool HasPendingIngredients => pendingIngredients.Count > 0;

        /// <summary>
        /// Sums StackSize across pending stacks, counting null entries as 0. For example, stacks of
        /// 3 and 5 give 8.
        /// </summary>
        public float PendingIngredientUnits
        {
            get
            {
                lock (interactionLock)
                {
                    return pendingIngredients.Sum(stack => stack?.StackSize ?? 0);
                }
            }
        }

        internal object InteractionLock => interactionLock;

        /// <summary>
        /// Client-only setup runs first: meal mesh builder, shape locations and the lid renderer.
        /// After that, both sides read the cooling-perish setting, seed the calendar clock and
        /// register the tick.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // The cast yields null on the server, and that null is what keeps the server out of
            // all mesh and renderer work.
            capi = api as ICoreClientAPI;
            if (capi != null)
            {
                mealMeshBuilder = capi.ModLoader.GetModSystem<EsMealMeshBuilder>(true);
                stewMeshDirty = true;
                LoadVisualPropsFromAttributes();
                EnsureRenderer();
                // Handles the case where tree attributes were loaded before Api existed. A full
                // MarkDirty now makes the chunk re-tesselate with the loaded stew.
                if (pendingMeshRebuild)
                {
                    MarkDirty(true);
                    pendingMeshRebuild = false;
                }
            }

            // Falls back to 48 when the block or its attributes are missing.
            coolingPerishHours = Block?.Attributes?["coolingPerishHours"].AsFloat(48f) ?? 48f;
            // Starts the elapsed-hours clock at the current time. Without this, the first tick
            // would count every hour since the calendar began as warm or cooling time.
            lastCalendarHours = Api?.World?.Calendar?.TotalHours ?? -1;

            // Register the tick here as well so pots loaded with their chunk tick too;
            // RegisterTick guards against double registration.
            RegisterTick();
            LogRetention("initialize", true);
        }

        /// <summary>
        /// Restores stew data and pending stacks from the placing item if there is one, and
        /// otherwise clears the pending list. It then resets the pot's heat state in every case.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);

            ITreeAttribute incomingPendingTree = null;
            if (byItemStack != null)
            {
                // Stew and pending stacks are read from the item stack, the two pieces that
                // CreatePickupStack wrote.
                Stew = EsStewData.FromItem(byItemStack, Api);
                incomingPendingTree = byItemStack.Attributes?.GetTreeAttribute(PendingIngredientsItemAttrKey);
                // ReadPendingIngredients clears the list first, so an item without the pending
                // attribute yields an empty list.
                ReadPendingIngredients(incomingPendingTree, Api?.World);
            }
            else
            {
                lock (interactionLock)
                {
                    pendingIngredients.Clear();
                }
            }

            // A newly placed pot is always unlit and at 20, whatever temperatures were stored on
            // the item. The stove tick then heats it from there.
            Stew.IsLit = false;
            Stew.CurrentTempF = 20f;
            Stew.TargetTempF = 20f;
            // Restarts the calendar clock so that time spent as an item is not added as warm or
            // cooling hours on the first tick.
            lastCalendarHours = Api?.World?.Calendar?.TotalHours ?? -1;
            MarkStewVisualDirty();
        }

        /// <summary>
        /// Logs before the base unload while Api and Pos are still usable. It then removes the tick
        /// listener and resets its id so that a reload can register a fresh one.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            LogRetention("unloaded", true);
            base.OnBlockUnloaded();
            if (tickListenerId >= 0)
            {
                UnregisterGameTickListener(tickListenerId);
                tickListenerId = -1;
            }
            if (Api?.Side == EnumAppSide.Client)
            {
                DisposeRenderer();
            }
        }

        /// <summary>
        /// Only the client has a lid renderer to dispose of, which it does before the base removal
        /// runs.
        /// </summary>
        public override void OnBlockRemoved()
        {
            if (Api?.Side == EnumAppSide.Client)
            {
                DisposeRenderer();
            }
            base.OnBlockRemoved();
        }

        /// <summary>
        /// Writes a diagnostic line only when the debug flag is on, on the server, and with a world
        /// and position available. Unforced calls are limited to one per RetentionLogIntervalMs;
        /// for example, a call 1500 ms after the last log is dropped.
        /// </summary>
        private void LogRetention(string reason, bool force = false)
        {
            if (!EsDebugFlags.LogChunkRetention) return;
            if (Api?.Side != EnumAppSide.Server || Api?.World == null || Pos == null) return;
            long now = Api.World.ElapsedMilliseconds;
            // The lastRetentionLogMs > 0 test lets the very first call through while the field
            // still holds -1.
            if (!force && lastRetentionLogMs > 0 && now - lastRetentionLogMs < RetentionLogIntervalMs) return;
            lastRetentionLogMs = now;

            var chunk = GetChunkCoord(Pos);
            string stateLabel = Stew != null ? Stew.State.ToString() : "null";
            bool lit = Stew?.IsLit ?? false;
            bool hot = Stew?.IsHot ?? false;
            float temp = Stew?.CurrentTempF ?? 0f;
            Api.Logger.Notification("[EternalStew] Pot {0} pos={1},{2},{3} chunk={4},{5},{6} state={7} lit={8} hot={9} temp={10:0.#}C",
                reason, Pos.X, Pos.Y, Pos.Z, chunk.X, chunk.Y, chunk.Z, stateLabel, lit, hot, temp);
        }

        /// <summary>
        /// Uses floor division so that negative block coordinates map to the chunk below zero. With
        /// a chunk size of 32, X = -1 gives floor(-0.03) = -1, whereas integer division would give
        /// 0.
        /// </summary>
        private static Vec3i GetChunkCoord(BlockPos pos)
        {
            // A null position maps to chunk (0,0,0).
            if (pos == null) return new Vec3i();
            int cx = (int)Math.Floor(pos.X / (double)GlobalConstants.ChunkSize);
            int cy = (int)Math.Floor(pos.Y / (double)GlobalConstants.ChunkSize);
            int cz = (int)Math.Floor(pos.Z / (double)GlobalConstants.ChunkSize);
            return new Vec3i(cx, cy, cz);
        }

        /// <summary>
        /// Always builds a fresh EsStewData, reading from an empty tree when "esStew" is missing,
        /// so Stew is never left null. It then reloads the pending list and recalculates simmer
        /// time so RequiredSimmerTimeSeconds matches that list.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            ITreeAttribute stewTree = tree.GetTreeAttribute("esStew");
            Stew = new EsStewData();
            Stew.ReadFromTree(stewTree ?? new TreeAttribute(), worldForResolving);
            ReadPendingIngredients(tree.GetTreeAttribute(PendingIngredientsTreeKey), worldForResolving);
            RecalculatePendingSimmerTime();
            // Drops the cached mesh so the next tesselation reflects the loaded data.
            stewMeshDirty = true;
            stewMesh = null;
            // Resets the clock to the loaded world's time so hours before this load are not
            // applied on the next tick.
            lastCalendarHours = worldForResolving?.Calendar?.TotalHours ?? -1;
            // On the client it requests re-tesselation right away. On the server, or when Api is
            // not set yet, it only leaves the flag for Initialize.
            if (Api?.Side == EnumAppSide.Client)
            {
                MarkDirty(true);
                pendingMeshRebuild = false;
            }
            else
            {
                pendingMeshRebuild = true;
            }
            // Returns immediately while Api is null, so a load before Initialize registers
            // nothing; Initialize registers the tick later.
            RegisterTick();
        }

        /// <summary>
        /// Always writes "esStew", as an empty tree if Stew is null. The pending key is removed
        /// when the list is empty, so a reused tree does not keep stale pending stacks.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            TreeAttribute stewTree = new TreeAttribute();
            Stew?.WriteToTree(stewTree);
            tree["esStew"] = stewTree;
            TreeAttribute pendingTree = BuildPendingIngredientsTree();
            if (pendingTree != null)
            {
                tree[PendingIngredientsTreeKey] = pendingTree;
            }
            else
            {
                tree.RemoveAttribute(PendingIngredientsTreeKey);
            }
        }

        /// <summary>
        /// Reads optional overrides from the block's liquidContainerProps. Relative paths resolve
        /// in the block's own domain, or "eternalstew" when the code is missing, and absent keys
        /// leave the field defaults in place.
        /// </summary>
        private void LoadVisualPropsFromAttributes()
        {
            if (Block?.Attributes == null) return;

            string domain = Block.Code?.Domain ?? "eternalstew";

            JsonObject liquidProps = Block.Attributes["liquidContainerProps"];
            if (liquidProps != null)
            {
                string contentsLoc = liquidProps["liquidContentShapeLoc"].AsString(null);
                if (!string.IsNullOrEmpty(contentsLoc))
                {
                    contentsShapeLoc = AssetLocation.Create(contentsLoc, domain);
                }

                string lidLoc = liquidProps["lidShapeLoc"].AsString(null);
                if (!string.IsNullOrEmpty(lidLoc))
                {
                    lidShapeLoc = AssetLocation.Create(lidLoc, domain);
                }

                // Passes the current value as the default, so a missing key keeps 0.35.
                liquidMaxYTranslate = liquidProps["liquidMaxYTranslate"].AsFloat(liquidMaxYTranslate);
            }
        }

        /// <summary>
        /// Builds the hover text in a fixed order: state, temperatures, broth, age, ingredients
        /// added, simmer progress, estimates, warnings and debug lines.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (Stew == null) return;

            // "State" only states what kind of stew this is (Raw/Simmering/Cooked),
            // never whether it is too hot or too cold to serve right now.
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-state", GetStateLabel(Stew.State)));

            float currentTemp = Stew.CurrentTempF;
            float targetTemp = Stew.TargetTempF;
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-temperature", currentTemp.ToString("0.#"), targetTemp.ToString("0.#")));

            // The stove is the block entity directly below. It is null when there is none, and the
            // warnings use that.
            BlockEntityEternalStewStove stove = Api?.World?.BlockAccessor?.GetBlockEntity(Pos.DownCopy(1)) as BlockEntityEternalStewStove;

            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-broth", Stew.BaseLiquidLitres.ToString("0.##")));

            // Age counts both warm and cooling hours. For example, 30 warm hours plus 18 cooling
            // hours is 48 hours, shown as 2 days.
            float ageHours = Stew.WarmAgeHours + Stew.CoolingHours;
            float ageDays = ageHours / 24f;
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-age", ageDays.ToString("0.##")));

            // How many raw ingredient units have been added toward the
            // next simmer, shown as its own line above Simmer Time.
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-ingredients-added", PendingIngredientUnits.ToString("0.#")));

            // The simmer line shows while the stew is raw or simmering or has pending stacks. Its
            // required time is shown with a floor of 1 so it never reads 0.
            if (Stew.State == EsStewState.Raw || Stew.State == EsStewState.Simmering || HasPendingIngredients)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-simmer", Stew.SimmerTimeSeconds.ToString("0.#"), Math.Max(1f, Stew.RequiredSimmerTimeSeconds).ToString("0.#")));
            }

            if (Stew.HasBowlNutrition)
            {
                AppendStewEstimates(dsc);
            }

            AppendWarnings(dsc, stove);

            if (EsDebugFlags.ShowDebugHud)
            {
                AppendDebugLines(dsc, stove);
            }
        }

        /// <summary>
        /// Shows total satiety, how much can be served now and how many bowls that makes. The bowl
        /// count is serveable divided by the configured target; for example, 1500 with a target of
        /// 600 gives 2.5 bowls.
        /// </summary>
        private void AppendStewEstimates(StringBuilder dsc)
        {
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-total-satiety", Stew.TotalSatietyMass.ToString("0.##")));
            // The floor of 1 keeps the bowl division away from zero or negative config values.
            float target = Math.Max(1f, EsConfig.Current?.BowlSatietyTarget ?? 600f);
            float currentlyServeable = BlockEternalStewPot.GetCurrentlyServeableSatiety(Stew);
            // The serveable line is added only when it differs from the total by more than 0.1.
            if (Stew.TotalSatietyMass - currentlyServeable > 0.1f)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-currently-serveable", currentlyServeable.ToString("0.##")));
            }
            float bowls = currentlyServeable > 0f ? currentlyServeable / target : 0f;
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-bowls-remaining", bowls.ToString("0.#")));

            if (Stew.State == EsStewState.KeptWarm)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-kept-warm", Stew.WarmAgeHours.ToString("0.##")));
            }

            // Cooling time also shows for cooked contents that are no longer hot, even if the
            // state has not yet moved to Cooling.
            if (Stew.State == EsStewState.Cooling || (!Stew.IsHot && Stew.HasCookedContents))
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-cooling", Stew.CoolingHours.ToString("0.##")));
            }

            AppendAgeBonusInfo(dsc);
        }

        /// <summary>
        /// Turns the stew's age in months into bonus values through BlockEternalStewPot. It joins
        /// whichever bonuses are non-zero with "; ", or shows the no-bonus message, which receives
        /// the fixed values 3 and 6.
        /// </summary>
        private void AppendAgeBonusInfo(StringBuilder dsc)
        {
            if (dsc == null || Api == null || Stew == null) return;
            float months = BlockEternalStewPot.GetStewAgeMonths(Api, Stew);
            BlockEternalStewPot.ComputeAgeBonuses(months, out float warmthPerServing, out float rateDeltaPerHour, out int windowHours);
            var lines = new List<string>();
            if (warmthPerServing > 0f)
            {
                lines.Add(EsLang.FormatWarmth(warmthPerServing));
            }
            // The hunger-rate line needs both a delta larger than 0.0001 and a positive window
            // length.
            if (Math.Abs(rateDeltaPerHour) > 0.0001f && windowHours > 0)
            {
                lines.Add(EsLang.FormatHungerRate(rateDeltaPerHour, windowHours));
            }

            if (lines.Count > 0)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:effect-age-bonuses", string.Join("; ", lines)));
            }
            else
            {
                dsc.AppendLine(EsLang.Get("eternalstew:effect-age-bonuses-none", 3f.ToString("0.#"), 6f.ToString("0.#")));
            }
        }

        /// <summary>
        /// The first if/else chain adds at most one of four messages: broth required, needs stove,
        /// light fire or warming. The broth-low and fuel-spent warnings are checked separately and
        /// can appear alongside it.
        /// </summary>
        private void AppendWarnings(StringBuilder dsc, BlockEntityEternalStewStove stove)
        {
            bool noContents = !Stew.HasServings;
            // An empty pot does not count as low. For example, 3 litres triggers the warning,
            // while 0 or 6 litres does not.
            bool brothLow = Stew.BaseLiquidLitres > 0.0001f && Stew.BaseLiquidLitres < 5.001f;
            // Here "cold" means the state is Raw or Simmering, not a temperature reading.
            bool cold = Stew.State == EsStewState.Raw || Stew.State == EsStewState.Simmering;
            bool missingStove = stove == null && (cold || HasPendingIngredients);

            // Applies only to a pot that is empty, has never cooked and has under 10 litres;
            // 9.9999 lets a float sum that is just short of 10 pass.
            if (noContents && cold && !Stew.HasCookedOnce && Stew.BaseLiquidLitres < 9.9999f)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-warning-broth-required", 10f.ToString("0.#")));
            }
            else if (missingStove)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-warning-needs-stove"));
            }
            else
            {
                bool lit = Stew.IsLit;
                // Uses a 0.1 tolerance, so 94.95 against a target of 95 does not count as low.
                bool lowTemp = cold && Stew.TargetTempF > 0f && Stew.CurrentTempF < Stew.TargetTempF - 0.1f;

                if (!lit && cold)
                {
                    dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-warning-light-fire"));
                }
                else if (lowTemp)
                {
                    dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-warning-warming", 95f.ToString("0.#")));
                }
            }

            if (brothLow)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-warning-broth-low", 5f.ToString("0.#")));
            }

            if (stove != null && stove.FuelBufferSeconds <= 0f)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-warning-fuel-spent"));
            }
        }

        /// <summary>
        /// Repeats the simmer line and adds the pending unit and stack counts. This happens only
        /// while there are pending stacks or the stew is simmering.
        /// </summary>
        private void AppendDebugLines(StringBuilder dsc, BlockEntityEternalStewStove stove)
        {
            if (Stew == null) return;

            if (HasPendingIngredients || Stew.State == EsStewState.Simmering)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-simmer", Stew.SimmerTimeSeconds.ToString("0.#"), Math.Max(1f, Stew.RequiredSimmerTimeSeconds).ToString("0.#")));
                dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-pot-debug-pending", PendingIngredientUnits.ToString("0.#"), PendingIngredients.Count));
            }
        }

        /// <summary>
        /// Any state not listed here, including an empty pot, gets the "state-empty" label.
        /// </summary>
        private static string GetStateLabel(EsStewState state)
        {
            return state switch
            {
                EsStewState.Raw => EsLang.Get("eternalstew:state-raw"),
                EsStewState.Simmering => EsLang.Get("eternalstew:state-simmering"),
                EsStewState.Cooked => EsLang.Get("eternalstew:state-cooked"),
                EsStewState.KeptWarm => EsLang.Get("eternalstew:state-kept-warm"),
                EsStewState.Cooling => EsLang.Get("eternalstew:state-cooling"),
                _ => EsLang.Get("eternalstew:state-empty")
            };
        }

        /// <summary>
        /// Saves the stew, the pending stacks and a visual descriptor onto a single-item stack.
        /// OnBlockPlaced reads the stew and pending stacks back from that stack.
        /// </summary>
        public ItemStack CreatePickupStack()
        {
            ItemStack stack = new ItemStack(Block, 1);
            Stew?.SaveToItem(stack);
            WritePendingIngredientsToStack(stack);
            EsVisualDescriptor.SaveToAttributes(stack, GetVisualDescriptorForExport());
            return stack;
        }

        /// <summary>
        /// Stores a clone, so later changes to the caller's object do not reach the pot. A null
        /// argument gives an empty stew.
        /// </summary>
        public void SetStew(EsStewData data)
        {
            Stew = data?.Clone() ?? new EsStewData();
            MarkStewVisualDirty();
        }

        /// <summary>
        /// Clears the cached mesh and requests a full re-tesselation. Before Api is set it only
        /// sets the flags.
        /// </summary>
        public void MarkStewVisualDirty()
        {
            stewMeshDirty = true;
            stewMesh = null;
            if (Api != null)
            {
                LogRetention("visual-dirty");
                MarkDirty(true);
            }
        }

        /// <summary>
        /// All-or-nothing: the whole stack is accepted or it is refused. For example, with a limit
        /// of 64, cooked solids of 40.2 (rounded up to 41) and 20 pending units, 3 units are free;
        /// a stack of 5 is refused and a stack of 3 is accepted.
        /// </summary>
        public bool AddPendingIngredient(ItemStack stack)
        {
            if (stack == null || stack.StackSize <= 0) return false;

            lock (interactionLock)
            {
                int maxUnits = EsConfig.Current?.MaxIngredientItems ?? 64;
                int currentPendingUnits = pendingIngredients.Sum(s => s?.StackSize ?? 0);
                int materializedUnits = (int)Math.Ceiling(Math.Max(0f, Stew?.TotalSolidContentUnits ?? 0f));
                int availableUnits = Math.Max(0, maxUnits - materializedUnits - currentPendingUnits);
                int incomingUnits = stack.StackSize;
                if (incomingUnits > availableUnits)
                {
                    return false;
                }

                // Works on a resolved clone, so the caller's stack is never stored and the serving
                // key can be computed from the resolved item.
                ItemStack clone = stack.Clone();
                clone.ResolveBlockOrItem(Api?.World);
                string serveKey = EsStewServingMath.GetServingStackKey(clone);
                // Stacks with the same serving key merge into one entry. The new stack's resolved
                // metadata is copied onto the entry that stays.
                ItemStack existing = pendingIngredients.FirstOrDefault(s => EsStewServingMath.GetServingStackKey(s) == serveKey);
                if (existing != null)
                {
                    existing.StackSize += clone.StackSize;
                    EsStewBalance.CopyResolvedMetadata(clone, existing);
                }
                else
                {
                    pendingIngredients.Add(clone);
                }
                // Runs inside the lock so the required simmer time always matches the list that
                // was just changed.
                RecalculatePendingSimmerTime();
            }

            // Marks dirty for sync after leaving the lock. The mesh is rebuilt by other paths, not
            // by this call.
            MarkDirty();
            return true;
        }

        /// <summary>
        /// Reads a "len" count and entries named item0, item1 and so on. Missing entries, entries
        /// that are not trees and empty stacks are skipped, so the list can end up shorter than
        /// "len".
        /// </summary>
        private void ReadPendingIngredients(ITreeAttribute sourceTree, IWorldAccessor worldForResolving = null)
        {
            lock (interactionLock)
            {
                pendingIngredients.Clear();
                int count = sourceTree != null ? sourceTree.GetInt("len", 0) : 0;
                // A missing tree or a count of zero leaves the list empty after the clear above.
                if (count <= 0) return;

                for (int i = 0; i < count; i++)
                {
                    if (sourceTree[$"item{i}"] is not TreeAttribute itemTree) continue;
                    ItemStack stack = itemTree.GetItemstack("stack", null);
                    if (stack == null) continue;
                    stack.ResolveBlockOrItem(worldForResolving ?? Api?.World);
                    pendingIngredients.Add(stack);
                }
            }
        }

        /// <summary>
        /// Writes the same "len"/"itemN" layout that ReadPendingIngredients reads. It returns null
        /// for an empty list so callers remove the key instead of saving an empty tree.
        /// </summary>
        private TreeAttribute BuildPendingIngredientsTree()
        {
            lock (interactionLock)
            {
                if (!pendingIngredients.Any()) return null;

                TreeAttribute tree = new TreeAttribute();
                tree.SetInt("len", pendingIngredients.Count);
                for (int i = 0; i < pendingIngredients.Count; i++)
                {
                    TreeAttribute itemTree = new TreeAttribute();
                    itemTree.SetItemstack("stack", pendingIngredients[i]);
                    tree[$"item{i}"] = itemTree;
                }
                return tree;
            }
        }

        private void WritePendingIngredientsToStack(ItemStack stack)
        {
            if (stack?.Attributes == null) return;
            TreeAttribute tree = BuildPendingIngredientsTree();
            if (tree != null)
            {
                stack.Attributes[PendingIngredientsItemAttrKey] = tree;
            }
            else
            {
                stack.Attributes.RemoveAttribute(PendingIngredientsItemAttrKey);
            }
        }

        /// <summary>
        /// With pending stacks, the required time is recalculated from all of them and progress is
        /// clamped into range. For example, progress 30 against a new requirement of 20 becomes 20,
        /// while a requirement that grows keeps the progress already made.
        /// </summary>
        private void RecalculatePendingSimmerTime()
        {
            lock (interactionLock)
            {
                if (pendingIngredients.Count > 0)
                {
                    Stew.RequiredSimmerTimeSeconds = BlockEternalStewPot.CalculateSimmerDurationFromStacks(pendingIngredients);
                    Stew.SimmerTimeSeconds = GameMath.Clamp(Stew.SimmerTimeSeconds, 0f, Stew.RequiredSimmerTimeSeconds);
                }
                else
                {
                    // With nothing pending, the requirement drops to 0 and progress resets, except
                    // while the state is Simmering.
                    Stew.RequiredSimmerTimeSeconds = 0f;
                    if (Stew.State != EsStewState.Simmering)
                    {
                        Stew.SimmerTimeSeconds = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Takes clones of the non-empty pending stacks and clears the list before cooking, so the
        /// same stacks cannot be cooked in twice. If every stack was empty, the list is still
        /// cleared and it returns false.
        /// </summary>
        private bool FinalizePendingIngredients(BlockEntityEternalStewStove stove)
        {
            lock (interactionLock)
            {
                if (!HasPendingIngredients) return false;
                ItemStack[] stacks = pendingIngredients
                    .Where(stack => stack != null && stack.StackSize > 0)
                    .Select(stack => stack.Clone())
                    .ToArray();
                pendingIngredients.Clear();
                RecalculatePendingSimmerTime();
                if (stacks.Length == 0) return false;

                // Cooks the snapshot into the existing Stew rather than replacing it.
                BlockEternalStewPot.CompleteCookIntoData(Api?.World, Stew, stacks, false);
                Stew.State = EsStewState.Cooked;
                Stew.SimmerTimeSeconds = 0f;
                Stew.RequiredSimmerTimeSeconds = 0f;
                // The flags are set from the current temperature and stove. A stew finished at 95
                // becomes hot, using the same 59.9 threshold as the tick.
                Stew.IsHot = Stew.CurrentTempF >= 59.9f;
                Stew.IsLit = stove?.IsBurning ?? false;
                MarkStewVisualDirty();
                return true;
            }
        }

        /// <summary>
        /// Ticks every 250 ms. It returns early without Api or when a listener already exists, so
        /// calls from both Initialize and FromTreeAttributes register only once.
        /// </summary>
        private void RegisterTick()
        {
            if (Api == null) return;
            if (tickListenerId >= 0) return;
            tickListenerId = RegisterGameTickListener(OnTick, 250);
        }

        /// <summary>
        /// Order: skip when no players are active, record the visible flags, tick with or without a
        /// stove, run the client extras, then decide how urgently to sync.
        /// </summary>
        private void OnTick(float dt)
        {
            if (!EsServerActivity.HasActivePlayers(Api))
            {
                // Moves the clock forward while idle, so world time that passes with no active
                // players is not counted as warm or cooling hours later. Any batched server sync
                // is still sent.
                lastCalendarHours = Api?.World?.Calendar?.TotalHours ?? lastCalendarHours;
                FlushPendingServerTickSync();
                return;
            }

            if (Stew == null) return;

            // These before-values decide whether a visible change forces an immediate server sync
            // rather than a batched one.
            EsStewState beforeState = Stew.State;
            bool beforeIsHot = Stew.IsHot;
            bool beforeIsLit = Stew.IsLit;
            bool beforeIsRotten = Stew.IsRotten;
            bool beforeHasIngredients = HasPendingIngredients;

            BlockEntityEternalStewStove stove = Api?.World?.BlockAccessor?.GetBlockEntity(Pos.DownCopy(1)) as BlockEntityEternalStewStove;
            bool changed;
            if (stove != null)
            {
                changed = TickWithStove(stove, dt);
            }
            else
            {
                // No stove under the pot, so it can't possibly be powered — force
                // "IsLit" false before ticking so UpdateStewState and the mesh
                // agree on the same flag this tick.
                Stew.IsLit = false;
                changed = TickStandalone(dt);
            }

            // Client-only step; it makes sure the lid renderer exists.
            if (Api.Side == EnumAppSide.Client)
            {
                ClientSimmerEffects(dt);
            }

            // Counts as a visible change if the state, hot, lit or rotten flag changed, or if
            // pending stacks appeared or disappeared.
            bool stateChanged = beforeState != Stew.State
                || beforeIsHot != Stew.IsHot
                || beforeIsLit != Stew.IsLit
                || beforeIsRotten != Stew.IsRotten
                || beforeHasIngredients != HasPendingIngredients;

            SyncTickChanges(changed, stateChanged, dt);
        }

        // On the server, changes are batched and flushed at most once per second
        // unless the stew's visible state changed.
        private void SyncTickChanges(bool changed, bool requiresImmediateSync, float dt)
        {
            // On the client every change is marked dirty right away, with no batching.
            if (Api?.Side != EnumAppSide.Server)
            {
                if (changed)
                {
                    LogRetention("tick-dirty");
                    MarkDirty();
                }
                return;
            }

            // Either kind of change leaves a sync pending; only requiresImmediateSync skips the
            // wait.
            if (changed || requiresImmediateSync)
            {
                serverTickSyncPending = true;
            }

            if (!serverTickSyncPending) return;

            // Time only builds up while a sync is pending, and Math.Max ignores negative dt. For
            // example, four 0.25 s ticks with changes reach 1.0 and flush on the fourth tick.
            serverTickSyncElapsedSeconds += Math.Max(0f, dt);
            if (!requiresImmediateSync && serverTickSyncElapsedSeconds < ServerTickSyncIntervalSeconds)
            {
                return;
            }

            FlushPendingServerTickSync();
        }

        /// <summary>
        /// Does nothing on the client or when nothing is pending. The idle branch of OnTick calls
        /// it too, so a batched change still goes out.
        /// </summary>
        private void FlushPendingServerTickSync()
        {
            if (Api?.Side != EnumAppSide.Server || !serverTickSyncPending) return;

            serverTickSyncPending = false;
            serverTickSyncElapsedSeconds = 0f;
            LogRetention("tick-dirty");
            MarkDirty();
        }

        /// <summary>
        /// Moves the temperature toward the stove-based target, sets the lit and hot flags,
        /// measures calendar hours since the last tick, and lets UpdateStewState advance the stew.
        /// It returns true if anything changed.
        /// </summary>
        private bool TickWithStove(BlockEntityEternalStewStove stove, float dt)
        {
            bool changed = false;

            float oldTemp = Stew.CurrentTempF;
            bool oldHot = Stew.IsHot;

            // The pot heats toward what the stove below it provides.
            float desiredTemp = DetermineDesiredTempC(stove);

            // Heats at 1.4 per second. It cools at 0.5 per second when the stove burns and the
            // target is 60, and at 0.85 otherwise. For example, going from 95 toward 60 on a 0.25
            // s tick gives a step of 0.125, so the next value is 94.875.
            float baseRate = Stew.CurrentTempF < desiredTemp ? 1.4f : (stove.IsBurning && desiredTemp == 60f ? 0.5f : 0.85f);
            // The 0.01 dead band stops endless small steps, and the Min/Max clamps keep a step
            // from passing the target.
            if (Math.Abs(Stew.CurrentTempF - desiredTemp) > 0.01f)
            {
                float step = baseRate * dt;
                if (Stew.CurrentTempF < desiredTemp)
                {
                    Stew.CurrentTempF = Math.Min(desiredTemp, Stew.CurrentTempF + step);
                }
                else
                {
                    Stew.CurrentTempF = Math.Max(desiredTemp, Stew.CurrentTempF - step);
                }
                changed = true;
            }

            Stew.TargetTempF = desiredTemp;
            Stew.IsLit = stove.IsBurning;
            // The simmer threshold is 94.9 and the keep-warm threshold is 59.9, each 0.1 below 95
            // and 60 so a value approaching in float steps still counts. IsHot follows the
            // keep-warm threshold, not the simmer one.
            bool hot = Stew.CurrentTempF >= 94.9f;
            bool keptWarm = Stew.CurrentTempF >= 59.9f;
            Stew.IsHot = keptWarm;
            if (Math.Abs(oldTemp - Stew.CurrentTempF) > 0.01f || oldHot != Stew.IsHot)
            {
                changed = true;
            }

            // Elapsed calendar hours, clamped at 0 if the clock goes backwards. A clock that was
            // never seeded is seeded now, giving 0 for this tick.
            double hours = Api?.World?.Calendar?.TotalHours ?? 0;
            if (lastCalendarHours < 0) lastCalendarHours = hours;
            float hoursElapsed = (float)Math.Max(0, hours - lastCalendarHours);
            lastCalendarHours = hours;

            bool stewNeedsTesselate = UpdateStewState(hot, keptWarm, dt, hoursElapsed, stove);
            if (stewNeedsTesselate)
            {
                changed = true;
            }
            return changed;
        }

        // No stove under the pot: the pot drifts toward ambient temperature.
        private bool TickStandalone(float dt)
        {
            // Same flow as TickWithStove, but the target comes from the lit flag alone and
            // UpdateStewState receives no stove, so simmer progress cannot advance.
            bool changed = false;

            float oldTemp = Stew.CurrentTempF;
            bool oldHot = Stew.IsHot;

            // The target is 95 when lit and 20 otherwise.
            float desiredTemp = Stew.IsLit ? 95f : 20f;
            float baseRate = Stew.CurrentTempF < desiredTemp ? 1.4f : 0.85f;
            if (Math.Abs(Stew.CurrentTempF - desiredTemp) > 0.01f)
            {
                float step = baseRate * dt;
                if (Stew.CurrentTempF < desiredTemp)
                {
                    Stew.CurrentTempF = Math.Min(desiredTemp, Stew.CurrentTempF + step);
                }
                else
                {
                    Stew.CurrentTempF = Math.Max(desiredTemp, Stew.CurrentTempF - step);
                }
                changed = true;
            }

            Stew.TargetTempF = desiredTemp;
            bool hot = Stew.CurrentTempF >= 94.9f;
            bool keptWarm = Stew.CurrentTempF >= 59.9f;
            Stew.IsHot = keptWarm;
            if (Math.Abs(Stew.CurrentTempF - oldTemp) > 0.01f || oldHot != Stew.IsHot)
            {
                changed = true;
            }

            double hours = Api?.World?.Calendar?.TotalHours ?? 0;
            if (lastCalendarHours < 0) lastCalendarHours = hours;
            float hoursElapsed = (float)Math.Max(0, hours - lastCalendarHours);
            lastCalendarHours = hours;

            bool stewNeedsTesselate = UpdateStewState(hot, keptWarm, dt, hoursElapsed, null);
            if (stewNeedsTesselate)
            {
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// The stove temperature is floored at 20. During the simmering stage the target is capped
        /// at 95. When the stove burns with fuel and the stew has cooked contents, the target is a
        /// fixed 60. Otherwise it is clamped to 20–95. For example, a stove at 300 with pending
        /// stacks gives 95; the same stove with only cooked contents gives 60; a stove at 10 gives
        /// 20.
        /// </summary>
        private float DetermineDesiredTempC(BlockEntityEternalStewStove stove)
        {
            float stoveTemp = stove?.CurrentTemperatureC ?? 20f;
            stoveTemp = Math.Max(20f, stoveTemp);

            if (IsSimmeringStage())
            {
                return Math.Min(95f, stoveTemp);
            }

            if (stove?.IsBurning == true && stove.HasFuel && Stew.HasCookedContents)
            {
                return 60f;
            }

            return Math.Max(20f, Math.Min(95f, stoveTemp));
        }

        /// <summary>
        /// atSimmer and atKeepWarm come from the 94.9 and 59.9 temperature tests. dt is tick
        /// seconds for simmer progress and hours is calendar time for aging. Several transitions
        /// can happen in one call: for example, a simmer can finish, cook its stacks and end the
        /// call as KeptWarm.
        /// </summary>
        private bool UpdateStewState(bool atSimmer, bool atKeepWarm, float dt, float hours, BlockEntityEternalStewStove stove)
        {
            bool changed = false;

            if (HasPendingIngredients)
            {
                // Progress only advances at simmer heat with a stove present. Otherwise the state
                // falls back to Raw and progress resets to 0, so losing heat mid-simmer restarts
                // the count.
                if (atSimmer && stove != null)
                {
                    if (Stew.RequiredSimmerTimeSeconds <= 0f)
                    {
                        Stew.RequiredSimmerTimeSeconds = BlockEternalStewPot.CalculateSimmerDurationFromStacks(pendingIngredients);
                    }
                    // For example, a requirement of 120 s reached in 0.25 s ticks takes 480 hot
                    // ticks. The Max(1, …) cap matches the floor shown in the block info.
                    Stew.SimmerTimeSeconds = Math.Min(Stew.SimmerTimeSeconds + dt, Math.Max(1f, Stew.RequiredSimmerTimeSeconds));
                    Stew.State = Stew.SimmerTimeSeconds >= Stew.RequiredSimmerTimeSeconds
                        ? EsStewState.Cooked
                        : EsStewState.Simmering;
                    if (Stew.State == EsStewState.Simmering || Stew.State == EsStewState.Cooked)
                    {
                        Stew.HasCookedOnce = true;
                    }

                    changed = true;
                    // Reaching Cooked moves the pending stacks into Stew through
                    // FinalizePendingIngredients.
                    if (Stew.State == EsStewState.Cooked && FinalizePendingIngredients(stove))
                    {
                        changed = true;
                    }
                }
                else
                {
                    if (Stew.State != EsStewState.Raw)
                    {
                        Stew.State = EsStewState.Raw;
                        changed = true;
                    }
                    Stew.SimmerTimeSeconds = 0f;
                }
            }
            else if (atSimmer && (Stew.State == EsStewState.Raw || Stew.State == EsStewState.Simmering))
            {
                EsStewState stoveState = Stew.State;
                Stew.State = Stew.HasCookedContents ? EsStewState.KeptWarm : EsStewState.Raw;
                if (Stew.State == EsStewState.KeptWarm)
                {
                    Stew.HasCookedOnce = true;
                }
                Stew.SimmerTimeSeconds = 0f;
                changed = changed || Stew.State != stoveState;
            }

            // A cooked batch moves straight on to being kept warm.
            if (Stew.State == EsStewState.Cooked && Stew.HasCookedContents)
            {
                Stew.State = EsStewState.KeptWarm;
                Stew.HasCookedOnce = true;
                changed = true;
            }

            // Rewarming a cooling stew resets cooling hours and the perish accumulator before the
            // kept-warm branch below runs.
            if (Stew.State == EsStewState.Cooling && Stew.HasCookedContents && atKeepWarm)
            {
                Stew.State = EsStewState.KeptWarm;
                Stew.CoolingHours = 0f;
                Stew.ResetPerishAccumulator();
                changed = true;
            }

            // While kept warm, warm age gains the elapsed calendar hours and cooling and perish
            // are reset. Dropping below keep-warm heat switches to Cooling.
            if (Stew.State == EsStewState.KeptWarm && Stew.HasCookedContents)
            {
                if (atKeepWarm)
                {
                    Stew.CoolingHours = 0f;
                    // WarmAgeHours only accumulates while the cooked stew is being kept warm.
                    Stew.WarmAgeHours += hours;
                    Stew.ResetPerishAccumulator();
                    changed = true;
                }
                else
                {
                    Stew.State = EsStewState.Cooling;
                    changed = true;
                }
            }
            else if (Stew.HasCookedContents && Stew.State == EsStewState.Cooling)
            {
                // Cooling time always builds up, but perish is applied only when there are
                // servings. The visual is marked dirty only when ApplyCoolingPerish reports a
                // change.
                Stew.CoolingHours += hours;
                if (Stew.HasServings && Stew.ApplyCoolingPerish(hours, Math.Max(0.1f, coolingPerishHours)))
                {
                    changed = true;
                    MarkStewVisualDirty();
                }
            }

            return changed;
        }

        /// <summary>
        /// Only ensures the lid renderer exists; no particles are spawned.
        /// </summary>
        private void ClientSimmerEffects(float dt)
        {
            if (Api == null || Api.Side != EnumAppSide.Client) return;

            // No simmer particles; only make sure the lid renderer exists.
            EnsureRenderer();
        }

        /// <summary>
        /// Adds the stew mesh on top of the block's own tesselation and returns the base result
        /// unchanged.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            bool rendered = base.OnTesselation(mesher, tesselator);

            MeshData stewMesh = GetOrCreateStewMesh();
            if (stewMesh != null)
            {
                mesher.AddMeshData(stewMesh);
            }

            return rendered;
        }

        /// <summary>
        /// Runs on the client only and returns the cached mesh unless it is dirty. Otherwise it
        /// builds a broth plane for broth-only pots, or a food-mix mesh from a visual descriptor,
        /// with a fallback if the builder returns null. Each result passes through
        /// FinalizeStewMesh.
        /// </summary>
        private MeshData GetOrCreateStewMesh()
        {
            if (Api == null || Api.Side != EnumAppSide.Client) return null;
            if (Stew == null) return null;
            if (!HasRenderableStew()) return null;
            if (!stewMeshDirty && this.stewMesh != null)
            {
                return this.stewMesh;
            }

            // capi and the builder are fetched here too, in case this runs before Initialize set
            // them.
            if (capi == null)
            {
                capi = Api as ICoreClientAPI;
            }

            if (mealMeshBuilder == null && capi != null)
            {
                mealMeshBuilder = capi.ModLoader.GetModSystem<EsMealMeshBuilder>(true);
            }

            if (mealMeshBuilder == null || capi == null)
            {
                return null;
            }

            if (IsBrothOnly())
            {
                MeshData brothMesh = TryBuildBrothMesh();
                if (brothMesh == null) return null;
                return FinalizeStewMesh(brothMesh);
            }

            if (Stew != null && Stew.BaseLiquidLitres > 0.0001f)
            {
                if (EsDebugFlags.LogDebug)
                {
                    capi?.World?.Logger.Notification("[EternalStew] Broth skipped: units={0} satiety={1} baseLiquid={2}",
                        Stew.TotalSolidContentUnits, Stew.TotalSatietyMass, Stew.BaseLiquidLitres);
                }
            }

            // The descriptor is told whether broth is present and whether the stew is rotten,
            // along with the visual stacks.
            ItemStack[] stacks = BuildVisualStacks();
            EsVisualDescriptor descriptor = EsVisualSelector.BuildDescriptor(stacks, Stew.BaseLiquidLitres > 0.0001f, Stew.IsRotten);
            if (!descriptor.HasRenderableContents)
            {
                // With an empty stack array, TryBuildFallbackMesh returns null and
                // FinalizeStewMesh passes null through, so no stew mesh is added.
                return FinalizeStewMesh(TryBuildFallbackMesh(Array.Empty<ItemStack>(), out _));
            }

            if (EsDebugFlags.LogDebug)
            {
                capi?.World?.Logger.Notification("[EternalStew] Pot visual descriptor layout={0} stacks={1}",
                    descriptor.Layout,
                    string.Join(";", stacks.Select(s => s?.Collectible?.Code?.ToShortString() ?? "(null)")));
            }

            MeshData generated = mealMeshBuilder.GenFoodMixMesh(descriptor);
            if (generated == null)
            {
                if (EsDebugFlags.LogDebug)
                {
                    capi?.World?.Logger.Notification("[EternalStew] Stew mesh skipped: ES mesh builder returned null. stacks={0}, layout={1}",
                        stacks.Length,
                        descriptor.Layout);
                }
                // A fallback taken from the broth slab reports skipTransform, because that slab
                // already has its own scale and height.
                MeshData generatedFallback = TryBuildFallbackMesh(stacks, out bool fallbackSkipTransform);
                if (generatedFallback == null) return null;
                if (!fallbackSkipTransform)
                {
                    TransformStewMesh(generatedFallback, CalculateFillRatio());
                }
                return FinalizeStewMesh(generatedFallback);
            }

            // The food-mix mesh is stretched and lifted to fit the fill level before finalizing.
            TransformStewMesh(generated, CalculateFillRatio());
            return FinalizeStewMesh(generated);
        }

        /// <summary>
        /// The surface lift grows linearly with fill, from 0.05 when empty to 0.26 when full; for
        /// example, a fill of 0.5 gives 0.155.
        /// </summary>
        private (float uniformScale, float surfaceBoost, float yOffset) GetStewSurfaceTransform(float fillRatio)
        {
            const float defaultSurfaceScale = 0.8727273f; // 1.6 / 1.8333334f
            const float contentsYOffset = -0.02f; // Standard downward nudge so content stays within the pot lip
            float surfaceBoost = GameMath.Lerp(0.05f, 0.26f, fillRatio);
            return (defaultSurfaceScale, surfaceBoost, contentsYOffset);
        }

        /// <summary>
        /// The liquid rise grows linearly with fill, from 0.02 to 0.22; for example, a fill of 0.5
        /// gives 0.12.
        /// </summary>
        private (float uniformScale, float liquidRise, float yOffset) GetWaterSurfaceTransform(float fillRatio)
        {
            const float defaultSurfaceScale = 0.90909094f; // 1.0 / 1.1f
            const float contentsYOffset = 0.02f; // Standard upward nudge keeping liquid visible
            
            float liquidRise = GameMath.Lerp(0.02f, 0.22f, fillRatio);
            return (defaultSurfaceScale, liquidRise, contentsYOffset);
        }

        /// <summary>
        /// A rotten stew always renders. Otherwise there must be servings or more than 0.0001
        /// litres of broth.
        /// </summary>
        private bool HasRenderableStew()
        {
            if (Stew == null) return false;
            if (Stew.IsRotten) return true;
            if (Stew.HasServings) return true;
            return Stew.BaseLiquidLitres > 0.0001f;
        }

        /// <summary>
        /// True only when there is broth, no servings, no pending stacks and the stew is not
        /// rotten.
        /// </summary>
        private bool IsBrothOnly()
        {
            if (Stew == null) return false;
            if (Stew.IsRotten) return false;
            bool hasBase = Stew.BaseLiquidLitres > 0.0001f;
            return hasBase && !Stew.HasServings && !HasPendingIngredients;
        }

        /// <summary>
        /// Prefers clones of Stew.VisualIngredients, with a stack size of at least 1 and resolved
        /// against the world. If none are usable and there is broth, it falls back to one raw red
        /// meat stack, or poultry if red meat is missing. Without broth it returns an empty array.
        /// </summary>
        private ItemStack[] BuildVisualStacks()
        {
            if (Stew?.VisualIngredients != null && Stew.VisualIngredients.Length > 0)
            {
                List<ItemStack> visualStacks = new List<ItemStack>(Stew.VisualIngredients.Length);
                if (EsDebugFlags.LogDebug)
                {
                    capi?.World?.Logger.Notification("[EternalStew] Stew mesh building from VisualIngredients len={0}",
                        Stew.VisualIngredients.Length);
                }

                for (int i = 0; i < Stew.VisualIngredients.Length; i++)
                {
                    var src = Stew.VisualIngredients[i];
                    if (src == null) continue;
                    var clone = src.Clone();
                    if (clone.StackSize <= 0) clone.StackSize = 1;
                    clone.ResolveBlockOrItem(Api?.World);
                    visualStacks.Add(clone);
                    if (EsDebugFlags.LogDebug && i < 3)
                    {
                        capi?.World?.Logger.Notification("[EternalStew]  part#{0} code={1} stack={2}",
                            i,
                            clone.Collectible?.Code?.ToShortString() ?? "(null)",
                            clone.StackSize);
                    }
                }

                if (visualStacks.Count > 0)
                {
                    return visualStacks.ToArray();
                }
            }

            if (Stew == null || Stew.BaseLiquidLitres <= 0.0001f)
            {
                if (EsDebugFlags.LogDebug)
                {
                    capi?.World?.Logger.Notification("[EternalStew] Stew mesh skipped: no serving contents and no broth.");
                }

                return Array.Empty<ItemStack>();
            }

            Item fallbackMeat = Api?.World?.GetItem(new AssetLocation("game:redmeat-raw"))
                ?? Api?.World?.GetItem(new AssetLocation("game:poultry-raw"));
            if (fallbackMeat == null)
            {
                if (EsDebugFlags.LogDebug)
                {
                    capi?.World?.Logger.Notification("[EternalStew] Stew mesh skipped: no fallback ingredient available.");
                }

                return Array.Empty<ItemStack>();
            }

            return new[] { new ItemStack(fallbackMeat, 1) };
        }

        /// <summary>
        /// Uses the same stacks as the pot's own mesh. With a null Stew, the lifted comparison on
        /// the litres is false and rotten defaults to false.
        /// </summary>
        public EsVisualDescriptor GetVisualDescriptorForExport()
        {
            ItemStack[] stacks = BuildVisualStacks();
            return EsVisualSelector.BuildDescriptor(stacks, Stew?.BaseLiquidLitres > 0.0001f, Stew?.IsRotten ?? false);
        }

        /// <summary>
        /// The fill fraction is the larger of broth litres over 10 and solid units times 0.078125
        /// over 10, clamped to 0.05–0.95. For example, 6 litres and 64 units give max(0.6, 0.5) =
        /// 0.6.
        /// </summary>
        private float CalculateFillRatio()
        {
            float capacity = Math.Max(0.0001f, 10f);
            float serveableLiters = Math.Max(0f, Stew.BaseLiquidLitres);
            float solidLiters = Stew.TotalSolidContentUnits * 0.078125f / capacity;
            float ratio = Math.Max(serveableLiters / capacity, solidLiters);

            // Keep a minimal visible surface whenever there is something in the pot.
            if (ratio <= 0f && (Stew.HasServings || Stew.HasBaseLiquid))
            {
                // A pot with contents but a computed ratio of 0 still shows a surface at 0.08. An
                // empty pot ends at the clamp floor of 0.05.
                ratio = 0.08f;
            }

            return GameMath.Clamp(ratio, 0.05f, 0.95f);
        }

        /// <summary>
        /// When the lid shows and there is no lid renderer, the lid mesh itself is returned in
        /// place of the contents. When a renderer exists, null is returned so nothing is baked into
        /// the chunk. Otherwise the mesh is cached and the dirty flag is cleared.
        /// </summary>
        private MeshData FinalizeStewMesh(MeshData mesh)
        {
            if (mesh == null) return null;
            if (ShouldShowLid())
            {
                if (lidRenderer == null)
                {
                    return GetLidMesh();
                }

                stewMesh = null;
                stewMeshDirty = false;
                return null;
            }
            AttachLidIfNeeded(mesh);
            stewMesh = mesh;
            stewMeshDirty = false;
            return stewMesh;
        }

        /// <summary>
        /// Widens the mesh in X and Z around the block centre by about 2.66, which is 0.8727 times
        /// 3.05, leaves Y unchanged and lifts it. For example, a fill of 0.5 lifts by -0.02 + 0.155
        /// = 0.135.
        /// </summary>
        private void TransformStewMesh(MeshData mesh, float fillRatio)
        {
            if (mesh == null) return;

            var (uniformScale, boost, yOffset) = GetStewSurfaceTransform(fillRatio);
            float xzScale = uniformScale * 3.05f;
            mesh.Scale(new Vec3f(0.5f, 0.0f, 0.5f), xzScale, 1f, xzScale);
            mesh.Translate(0f, yOffset + boost, 0f);
        }

        private void AttachLidIfNeeded(MeshData mesh)
        {
            if (mesh == null) return;
            if (!ShouldShowLid()) return;
            MeshData lid = GetLidMesh();
            if (lid == null) return;

            // Do not translate here: the lid model already matches the pot block model.
            mesh.AddMeshData(lid.Clone());
        }

        /// <summary>
        /// The lid shows only while there is something in the pot, pending or served, and the state
        /// is Raw or Simmering. A kept-warm pot therefore has no lid.
        /// </summary>
        internal bool ShouldShowLid()
        {
            return (HasPendingIngredients || (Stew?.HasServings ?? false)) && Stew != null && (Stew.State == EsStewState.Raw || Stew.State == EsStewState.Simmering);
        }

        /// <summary>
        /// Loads and tesselates the lid shape once with the block's rotation, then always returns a
        /// clone. A missing shape returns null and is tried again on the next call, because nothing
        /// is cached in that case.
        /// </summary>
        internal MeshData GetLidMesh()
        {
            if (capi == null) return null;
            if (lidMeshCached != null) return lidMeshCached.Clone();
            var loc = lidShapeLoc.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            var shape = Shape.TryGet(capi, loc);
            if (shape == null) return null;

            var tesselator = capi.Tesselator;
            var blockRotation = Block?.Shape?.RotateXYZCopy ?? new Vec3f();
            tesselator.TesselateShape(Block, shape, out MeshData lid, blockRotation);
            lidMeshCached = lid;
            return lid?.Clone();
        }

        /// <summary>
        /// Uses the first non-null stack. Only block stacks have a default block mesh; item stacks
        /// fall through to the broth slab and set skipTransform.
        /// </summary>
        private MeshData TryBuildFallbackMesh(ItemStack[] stacks, out bool skipTransform)
        {
            skipTransform = false;
            if (capi == null || stacks == null || stacks.Length == 0) return null;
            ItemStack stack = stacks.FirstOrDefault(s => s != null);
            if (stack == null) return null;

            MeshData sourceMesh = null;
            if (stack.Block != null)
            {
                sourceMesh = capi.TesselatorManager.GetDefaultBlockMesh(stack.Block);
            }

            if (sourceMesh == null)
            {
                // When visuals are unavailable, do not draw a placeholder ingredient;
                // use the water-shaped broth slab instead.
                MeshData slab = TryBuildBrothMesh();
                if (slab != null)
                {
                    skipTransform = true;
                    if (EsDebugFlags.LogDebug)
                    {
                        capi.World.Logger.Notification("[EternalStew] Fallback stew slab used.");
                    }
                }
                return slab;
            }

            MeshData mesh = sourceMesh.Clone();
            // The block mesh is flattened to 0.8 × 0.2 × 0.8 around the bottom centre and raised
            // 0.08 so it sits inside the pot.
            mesh.Scale(new Vec3f(0.5f, 0.0f, 0.5f), 0.8f, 0.2f, 0.8f);
            mesh.Translate(0f, 0.08f, 0f);

            if (EsDebugFlags.LogDebug)
            {
                capi.World.Logger.Notification("[EternalStew] Fallback stew mesh used (default block mesh).");
            }

            return mesh;
        }

        // Liquid/dissolved content renders as a simple water-plane surface: the pot's
        // shared water-shaped "contents" mesh tinted/textured from the dominant
        // ingredient's own ContainerTextureSource.
        private MeshData TryBuildBrothMesh()
        {
            // Tesselates the pot's contents shape with a texture taken from the dominant broth
            // source when that texture asset exists, and otherwise with the default broth texture
            // and no glow. It then scales, lifts and marks the mesh for the liquid pass.
            if (capi == null) return null;

            var loc = contentsShapeLoc.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            // The contents shape is parsed once per pot and reused.
            if (contentsShape == null)
            {
                // A shape that fails to load stays null, so it is tried again on the next call.
                contentsShape = Shape.TryGet(capi, loc);
            }
            Shape shape = contentsShape;
            if (shape == null) return null;

            ItemStack source = Stew?.BrothMixture?.GetDominantSourceStack();
            source?.ResolveBlockOrItem(capi!.World);
            WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(source);
            bool useDefaultTexture = props?.Texture == null || !HasTextureAsset(props.Texture);
            CompositeTexture texture = useDefaultTexture
                ? new CompositeTexture(EsBrothVisuals.DefaultTexture.Clone())
                : props.Texture.Clone();
            int glow = useDefaultTexture ? 0 : props.GlowLevel;

            // The ContainerTextureSource needs a stack, so a missing source is replaced by one
            // water portion. Without that item the build gives up.
            if (source == null)
            {
                Item fallback = capi.World.GetItem(new AssetLocation("game:waterportion"));
                if (fallback == null) return null;
                source = new ItemStack(fallback, 1);
            }

            float fillRatio = CalculateFillRatio();
            float itemsPerLitre = props != null && props.ItemsPerLitre > 0 ? props.ItemsPerLitre : 1f;
            // For example, a fill of 0.6 with 100 items per litre sets the size to ceil(600) =
            // 600; the result is at least 1.
            source.StackSize = Math.Max(1, (int)Math.Ceiling(fillRatio * itemsPerLitre * 10f));

            MeshData mesh;
            var blockRotation = new Vec3f(
                Block?.Shape?.rotateX ?? 0f,
                Block?.Shape?.rotateY ?? 0f,
                Block?.Shape?.rotateZ ?? 0f
            );
            try
            {
                // If tesselating with the source's own texture throws, it is tried once more with
                // the default texture. A failure with the default texture is logged and returns
                // null.
                capi.Tesselator.TesselateShape("eternalstewpot-contents", shape, out mesh, new ContainerTextureSource(capi, source, texture), blockRotation, glow);
            }
            catch (Exception ex)
            {
                if (useDefaultTexture)
                {
                    capi.World.Logger.Warning("[EternalStew] Could not build the default broth-only surface: {0}", ex.Message);
                    return null;
                }

                texture = new CompositeTexture(EsBrothVisuals.DefaultTexture.Clone());
                glow = 0;
                capi.Tesselator.TesselateShape("eternalstewpot-contents", shape, out mesh, new ContainerTextureSource(capi, source, texture), blockRotation, glow);
                useDefaultTexture = true;
            }

            var (surfaceScale, _, contentsYOffset) = GetWaterSurfaceTransform(fillRatio);
            // The fill ratio never exceeds 0.95, so the Min picks the fill-scaled value. For
            // example, a fill of 0.5 with a maximum of 0.35 gives 0.02 + 0.175 = 0.195.
            float yTranslate = contentsYOffset + Math.Min(liquidMaxYTranslate, fillRatio * liquidMaxYTranslate);
            mesh.Scale(new Vec3f(0.5f, 0.0f, 0.5f), surfaceScale, 1f, surfaceScale);

            // Sets every fourth byte, the alpha channel of each RGBA colour, to 255 so the surface
            // is fully opaque.
            if (mesh.Rgba != null)
            {
                for (int i = 3; i < mesh.Rgba.Length; i += 4) mesh.Rgba[i] = 255;
            }
            // One render-pass entry per quad of four vertices, each set to the liquid pass.
            int quadCount = mesh.VerticesCount / 4;
            if (quadCount > 0)
            {
                mesh.RenderPassesAndExtraBits = new short[quadCount];
                for (int i = 0; i < quadCount; i++) mesh.RenderPassesAndExtraBits[i] = (short)EnumChunkRenderPass.Liquid;
            }

            mesh.Translate(0f, yTranslate, 0f);

            if (EsDebugFlags.LogDebug)
            {
                capi.World.Logger.Notification("[EternalStew] Broth plane mesh built (fillRatio={0:0.###}, source={1}, defaultTexture={2})",
                    fillRatio,
                    source.Collectible?.Code?.ToShortString() ?? "(missing)",
                    useDefaultTexture);
            }

            return mesh;
        }

        /// <summary>
        /// For a wildcard base path, drops the trailing character and checks whether any texture in
        /// that category matches. Otherwise it checks the exact textures/….png asset.
        /// </summary>
        private bool HasTextureAsset(CompositeTexture texture)
        {
            if (capi?.Assets == null || texture?.Base == null) return false;

            if (texture.Base.EndsWithWildCard)
            {
                string wildPath = texture.Base.Path.Substring(0, texture.Base.Path.Length - 1);
                return capi.Assets.GetManyInCategory("textures", wildPath, texture.Base.Domain, false).Count > 0;
            }

            AssetLocation textureLoc = texture.Base.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png");
            return capi.Assets.Exists(textureLoc);
        }

        /// <summary>
        /// Any pending stack counts as the simmering stage, whatever the state.
        /// </summary>
        private bool IsSimmeringStage()
        {
            if (Stew == null) return false;
            if (HasPendingIngredients) return true;
            return Stew.State == EsStewState.Raw || Stew.State == EsStewState.Simmering;
        }

        private bool IsKeptWarmStage()
        {
            if (Stew == null) return false;
            return !HasPendingIngredients && Stew.State == EsStewState.KeptWarm && Stew.HasCookedContents;
        }

        /// <summary>
        /// Uses the keep-warm multiplier only for a kept-warm stew with cooked contents and nothing
        /// pending. Every other case, including an empty pot, uses the simmer multiplier (defaults
        /// 0.125 and 0.25).
        /// </summary>
        internal float GetBurnRateMultiplier()
        {
            float simmerRate = EsConfig.Current?.SimmerBurnRateMult ?? 0.25f;
            float keepWarmRate = EsConfig.Current?.KeepWarmBurnRateMult ?? 0.125f;
            return IsKeptWarmStage() ? keepWarmRate : simmerRate;
        }

        /// <summary>
        /// Creates and registers at most one renderer per pot, in the opaque stage.
        /// </summary>
        private void EnsureRenderer()
        {
            if (capi == null || lidRenderer != null) return;
            lidRenderer = new EternalStewPotRenderer(capi, this);
            capi.Event.RegisterRenderer(lidRenderer, EnumRenderStage.Opaque, "eternalstewpotlid");
        }

        /// <summary>
        /// Unregisters before disposing and then clears the field, so EnsureRenderer can create a
        /// new renderer later.
        /// </summary>
        private void DisposeRenderer()
        {
            if (lidRenderer == null) return;
            capi?.Event?.UnregisterRenderer(lidRenderer, EnumRenderStage.Opaque);
            lidRenderer.Dispose();
            lidRenderer = null;
        }
    }
}
