/*
 * Block entity for a mushroom trough that stores a soil and a spore, times growth against the
 * world calendar, and swaps in a grown block when that time has passed. SetSoil sets the base
 * growth length from the soil, scaled by month length. SetSpore or SetGrowthDays then stamps start
 * and final days from that length. On the server a tick every 2 seconds recomputes elapsed days
 * and a cellar reduction from the room above the trough. When a "-spored" block reaches its
 * effective final day, it is exchanged for a "wtroughgrown" or "gtroughgrown" block. All of this
 * state is saved and synced through tree attributes. The block code suffix selects the HUD text,
 * and the stored soil drops as a block when the trough is broken.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace galvolor.src.troughs
{
    public class troughsBE : BlockEntity
    {
        /// <summary>
        /// Base growth days per soil code before calendar scaling. Lower fertility gives a longer
        /// growth time.
        /// </summary>
        public static readonly Dictionary<string, int> SoilGrowthDays = new Dictionary<string, int>
        {
            { "soil-verylow-none", 45 },
            { "soil-low-none", 35 },
            { "soil-medium-none", 25 },
            { "soil-compost-none", 15 },
            { "soil-high-none", 10 }
        };

        /// <summary>
        /// HUD names for soil codes. A code not listed leaves soilTypeFinal unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> SoilTypeFinal = new Dictionary<string, string>
        {
            { "soil-verylow-none", "Barren Fertility Soil" },
            { "soil-low-none", "Low Fertility Soil" },
            { "soil-medium-none", "Medium Fertility Soil" },
            { "soil-compost-none", "High Fertility Soil" },
            { "soil-high-none", "Terra Fertility Soil" }
        };

        /// <summary>
        /// HUD names for spore codes. A code not listed leaves sporeTypeFinal unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> SporeTypeFinal = new Dictionary<string, string>
        {
            {"mushroomspores-almondmushroom","Almond Mushroom Spores"},
            {"mushroomspores-bitterbolete","Bitter Bolete Spores"},
            {"mushroomspores-blacktrumpet","Black Trumpet Spores"},
            {"mushroomspores-chanterelle","Chanterelle Spores"},
            {"mushroomspores-commonmorel","Commonmorel Spores"},
            {"mushroomspores-deathcap","Deathcap Spores"},
            {"mushroomspores-devilstooth","Devils Tooth Spores"},
            {"mushroomspores-devilbolete","Devil Bolete Spores"},
            {"mushroomspores-earthball","Earthball Spores"},
            {"mushroomspores-elfinsaddle","Elfinsaddle Spores"},
            {"mushroomspores-fieldmushroom","Field Mushroom Spores"},
            {"mushroomspores-flyagaric","Flyagaric Spores"},
            {"mushroomspores-greencrackedrussula","Green Cracked Russula Spores"},
            {"mushroomspores-indigomilkcap","Indigo Milkcap Spores"},
            {"mushroomspores-jackolantern","Jack O' Lantern Spores"},
            {"mushroomspores-kingbolete","King Bolete Spores"},
            {"mushroomspores-lobster","Lobster Spores"},
            {"mushroomspores-orangeoakbolete","Orange Oak Bolete Spores"},
            {"mushroomspores-puffball","Puffball Spores"},
            {"mushroomspores-paddystraw","Paddystraw Spores"},
            {"mushroomspores-saffronmilkcap","Saffron Milkcap Spores"},
            {"mushroomspores-golddropmilkcap","Golddrop Milkcap Spores"},
            {"mushroomspores-redwinecap","Red Winecap Spores"},
            {"mushroomspores-violetwebcap","Violet Webcap Spores"},
            {"mushroomspores-witchhat","Witch Hat Spores"},
            {"mushroomspores-honeymushroom", "Honey Mushroom Spores"},
            {"mushroomspores-bluemeanie","Blue Meanie Spores"},
            {"mushroomspores-foolsconecap","Fools Conecap Spores"},
            {"mushroomspores-goldcap","Goldcap Spores"},
            {"mushroomspores-libertycap","Libertycap Spores"},
            {"mushroomspores-sickener","Sickener Spores"},
            {"mushroomspores-wavycap","Wavycap Spores"},
            {"mushroomspores-laughingjim","Laughing Jim Spores"},
            {"mushroomspores-aniseedfunnel","Aniseed Funnel Spores"},
            {"mushroomspores-aspenbolete","Aspen Bolete Spores"},
            {"mushroomspores-birchbolete","Birch Bolete Spores"},
            {"mushroomspores-blewit","Blewit Spores"},
            {"mushroomspores-bluechanterelle","Blue Chanterelle Spores"},
            {"mushroomspores-candycap","Candy Cap Spores"},
            {"mushroomspores-coccora","Coccora Spores"},
            {"mushroomspores-desertshaggymane","Desert Shaggy Mane Spores"},
            {"mushroomspores-destroyingangel","Destroying Angel Spores"},
            {"mushroomspores-dyerspolypore","Dyer's Polypore Spores"},
            {"mushroomspores-falseearthstar","False Earthstar Spores"},
            {"mushroomspores-flattoppedclubcoral","Flat-Topped Club Coral Spores"},
            {"mushroomspores-friedchickenmushroom","Fried Chicken Mushroom Spores" },
            {"mushroomspores-greenearthtongue","Green Earth Tongue Spores"},
            {"mushroomspores-hawkwing","Hawk Wing Spores"},
            {"mushroomspores-hedgehogmushroom","Hedgehog Mushroom Spores"},
            {"mushroomspores-matsutake","Matsutake Spores"},
            {"mushroomspores-northernreddye","Northern Red Dye Spores"},
            {"mushroomspores-parasol","Parasol Spores"},
            {"mushroomspores-purplefairyclub","Purple Fairy Club Spores"},
            {"mushroomspores-queenbolete","Queen Bolete Spores"},
            {"mushroomspores-questionablestropharia","Questionable Stropharia Spores"},
            {"mushroomspores-redramaria","Red Ramaria Spores"},
            {"mushroomspores-shaggymane","Shaggy Mane Spores"},
            {"mushroomspores-shrimpmushroom","Shrimp Mushroom Spores"},
            {"mushroomspores-slipperyjack","Slippery Jack Spores"},
            {"mushroomspores-stinkhorn","Stinkhorn Spores"},
            {"mushroomspores-sulfurtuft","Sulfur Tuft Spores"},
            {"mushroomspores-winterchanterelle","Winter Chanterelle Spores"},
            {"mushroomspores-yellowramaria","Yellow Ramaria Spores"},
            {"mushroomspores-yellowstainer","Yellow Stainer Spores"},
            {"mushroomspores-beardedtooth","Beareded Tooth Spores"},
            {"mushroomspores-chickenofthewoods","Chicken of the Woods Spores"},
            {"mushroomspores-deerear","Deerear Spores"},
            {"mushroomspores-dryadsaddle","Dryadsaddle Spores"},
            {"mushroomspores-funeralbell","Funeralbell Spores"},
            {"mushroomspores-livermushroom","Liver Mushroom Spores"},
            {"mushroomspores-pinkbonnet","Pink Bonnet Spores"},
            {"mushroomspores-pinkoyster","Pink Oyster Spores"},
            {"mushroomspores-reishi","Reishi Spores"},
            {"mushroomspores-shiitake","Shiitake Spores"},
            {"mushroomspores-tinderhoof","Tinderhoof Spores"},
            {"mushroomspores-whiteoyster","White Oyster Spores"},
            {"mushroomspores-artistsconk","Artist's Conk Spores"},
            {"mushroomspores-beefsteakfungus","Beefsteak Fungus Spores"},
            {"mushroomspores-redbeltedconk","Red-Belted Conk Spores"},
            {"mushroomspores-turkeytail","Turkey Tail Spores"},
            {"mushroomspores-westernvarnishedconk","Western Varnished Conk Spores"}
        };

        /// <summary>
        /// Soil block code. It is also the block that OnBlockBroken drops.
        /// </summary>
        public string SoilType;
        public string soilTypeFinal;
        public string sporeTypeFinal;
        /// <summary>
        /// Calendar-scaled growth length in days. -1 until SetSoil finds or defaults a value.
        /// </summary>
        public int growthDays = -1;
        /// <summary>
        /// Whole calendar days since growthStartDay, refreshed each server tick.
        /// </summary>
        public double growthElapsedTime = 0;
        public double effectiveFinalDay = 0;
        public double growthStartDay = 0;
        public double growthFinalDay = 0;
        public string SporeType;
        public string GrownTrough;
        /// <summary>
        /// "true" or "false" text for the HUD, set from the last cellar check.
        /// </summary>
        public string cellarBonus;
        /// <summary>
        /// Days subtracted from growthDays while the trough is in a cellar.
        /// </summary>
        public int cellarbonus = 2;
        /// <summary>
        /// growthDays minus any cellar bonus, clamped to at least 1 by the tick.
        /// </summary>
        public int effectiveGrowthDays = -1;


        /// <summary>
        /// Assigned only on the server, where IsCellarCheck runs.
        /// </summary>
        RoomRegistry roomRegistry;
        /// <summary>
        /// Room found above the trough by the most recent cellar check.
        /// </summary>
        Room? room;

        ICoreServerAPI sapi;

        public troughsBE() { }

        public troughsBE(ICoreServerAPI sapi) { this.sapi = sapi; }

        /// <summary>
        /// The tick listener is registered only on the server, so growth timing and cellar checks
        /// run there. Clients receive the results through MarkDirty syncing.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side.IsServer())
            {
                roomRegistry = (api as ICoreServerAPI).ModLoader.GetModSystem<RoomRegistry>(true);
                RegisterGameTickListener(onGameTick, 2000);
            }

            if (api == null)
            {
                Console.WriteLine("SELTETIA-Mushroomgrowth: api is null in Initialize method.");
            }

            // On the client the cast yields null and Initialize returns here.
            sapi = api as ICoreServerAPI;

            if (sapi == null)
            {
                Console.WriteLine("SELTETIA-Mushroomgrowth: sapi is null in Initialize method.");
                return;
            }
        }

        /// <summary>
        /// Example: DaysPerMonth 9 gives a modifier of 0.3. Medium soil's 25 days times 0.3 is 7.5,
        /// which rounds up to 8. Unknown soil codes fall back to 10 base days. This method does not
        /// touch the start or final days.
        /// </summary>
        public void SetSoil(string soilCode)
        {
            SoilType = soilCode;

            if (SoilGrowthDays.TryGetValue(soilCode, out var baseDays))
            {
                float calendarModifier = Api.World.Calendar.DaysPerMonth / 30f;
                growthDays = (int)Math.Ceiling(baseDays * calendarModifier);
            }
            else
            {
                float calendarModifier = Api.World.Calendar.DaysPerMonth / 30f;
                growthDays = (int)Math.Ceiling(10f * calendarModifier);
            }

            if (SoilTypeFinal.TryGetValue(soilCode, out var soilfinal))
            {
                soilTypeFinal = soilfinal;
            }

            MarkDirty();
        }

        /// <summary>
        /// Start and final days use the current growthDays, so SetSoil needs to run first for the
        /// soil's length to apply. The tick later derives effectiveFinalDay from growthStartDay, so
        /// this growthFinalDay is only stored.
        /// </summary>
        public void SetSpore(string sporeCode)
        {
            SporeType = sporeCode;

            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;

            if (SporeTypeFinal.TryGetValue(sporeCode, out var sporefinal))
            {
                sporeTypeFinal = sporefinal;
            }

            MarkDirty();
        }

        /// <summary>
        /// Restarts the growth clock from the current calendar day using the existing growthDays.
        /// </summary>
        public void SetGrowthDays()
        {
            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;
            MarkDirty();
        }

        // -----------------------------
        // Serialization
        // -----------------------------
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            // Keys here must match those read in FromTreeAttributes. MarkDirty sends this data to
            // clients, which is how the HUD sees values computed on the server.
            base.ToTreeAttributes(tree);
            tree.SetString("soilType", SoilType);
            tree.SetString("sporeType", SporeType);
            tree.SetInt("growthDays", growthDays);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetString("soilTypeFinal", soilTypeFinal);
            tree.SetString("sporeTypeFinal", sporeTypeFinal);
            tree.SetString("cellarBonus", cellarBonus);
            tree.SetInt("cellarbonus", cellarbonus);
            tree.SetInt("effectiveGrowthDays", effectiveGrowthDays);
            tree.SetDouble("effectiveFinalDay", effectiveFinalDay);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            SoilType = tree.GetString("soilType");
            SporeType = tree.GetString("sporeType");
            // Defaults -1 and 2 match the field initializers, so data missing a key behaves like a
            // new entity.
            growthDays = tree.GetInt("growthDays", -1);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            soilTypeFinal = tree.GetString("soilTypeFinal");
            sporeTypeFinal = tree.GetString("sporeTypeFinal");
            cellarBonus = tree.GetString("cellarBonus");
            cellarbonus = tree.GetInt("cellarbonus", 2);
            effectiveGrowthDays = tree.GetInt("effectiveGrowthDays", -1);
            effectiveFinalDay = tree.GetDouble("effectiveFinalDay", 0);
        }

        // -----------------------------
        // HUD
        // -----------------------------
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {

            // Trough state comes from the block code suffix. A code without any of these three
            // suffixes is treated as harvestable.
            bool isDirt = Block.Code.Path.EndsWith("-dirt");
            bool isEmpty = Block.Code.Path.EndsWith("-empty");
            bool isSpored = Block.Code.Path.EndsWith("-spored");

            if (isEmpty)
            {
                dsc.AppendLine($"Soil Type: {soilTypeFinal}");
                dsc.AppendLine($"Spore Type: {sporeTypeFinal}");
                dsc.AppendLine($"Cellar Bonus: {cellarBonus}");
                return;
            }
            if (isDirt)
            {
                dsc.AppendLine($"Soil Type: {soilTypeFinal}");
                dsc.AppendLine($"Spore Type: {sporeTypeFinal}");
                dsc.AppendLine($"Cellar Bonus: {cellarBonus}");
                dsc.AppendLine($"GrowthTime: {effectiveGrowthDays} Days");
                return;
            }
            if (isSpored)
            {
                dsc.AppendLine($"Soil Type: {soilTypeFinal}");
                dsc.AppendLine($"Spore Type: {sporeTypeFinal}");
                dsc.AppendLine($"Cellar Bonus: {cellarBonus}");
                // Shows whole elapsed days out of the effective growth days, for example "4/6".
                dsc.AppendLine($"GrowthTime: {growthElapsedTime}/{effectiveGrowthDays}");
                return;
            }

            dsc.AppendLine($"Soil Type: {soilTypeFinal}");
            dsc.AppendLine($"Spore Type: {sporeTypeFinal}");
            dsc.AppendLine("Harvestable!");

        }



        /// <summary>
        /// Server tick every 2000 ms. Example: start day 100.0 and current day 104.7 give 4 elapsed
        /// days. With growthDays 8 in a cellar with a bonus of 2, effective days are 6 and the
        /// final day is 106.0.
        /// </summary>
        private void onGameTick(float dt)
        {
            double currentDay = Api.World.Calendar.TotalDays;
            growthElapsedTime = Math.Floor(currentDay - growthStartDay);
            bool isCellar = IsCellarCheck(Pos);
            cellarBonus = isCellar ? "true" : "false";
            effectiveGrowthDays = isCellar ? growthDays - cellarbonus : growthDays;


            // Example: growthDays 1 with a cellar bonus of 2 would give -1, which is raised to 1.
            // The same applies while growthDays is still -1.
            if (effectiveGrowthDays < 1)
            {
                effectiveGrowthDays = 1;
            }

            effectiveFinalDay = growthStartDay + effectiveGrowthDays;


            // This runs before the suffix check, so non-spored troughs also sync elapsed time and
            // cellar state each tick.
            MarkDirty();


            // Only troughs in the spored state advance to a grown block.
            if (!Block.Code.Path.EndsWith("-spored")) return;

            // This compares fractional days, so growth finishes partway through a day rather than
            // at the floored elapsed count.
            if (currentDay < effectiveFinalDay) return;

            GrowIntoFinalBlock();
            MarkDirty(true);
        }

        private void GrowIntoFinalBlock()
        {
            // Example: "mushroomspores-shiitake" gives "shiitake".
            string shortcut = SporeType.Substring("mushroomspores-".Length);

            Api.World.Logger.Notification("growintofinal spot: " + shortcut);

            if (Block.Code?.FirstCodePart() == "wtrough")
            {

                // The "wtrough" path keeps the block's side variant, for example
                // "wtroughgrown-shiitake-north". The "gtrough" path uses no side.
                var side = Block.Variant["side"];

                GrownTrough = "wtroughgrown" + "-" + shortcut + "-" + side;
                Api.World.Logger.Notification("wtroughgrowfinal: " + GrownTrough);
            }

            else if (Block.Code?.FirstCodePart() == "gtrough")
            {
                GrownTrough = "gtroughgrown" + "-" + shortcut;
                Api.World.Logger.Notification("gtroughgrowfinal: " + GrownTrough);
            }

            // The code is prefixed with the "galvolor" domain before lookup.
            var grownBlock = Api.World.GetBlock(new AssetLocation("galvolor:" + GrownTrough));

            // The block at this position is replaced by the grown block's id.
            Api.World.BlockAccessor.ExchangeBlock(grownBlock.BlockId, Pos);
            MarkDirty(true);
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // SoilType is copied before the base call, so the drop uses the value held when the
            // block was broken.
            string soilToDrop = SoilType;

            base.OnBlockBroken(byPlayer);

            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            // A trough with no soil set drops nothing. A soil code that resolves to no block also
            // drops nothing.
            if (string.IsNullOrEmpty(soilToDrop))
            {
                return;
            }

            var soilBlock = Api.World.GetBlock(new AssetLocation(soilToDrop));
            if (soilBlock == null)
            {
                return;
            }

            // Spawns one soil block at the centre of the broken position.
            Api.World.SpawnItemEntity(new ItemStack(soilBlock), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        /// <summary>
        /// A cellar is a small room with no skylights, measured at the position one block above the
        /// trough. No room at that position counts as no cellar.
        /// </summary>
        private bool IsCellarCheck(BlockPos pos)
        {
            BlockPos position = pos.UpCopy(1);
            // The result is also kept in the room field.
            room = roomRegistry.GetRoomForPosition(position);

            if (room is null)
            {
                return false;
            }

            if (room.IsSmallRoom && room.SkylightCount == 0)
            {
                return true;
            }

            return false;
        }


    }
}
