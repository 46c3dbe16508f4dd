/*
 * Block entity for a filled hive: on the server it plants its assigned flower on nearby farmland
 * or still water, and on the client it shows bee particles and, optionally, a text overlay. Each
 * server tick re-checks temperature and greenhouse status, stores them as strings for the info
 * panel, and turns elapsed in-game hours into whole one-hour checks. Each check has a chance
 * scaled by month length and soil fertility. SetFlowerType sets the flower code, which is saved
 * with the timestamp and the status strings in the tree attributes. The renderer is registered in
 * Initialize and removed when the block is removed or unloaded.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace evrevo.src.flowergrowth
{
    // ============================================================================
    // CONDITION C: BACKGROUND HIVE LOGIC (NO RENDER STAGE)
    // ============================================================================
    public class backgroundprophivefilled : BlockEntity
    {
        /// <summary>
        /// A value of 0 means no timestamp yet; the next tick that reaches the timing code replaces
        /// it with the current time.
        /// </summary>
        private double lastUpdateTotalHours = 0;
        /// <summary>
        /// Carries the fraction of an hour left over between ticks, so partial hours add up to
        /// whole checks.
        /// </summary>
        private double accumulatedHours = 0;

        // Scanning Matrix Settings
        private static readonly int Range = 3;
        /// <summary>
        /// Range 3 gives a 7x7 area of columns around the hive, without its own column.
        /// </summary>
        private static readonly double CheckIntervalHours = 1.0;
        public const double minTempC = 0;
        private const double minTempF = 32;

        /// <summary>
        /// Empty or null means no flower has been assigned, and OnGameTick then plants nothing.
        /// </summary>
        public string flowerType = "";
        public string growable;
        public string greenHouse;
        private RoomRegistry roomRegistry;
        private Room room;
        private ICoreServerAPI sapi;

        /// <summary>
        /// Read when the instance is built, so evrevoModSystem.config must already be loaded by the
        /// mod system's StartPre.
        /// </summary>
        public bool HiveGUI = evrevoModSystem.config.HiveGUI;

        private prophiveRenderer textRenderer;
        public static SimpleParticleProperties BeeParticles;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            if (HiveGUI && api.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // Removes any renderer left from an earlier Initialize, so the same hive never
                    // has two overlays drawn.
                    UnregisterRenderer(capi);

                    textRenderer = new prophiveRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }

            if (api.Side.IsServer())
            {
                roomRegistry = (api as ICoreServerAPI).ModLoader.GetModSystem<RoomRegistry>(true);
            }

            if (api.Side == EnumAppSide.Client)
            {
                // Particles are shown on the client only, every 2000 ms.
                RegisterGameTickListener(SpawnBeeParticles, 2000);
            }

            if (api == null)
                Console.WriteLine("SELTETIA-Flowergrowth: api is null in Initialize method.");

            // On the client this cast gives null and the method returns, so OnGameTick is
            // registered only on the server.
            sapi = api as ICoreServerAPI;
            if (sapi == null)
            {
                Console.WriteLine("SELTETIA-Flowergrowth: sapi is null in Initialize method.");
                return;
            }

            RegisterGameTickListener(OnGameTick, 2000);
        }

        // Shared helper method to handle clean renderer disposal
        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            // Unregisters before disposing, so the render loop never draws a disposed renderer.
            if (textRenderer != null)
            {
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }

        public backgroundprophivefilled() { }

        /// <summary>
        /// Sets only sapi; Api and Pos stay unset until Initialize runs.
        /// </summary>
        public backgroundprophivefilled(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        // ========================================================================
        // SERVER TASKS
        // ========================================================================
        private void OnGameTick(float dt)
        {
            // Evaluates environment before the side check, so the status strings are always up to date when saved
            bool tempcheck = IsTempCheck(Pos);
            // Either a temperature at or above 0 or a greenhouse room is enough for growth.
            bool highcheck = IsGreenhouseCheck(Pos);
            bool hasCoreConditions = tempcheck || highcheck;

            // Kept as strings because they are saved in the tree attributes and printed directly
            // by GetBlockInfo.
            growable = hasCoreConditions ? "True" : "False";
            greenHouse = highcheck ? "True" : "False";

            if (!hasCoreConditions) lastUpdateTotalHours = Api.World.Calendar.TotalHours;
            if (Api.Side.IsClient() || !hasCoreConditions || string.IsNullOrWhiteSpace(flowerType)) return;

            double currentTotalHours = Api.World.Calendar.TotalHours;
            // Time spent with the conditions unmet is skipped rather than caught up, because the
            // stamp is moved forward on every tick where the conditions are unmet.
            if (lastUpdateTotalHours == 0) lastUpdateTotalHours = currentTotalHours;

            // Example: 3.4 hours since the last tick gives 3 checks, and 0.4 hours is kept in
            // accumulatedHours.
            double hoursPassed = currentTotalHours - lastUpdateTotalHours;
            lastUpdateTotalHours = currentTotalHours;
            accumulatedHours += hoursPassed;

            int checksToRun = (int)(accumulatedHours / CheckIntervalHours);
            if (checksToRun <= 0) return;

            accumulatedHours -= (checksToRun * CheckIntervalHours);

            // The spots are scanned again for every check, because a flower planted in the
            // previous check takes one spot away.
            for (int i = 0; i < checksToRun; i++)
            {
                var validSpots = GetValidSpawnSpot();
                // With no free spot left, the remaining checks are dropped, not saved for later.
                if (validSpots.Count == 0) break;

                double averageFertility = validSpots.Average(s => s.fertilityMultiplier);
                double chancePerCheck = GetDynamicChancePerCheck(validSpots.Count, averageFertility);

                if (Api.World.Rand.NextDouble() <= chancePerCheck)
                {
                    var chosenSpot = validSpots[Api.World.Rand.Next(validSpots.Count)];
                    Block flowerBlock = Api.World.GetBlock(new AssetLocation(flowerType));
                    if (flowerBlock != null)
                    {
                        // The flower is placed at a random free spot, so each spot has the same
                        // chance of being picked.
                        Api.World.BlockAccessor.SetBlock(flowerBlock.BlockId, chosenSpot.pos);
                        MarkDirty(false);
                    }
                }
            }
        }

        /// <summary>
        /// The chance is the base rate of 48 per month, spread over the hours in a month and
        /// multiplied by fertility. With 9 days per month (216 hours), that is about 0.222 per
        /// check at fertility 1.0, 0.022 at 0.1 and 0.556 at 2.5. The result is then clamped to the
        /// range 0.01 to 1.0.
        /// </summary>
        private double GetDynamicChancePerCheck(int emptySpots, double fertilityMultiplier)
        {
            if (Api?.World?.Calendar == null || emptySpots <= 0) return 0;

            double totalHoursInMonth = Api.World.Calendar.DaysPerMonth * 24.0;

             double baseChancePerMonth = 48.0;

            return Math.Clamp((baseChancePerMonth / totalHoursInMonth) * fertilityMultiplier, 0.01, 1.0);
        }

        private List<(BlockPos pos, double fertilityMultiplier)> GetValidSpawnSpot()
        {
            var spots = new List<(BlockPos, double)>();
            // The registries are matched against the lowercased code, so a code with different
            // casing still matches.
            string lowercasePath = flowerType.ToLowerInvariant();

            // Verify both Guaranteed Aquatic and Standard Dry Flower status
            bool isStandardFlower = flowerregistry.AllowedFlowers.Contains(lowercasePath);
            bool isAquaticFlowerType = aquaticregistry.AquaticFlowers.Contains(lowercasePath);

            // A flower in neither registry never gets spots, so setting such a type turns off
            // spawning.
            if (!isStandardFlower && !isAquaticFlowerType) return spots;

            var block = Api.World.GetBlock(new AssetLocation(flowerType));
            if (block == null) return spots;

            // For each column, bases from 2 below to 1 above the hive are checked, and the flower
            // goes one block above the base. One column can therefore give several spots at
            // different heights.
            for (int x = -Range; x <= Range; x++)
            {
                for (int z = -Range; z <= Range; z++)
                {
                    if (x == 0 && z == 0) continue;

                    for (int y = -2; y <= 1; y++)
                    {
                        BlockPos basePos = Pos.AddCopy(x, y, z);
                        Block baseBlock = Api.World.BlockAccessor.GetBlock(basePos);
                        if (baseBlock?.Code == null) continue;

                        BlockPos spawnPos = basePos.UpCopy(1);
                        Block existingBlock = Api.World.BlockAccessor.GetBlock(spawnPos);
                        string basePath = baseBlock.Code.Path.ToLowerInvariant();

                        // Standard Growth Check: Has farmland directly beneath and space above
                        if (isStandardFlower && basePath.StartsWith("farmland") && existingBlock.IsReplacableBy(block))
                        {
                            double multiplier = GetSoilFertilityMultiplier(baseBlock);
                            spots.Add((spawnPos, multiplier));
                        }
                        // Aquatic Spawning: Target the surface of still water as the anchor
                        else if (isAquaticFlowerType && basePath == "water-still-7" && existingBlock.IsReplacableBy(block))
                        {
                            // Aquatic plants default to optimal regeneration speeds in water
                            spots.Add((spawnPos, 1.0));
                        }
                    }
                }
            }
            // Each entry pairs the spawn position with its fertility multiplier, which OnGameTick
            // averages.
            return spots;
        }

        /// <summary>
        /// Substring order matters: "verylow" also contains "low", so it is tested first. Paths
        /// that match none of the words get the neutral 1.0.
        /// </summary>
        private double GetSoilFertilityMultiplier(Block baseBlock)
        {
            if (baseBlock?.Code == null) return 1.0;
            string path = baseBlock.Code.Path.ToLowerInvariant();

            if (path.Contains("verylow")) return 0.1;
            if (path.Contains("low")) return 0.5;
            if (path.Contains("medium")) return 1.0;
            if (path.Contains("compost")) return 1.5;
            if (path.Contains("high")) return 2.5;

            return 1.0;
        }

        // ========================================================================
        // DATA TRANSMISSION & VISUALS
        // ========================================================================
        public void SetFlowerType(string type)
        {
            flowerType = type;
            // Resets the clock so time before a flower was chosen does not count. If Api is null
            // the stamp becomes 0, and the first tick sets it to the current time.
            lastUpdateTotalHours = Api?.World.Calendar.TotalHours ?? 0;

            // Passes true so the block is redrawn and the new flower type reaches clients.
            MarkDirty(true);

            Api?.Logger?.Debug("SELTETIA-ExpandedGrowth: [DEBUG] SetFlowerType was called! New type: " + flowerType);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("flowerType", flowerType);
            tree.SetDouble("lastUpdateTotalHours", lastUpdateTotalHours);
            tree.SetString("growable", growable);
            tree.SetString("greenHouse", greenHouse);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // GetString gives null when the key is missing. OnGameTick's null-or-whitespace check
            // then keeps such a hive idle.
            flowerType = tree.GetString("flowerType");
            lastUpdateTotalHours = tree.GetDouble("lastUpdateTotalHours");
            growable = tree.GetString("growable");
            greenHouse = tree.GetString("greenHouse");
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Flower Type: " + flowerregistry.PrettyFlowerName(flowerType));
            // minTempF is only shown here. IsTempCheck compares against a literal 0, which matches
            // minTempC.
            dsc.AppendLine("Minimum Grow Temp: " + minTempC + "c (" + minTempF + "f)");
            dsc.AppendLine("Growable: " + growable);
            dsc.AppendLine("Greenhouse: " + greenHouse);
        }

        private void SpawnBeeParticles(float dt)
        {
            // 1. First Condition: Check if temperature is at or above 0
            if (!IsTempCheck(Pos)) return;

            // 2. Second Condition: Check if it's daytime by calculating daylight strength
            float dayLight = Api.World.Calendar.GetDayLightStrength((int)Pos.X, (int)Pos.Z);

            // Keep this check so particles only emit during the morning and daytime, 
            // stopping immediately when dark.
            if (Api.World.Rand.NextDouble() > (2f * dayLight - 0.5)) return;

            // The random draw chooses between two movements: bees leave the hive center in a
            // random direction (up to ±1.5 on each horizontal axis and ±0.5 vertically), or they
            // start up to 2.5 blocks away horizontally and 1 block vertically and fly toward the
            // center.
            Random rand = Api.World.Rand;
            Vec3d minPos = new Vec3d();
            Vec3d maxPos = new Vec3d();
            Vec3f posVelocity = new Vec3f();

            if (rand.NextDouble() > 0.5)
            {
                minPos.Set(Pos.X + 0.5f, Pos.Y + 0.5f, Pos.Z + 0.5f);
                posVelocity.Set((float)rand.NextDouble() * 3.0f - 1.5f, (float)rand.NextDouble() * 1.0f - 0.5f, (float)rand.NextDouble() * 3.0f - 1.5f);
            }
            else
            {
                minPos.Set(Pos.X + rand.NextDouble() * 5.0 - 2.5, Pos.Y + rand.NextDouble() * 2.0 - 1.0, Pos.Z + rand.NextDouble() * 5.0 - 2.5);
                maxPos.Set(Pos.X + 0.5f, Pos.Y + 0.5f, Pos.Z + 0.5f);
                // The velocity is half the offset toward the hive center, so an incoming bee heads
                // straight at the hive.
                posVelocity.Set((float)(maxPos.X - minPos.X), (float)(maxPos.Y - minPos.Y), (float)(maxPos.Z - minPos.Z));
                posVelocity /= 2.0f;
            }

            // BeeParticles is static and shared by every hive, so its position and velocity are
            // overwritten just before each spawn.
            BeeParticles.MinPos = minPos;
            BeeParticles.MinVelocity = posVelocity;
            BeeParticles.WithTerrainCollision = true;
            Api.World.SpawnParticles(BeeParticles);
        }

        private bool IsTempCheck(BlockPos pos)
        {
            // Uses current weather values, not yearly averages, so a cold night can stop growth
            // and particles.
            return Api.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues).Temperature >= 0;
        }

        private bool IsGreenhouseCheck(BlockPos pos)
        {
            // Saved in the room field. A greenhouse is a room with at least one skylight and no
            // exits.
            room = roomRegistry.GetRoomForPosition(pos);
            if (room.SkylightCount > 0 && room.ExitCount == 0) return true;
            return false;
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // On the server this cast gives null, since only the client ever creates a renderer.
            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }

        static backgroundprophivefilled()
        {
            // Shared properties for all hives: 1 to 10 particles with a lifetime of 1, no gravity
            // and size 0.5.
            BeeParticles = new SimpleParticleProperties(
                1, 10,
                ColorUtil.ToRgba(255, 215, 156, 65),
                new Vec3d(), new Vec3d(),
                new Vec3f(0f, 0f, 0f), new Vec3f(0f, 0f, 0f),
                1f, 0f, 0.5f, 0.5f
            );

            // Adds random changes to the set velocity, so the bee paths wobble.
            BeeParticles.RandomVelocityChange = true;
        }
    }
}
