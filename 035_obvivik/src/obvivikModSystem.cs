/*
 * Registers the hollow block and block entity classes, loads a shared config and, on the server,
 * scatters hollows during world generation. StartPre loads or creates the config before the other
 * start methods, and the static Config supplies the block entity's restock interval. During the
 * vegetation pass, about 3 percent of chunk columns get one three-block hollow stacked on the
 * terrain surface, with a filled chest facing a random horizontal direction.
 */
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using System;
using obvivik.src;

namespace obvivik
{
    public class obvivikModSystem : ModSystem
    {

        private ICoreServerAPI sapi;
        private Random rand;
        private IBlockAccessor chunkGenBlockAccessor;
        /// <summary>
        /// Set in StartPre; static so block entities can read it without a reference to this
        /// system.
        /// </summary>
        public static TreeHollowConfig Config;
        public int RestockDayInterval;


        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            
            // Names are prefixed with the mod id; block definitions and SpawnBlockEntity calls
            // must use the same names.
            api.RegisterBlockClass(Mod.Info.ModID + ".standardhollow", typeof(src.standardhollow));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".BEhollowchest", typeof(src.BEhollowchest));
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Seeded from the world seed and shared by every chunk column callback.
            rand = new Random(api.World.Seed);


            // The worldgen block accessor captured here is what OnChunkColumnGen places blocks
            // with.
            sapi.Event.GetWorldgenBlockAccessor(OnWorldGenBlockAccessor);
        
            sapi.Event.ChunkColumnGeneration(
                OnChunkColumnGen,
                EnumWorldGenPass.Vegetation,
                "standard"
            );
        }


        private void OnWorldGenBlockAccessor(IChunkProviderThread chunkProvider)
        {
            chunkGenBlockAccessor = chunkProvider.GetBlockAccessor(true);
        }


        public void OnChunkColumnGen(IChunkColumnGenerateRequest request)
        {

            // NextDouble returns 0 up to but excluding 1, so only values below 0.03 continue,
            // skipping about 97 percent of columns.
            if (rand.NextDouble() >= 0.03)
            {
                return;
            }

            IBlockAccessor ba = chunkGenBlockAccessor;

            int baseX = request.ChunkX * GlobalConstants.ChunkSize;
            int baseZ = request.ChunkZ * GlobalConstants.ChunkSize;
            int xInChunk = rand.Next(GlobalConstants.ChunkSize);
            int zInChunk = rand.Next(GlobalConstants.ChunkSize);
            int x = baseX + xInChunk;
            int z = baseZ + zInChunk;

            var pos = new BlockPos(x, 0, z);
            int surfaceY = ba.GetTerrainMapheightAt(pos); //Goes from Top down looking for sold ground
            BlockPos up = new BlockPos(x, surfaceY + 1, z);
            // The bottom block would go just above the surface, so liquid there cancels the
            // placement.
            if (ba.GetBlock(up).IsLiquid())
            {
                return;
            }

            // Stacked from the bottom: hollow bottom at surface + 1, filled chest at + 2, top at +
            // 3; surface 110 gives 111, 112 and 113.
            BlockPos floorTopPos = new BlockPos(x, surfaceY + 2, z);
            BlockPos floorBottomPos = new BlockPos(x, surfaceY + 1, z);
            BlockPos roofPos = new BlockPos(x, surfaceY + 3, z);

            var faces = BlockFacing.HORIZONTALS;
            BlockFacing chosen = faces[rand.Next(faces.Length)];

            // Placed as the filled variant; the block entity fills it on load and swaps to the
            // empty variant once it is looted.
            string chestCode = "obvivik:standardhollowchestfilled-" + chosen.Code;
            

            Block hollowchest = sapi.World.GetBlock(new AssetLocation(chestCode));
            Block hollowbot   = sapi.World.GetBlock(new AssetLocation("obvivik:standardhollowbottom"));
            Block hollowtop   = sapi.World.GetBlock(new AssetLocation("obvivik:standardhollowtop"));

            // All three blocks must resolve, or nothing is placed.
            if (hollowchest == null || hollowbot == null || hollowtop == null)
            {
                return;
            }

            ba.SetBlock(hollowbot.BlockId, floorBottomPos);
            ba.SetBlock(hollowchest.BlockId, floorTopPos);
            ba.SetBlock(hollowtop.BlockId, roofPos);


            int verifyTop = ba.GetBlockId(roofPos);
            int verifyChest = ba.GetBlockId(floorBottomPos);
            int verifyBot = ba.GetBlockId(floorTopPos);

            bool topOk = verifyTop == hollowtop.BlockId;
            bool chestOk = verifyChest == hollowbot.BlockId;
            bool botOk = verifyBot == hollowchest.BlockId;
        }

        public override void StartPre(ICoreAPI api)
        {
            string modConfigDir = "ObviVik";
            string configFile = "treehollows.json";
            string configDirPath =  System.IO.Path.Combine(api.GetOrCreateDataPath("ModConfig"),modConfigDir);

            if(!Directory.Exists(configDirPath))
            {
                Directory.CreateDirectory(configDirPath);
            }

            // The path is relative to the ModConfig folder, so the file sits at
            // ObviVik/treehollows.json inside it.
            string configPath = System.IO.Path.Combine(modConfigDir, configFile);

            Config = api.LoadModConfig<TreeHollowConfig>(configPath);
            // When no file is loaded, defaults are created and written back to disk.
            if (Config == null)
            {
                Config = new TreeHollowConfig();
                api.StoreModConfig(Config, configPath);
            }

        }        

        //Making available as ModConfig to be used throughout 
        public class TreeHollowConfig
        {
            /// <summary>
            /// Days between an inventory becoming empty and its refill.
            /// </summary>
            public int RestockDayInterval = 5;
        }
    }
}
