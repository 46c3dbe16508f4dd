using System;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace CrucibleFurnace
{
    public class BlockEntityCrucibleFurnace : BlockEntity, ITexPositionSource
    {
        // --- Constants ---
        public const int MaxCoke         = 8;       // 4 stages × 2 coke
        public const int CokePerStage    = 2;       // coke per interaction
        public const float BurnTimeHours = 4f;      // hours to fire after lighting
        public const int SteelUnitsPerCrucible = 600;

        // Temperature for output crucibles
        public const float SteelTemperature = 1650f;

        // Cached asset locations (avoids repeated AssetLocation allocations)
        static readonly AssetLocation SoundCharcoal    = new AssetLocation("game:sounds/block/charcoal");
        static readonly AssetLocation SoundFire        = new AssetLocation("game:sounds/environment/fire");
        static readonly AssetLocation SoundMetalbreak  = new AssetLocation("game:sounds/effect/metalbreak");
        static readonly AssetLocation CokeCode         = new AssetLocation("game:coke");
        static readonly AssetLocation SmeltedCrucibleCode = new AssetLocation("game:crucible-fire-smelted");
        static readonly AssetLocation FiredCrucibleCode   = new AssetLocation("game:crucible-fire-fired");
        static readonly AssetLocation SteelIngotCode      = new AssetLocation("game:ingot-steel");

        // --- Particle properties (static, shared) ---
        static readonly SimpleParticleProperties FireParticles = new SimpleParticleProperties(
            1, 1,
            ColorUtil.ToRgba(128, 255, 200, 50),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.2f, 0.3f, -0.2f),
            new Vec3f(0.2f, 0.5f, 0.2f),
            0.5f, 0f, 0.3f, 0.8f,
            EnumParticleModel.Quad
        );

        static readonly SimpleParticleProperties SmokeParticles = new SimpleParticleProperties(
            1, 1,
            ColorUtil.ToRgba(80, 80, 80, 80),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.1f, 0.2f, -0.1f),
            new Vec3f(0.1f, 0.4f, 0.1f),
            1.5f, 0f, 0.5f, 1f,
            EnumParticleModel.Quad
        );

        // --- State ---
        public InventoryGeneric CrucibleInventory;
        public int CokeAdded = 0;           // 0–8 coke pieces added
        public bool Lit = false;            // furnace is burning
        public double BurningUntilTotalHours = 0; // when firing completes
        public bool FiringComplete = false; // firing is done, crucibles ready for collection
        public float MeshAngle = 0f;        // rotation for mesh rendering

        private bool multiblockValid = false; // cached validity, synced from server

        // Cached block/item references to avoid per-tick lookups
        Block   cachedSmeltedBlock;
        Block   cachedFiredBlock;
        Item    cachedSteelIngot;

        // Client-side looping fire sound
        ILoadedSound ambientSound;

        // Tick counter for throttled serverTick validation (every 10 ticks)
        int serverTickCounter = 0;

        // Client-side mesh cache
        MeshData cokeLayerMesh;
        MeshData crucibleMesh;

        /// <summary>
        /// Number of completed coke stages (2 coke per stage).
        /// </summary>
        public int CurrentBuildStage
        {
            // Integer division, so an odd CokeAdded would round down; for example 5 coke gives
            // stage 2.
            get { return CokeAdded / CokePerStage; }
        }

        /// <summary>
        /// True once all coke stages have been added.
        /// </summary>
        public bool IsComplete
        {
            get { return CokeAdded >= MaxCoke; }
        }

        /// <summary>
        /// True while the furnace is lit and firing has not finished.
        /// </summary>
        public bool IsBurning
        {
            get { return Lit && !FiringComplete; }
        }

        /// <summary>
        /// True if the furnace is fully loaded, unlit, not finished and the structure is valid.
        /// </summary>
        public bool CanIgnite
        {
            get
            {
                // Lighting needs all four stages, an unlit and unfinished furnace, and an
                // initialised Api; validity comes last because it is the synced server result.
                if (!(IsComplete && !Lit && !FiringComplete) || Api == null) return false;
                return multiblockValid;
            }
        }

        public BlockEntityCrucibleFurnace()
        {
            CrucibleInventory = new InventoryGeneric(4, "cruciblefurnace-crucibles", null, null);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // The inventory id includes the block position so each furnace has its own inventory.
            CrucibleInventory.LateInitialize("cruciblefurnace-crucibles-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);

            // Cache block/item references once
            cachedSmeltedBlock = api.World.GetBlock(SmeltedCrucibleCode);
            cachedFiredBlock   = api.World.GetBlock(FiredCrucibleCode);
            cachedSteelIngot   = api.World.GetItem(SteelIngotCode);

            if (api.Side == EnumAppSide.Client)
            {
                LoadCokeShape();
                // The client only draws particles, five times a second, and takes all state from
                // server syncs.
                RegisterGameTickListener(OnClientTick, 200);
            }
            else
            {
                // The server ticks once a second; completion and the ten-tick structure check both
                // count in these ticks.
                RegisterGameTickListener(OnServerTick, 1000);
            }
        }

        #region Coke Shape (loaded from pre-modeled shape file)

        /// <summary>
        /// The coke layer shape loaded from cruciblefurnacecokelayers.json
        /// Contains 4 elements (cokelayer1-4), each representing one coke build stage.
        /// </summary>
        Shape cokeLayerShape;

        /// <summary>
        /// Currently visible element names for selective tesselation.
        /// </summary>
        string[] selectiveElements;

        /// <summary>
        /// Block texture source for the coke layer mesh.
        /// Set before each tesselation call.
        /// </summary>
        ITexPositionSource blockTexPos;

        /// <summary>
        /// True while a coke layer tesselation is in progress,
        /// so the ITexPositionSource indexer knows to intercept.
        /// </summary>
        bool nowTesselatingCoke = false;

        /// <summary>
        /// Current atlas size, required by ITexPositionSource.
        /// </summary>
        public Vintagestory.API.MathTools.Size2i AtlasSize
        {
            get { return (Api as ICoreClientAPI)?.BlockTextureAtlas.Size; }
        }

        /// <summary>
        /// Texture lookup by code. During coke layer tesselation, intercepts
        /// 'coke' and replaces with 'ember' when burning.
        /// </summary>
        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                // The coke swap only applies during the coke-layer tesselation, which sets
                // blockTexPos; at any other time an unknown texture is returned.
                if (nowTesselatingCoke && blockTexPos != null)
                {
                    // While burning, the coke texture is drawn as ember, falling back to coke if
                    // the block has no ember texture.
                    if (IsBurning && textureCode == "coke")
                    {
                        var emberTex = blockTexPos["ember"];
                        if (emberTex != null) return emberTex;
                    }
                    return blockTexPos[textureCode];
                }
                return (Api as ICoreClientAPI)?.BlockTextureAtlas.UnknownTexturePosition;
            }
        }

        /// <summary>
        /// Loads the coke layer shape from the asset path.
        /// Called once during client-side initialization.
        /// </summary>
        void LoadCokeShape()
        {
            if (cokeLayerShape != null) return;

            // The shape file is:
            // assets/cruciblefurnace/shapes/blocks/furnace/cruciblefurnacecokelayers.json

            try
            {
                AssetLocation shapeLoc = new AssetLocation("cruciblefurnace", "blocks/furnace/cruciblefurnacecokelayers");
                AssetLocation shapePath = shapeLoc.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                cokeLayerShape = Shape.TryGet(Api, shapePath);
            }
            catch (Exception ex)
            {
                Api.World.Logger.Debug("[CrucibleFurnace] Shape.TryGet failed: " + ex.Message);
            }

            // Fallback: try loading as an asset directly
            if (cokeLayerShape == null)
            {
                try
                {
                    IAsset asset = Api.Assets.TryGet(
                        new AssetLocation("cruciblefurnace", "shapes/blocks/furnace/cruciblefurnacecokelayers.json"), true);
                    if (asset != null)
                        cokeLayerShape = asset.ToObject<Shape>();
                }
                catch (Exception ex)
                {
                    Api.World.Logger.Debug("[CrucibleFurnace] Asset fallback failed: " + ex.Message);
                }
            }

            if (cokeLayerShape == null)
            {
                Api.World.Logger.Error("[CrucibleFurnace] Failed to load coke layer shape. Programmatic fallback will be used.");
            }
        }

        #endregion

        #region Interactions

        /// <summary>
        /// Called when the furnace is right-clicked with an item.
        /// Handles adding coke or collecting results.
        /// </summary>
        public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        {
            // Result state — pick up finished crucibles
            if (FiringComplete)
            {
                return TryPickupResults(player);
            }

            if (Lit)
            {
                // Burning — no interaction
                return false;
            }

            // Must be sneaking to interact with furnace (to avoid collision with creation sequence)
            if (!player.Entity.Controls.ShiftKey)
            {
                return false;
            }

            ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) return false;

            // Adding coke (need at least 2 for a stage)
            if (!IsComplete && BlockCrucibleFurnace.IsCoke(slot.Itemstack) && slot.StackSize >= CokePerStage)
            {
                // Validate multiblock structure before allowing coke addition
                if (!BlockCrucibleFurnace.IsValidMultiblock(Api.World, Pos))
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "invalidstructure", "The crucible furnace structure is not complete.");
                    return false;
                }

                slot.TakeOut(CokePerStage);
                slot.MarkDirty();

                // CokeAdded always rises in steps of two from the two set in OnCreated, so it
                // moves through 2, 4, 6 and 8, the same as MaxCoke.
                CokeAdded += CokePerStage;
                InvalidateMesh();
                MarkDirty(true);

                Api.World.PlaySoundAt(SoundCharcoal, Pos, 0, player, true, 16f);
                (player as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called from BlockCrucibleFurnace.OnBlockPlaced after multi-block creation.
        /// Consumes 2 coke as the first stage.
        /// </summary>
        public void OnCreated(IPlayer byPlayer)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // The caller must have confirmed that the held stack holds at least two coke; this
            // method takes them without checking.
            slot.TakeOut(CokePerStage);
            slot.MarkDirty();

            CokeAdded = CokePerStage;
            // The multiblock check is done by the caller, so the cached flag can be true at once
            // without waiting for the first ten-tick check.
            multiblockValid = true; // validated by OnBlockPlaced before calling this
            InvalidateMesh();
            MarkDirty(true);

            Api.World.PlaySoundAt(SoundCharcoal, Pos, 0, byPlayer, true, 16f);
        }

        /// <summary>
        /// Try to pick up finished crucibles when firing completes.
        /// </summary>
        private bool TryPickupResults(IPlayer player)
        {
            Vintagestory.API.MathTools.Vec3d dropPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);

            for (int i = 0; i < 4; i++)
            {
                if (CrucibleInventory[i].Empty) continue;

                // Whatever does not fit in the player's inventory is dropped at the block center,
                // so no crucible is lost.
                if (!player.InventoryManager.TryGiveItemstack(CrucibleInventory[i].Itemstack))
                {
                    Api.World.SpawnItemEntity(CrucibleInventory[i].Itemstack, dropPos);
                }

                CrucibleInventory[i].Itemstack = null;
                CrucibleInventory[i].MarkDirty();
            }

            // Replace the block back to air (not the controller)
            Api.World.BlockAccessor.SetBlock(0, Pos);
            Api.World.BlockAccessor.TriggerNeighbourBlockUpdate(Pos);
            return true;
        }

        #endregion

        #region Ignition

        /// <summary>
        /// Lights the fully loaded furnace (server side only) and starts the 4-hour firing.
        /// </summary>
        public void TryIgnite(IPlayer byPlayer)
        {
            if (Api.Side != EnumAppSide.Server) return;
            // Ignition does not check the structure here; the caller is expected to check
            // CanIgnite, and a broken structure is caught by the next ten-tick check.
            if (!IsComplete || FiringComplete) return;

            Lit = true;

            // The deadline is absolute calendar time, for example lighting at hour 100.0 makes
            // firing due at 104.0, which is why it survives save and reload.
            BurningUntilTotalHours = Api.World.Calendar.TotalHours + BurnTimeHours;

            // Exchanging the block for itself keeps this block entity and its state but makes the
            // world refresh the block at this position.
            Api.World.BlockAccessor.ExchangeBlock(Block.Id, Pos);

            InvalidateMesh();
            MarkDirty(true);
        }

        /// <summary>
        /// Extinguishes the furnace by resetting to unlit state.
        /// Called when multiblock structure is broken during firing.
        /// </summary>
        public void Extinguish()
        {
            // An unlit furnace is left untouched, so this is safe to call twice; coke and
            // crucibles stay so it can be lit again.
            if (!Lit) return;

            Lit = false;
            BurningUntilTotalHours = 0;

            // Remove lit-state light
            BlockCrucibleFurnace block = Block as BlockCrucibleFurnace;
            if (block != null)
            {
                Api.World.BlockAccessor.RemoveBlockLight(block.litFurnaceLightHsv, Pos);
            }

            InvalidateMesh();
            MarkDirty(true);

            Api.World.Logger.Debug("[CrucibleFurnace] Extinguished — multiblock structure broken.");
        }

        /// <summary>
        /// Server-side callback every 1000ms (1 second).
        /// Checks for firing completion.
        /// </summary>
        private void OnServerTick(float dt)
        {
            // Validate multiblock every 10 ticks (~10s) to reduce per-tick cost
            serverTickCounter++;
            // The structure is checked once every 10 server ticks, so a break can go unnoticed for
            // up to about ten seconds of firing.
            if (serverTickCounter % 10 == 0)
            {
                bool prevValid = multiblockValid;
                multiblockValid = BlockCrucibleFurnace.IsValidMultiblock(Api.World, Pos);

                if (prevValid != multiblockValid)
                {
                    // Marking dirty only when validity changes keeps sync traffic down while still
                    // updating the client's copy used by CanIgnite.
                    MarkDirty(true);  // sync validity to client for targeting highlights
                }

                // A broken structure only puts the fire out while firing is still running; once
                // FiringComplete is set the crucibles stay collectable even if the structure is
                // later damaged.
                if (Lit && !FiringComplete && !multiblockValid)
                {
                    Extinguish();
                    // Returning here skips the completion check in the same tick, so a furnace
                    // that just became invalid never finishes on this pass.
                    return;
                }
            }

            if (!Lit || FiringComplete) return;

            // Completion is driven by calendar time, so if the block was unloaded past the
            // deadline it finishes on the first tick after it loads again.
            if (Api.World.Calendar.TotalHours >= BurningUntilTotalHours)
            {
                // Only complete if all chunks are loaded — don't convert crucibles in unloaded memory
                if (IsAreaLoaded())
                    OnFiringComplete();
            }
        }

        /// <summary>
        /// Checks if all chunks in the multiblock volume are loaded.
        /// Used to gate firing completion until player returns to the area.
        /// </summary>
        private bool IsAreaLoaded()
        {
            if (Api.Side == EnumAppSide.Client) return true;

            Vintagestory.API.Server.ICoreServerAPI sapi = Api as Vintagestory.API.Server.ICoreServerAPI;
            if (sapi == null) return true;

            // These are map dimensions in chunks, assuming 32-block chunks; for example a
            // 1024-wide map gives 32 chunk columns, indices 0 to 31.
            int chunkSize = sapi.WorldManager.MapSizeX / 32; // chunk dimension
            int chunkSizeY = sapi.WorldManager.MapSizeY / 32;
            int chunkSizeZ = sapi.WorldManager.MapSizeZ / 32;

            // Check chunks covering the 3x3x3 multiblock volume (crucible pos ± 1 block)
            int minCX = GameMath.Clamp((Pos.X - 1) / 32, 0, chunkSize - 1);
            int maxCX = GameMath.Clamp((Pos.X + 1) / 32, 0, chunkSize - 1);
            int minCY = GameMath.Clamp((Pos.Y - 1) / 32, 0, chunkSizeY - 1);
            int maxCY = GameMath.Clamp((Pos.Y + 1) / 32, 0, chunkSizeY - 1);
            int minCZ = GameMath.Clamp((Pos.Z - 1) / 32, 0, chunkSizeZ - 1);
            int maxCZ = GameMath.Clamp((Pos.Z + 1) / 32, 0, chunkSizeZ - 1);

            for (int cx = minCX; cx <= maxCX; cx++)
            {
                for (int cy = minCY; cy <= maxCY; cy++)
                {
                    for (int cz = minCZ; cz <= maxCZ; cz++)
                    {
                        // Any missing chunk postpones completion; the tick retries every second
                        // until the whole 3x3x3 volume is loaded.
                        if (sapi.WorldManager.GetChunk(cx, cy, cz) == null)
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Client-side callback every 200ms (5 times per second).
        /// Spawns fire/smoke particles when burning.
        /// </summary>
        private void OnClientTick(float dt)
        {
            if (!IsBurning) return;

            Random rand = Api.World.Rand;

            // Spawn fire particles (bright orange/yellow)
            if (rand.NextDouble() < 0.7)
            {
                FireParticles.MinPos.Set(
                    Pos.X + 0.2 + rand.NextDouble() * 0.6,
                    Pos.Y + 0.3 + rand.NextDouble() * 0.4,
                    Pos.Z + 0.2 + rand.NextDouble() * 0.6
                );
                FireParticles.Color = ColorUtil.ToRgba(
                    200,
                    200 + rand.Next(55),
                    100 + rand.Next(80),
                    20 + rand.Next(40)
                );
                FireParticles.MinSize = 0.1f;
                FireParticles.MaxSize = 0.4f;
                FireParticles.GravityEffect = -0.1f;
                Api.World.SpawnParticles(FireParticles);
            }

            // Spawn smoke particles (dark gray)
            if (rand.NextDouble() < 0.25)
            {
                SmokeParticles.MinPos.Set(
                    Pos.X + 0.1 + rand.NextDouble() * 0.8,
                    Pos.Y + 1.0,
                    Pos.Z + 0.1 + rand.NextDouble() * 0.8
                );
                SmokeParticles.Color = ColorUtil.ToRgba(
                    100 + rand.Next(80),
                    60 + rand.Next(40),
                    60 + rand.Next(40),
                    60 + rand.Next(40)
                );
                SmokeParticles.GravityEffect = -0.05f;
                Api.World.SpawnParticles(SmokeParticles);
            }
        }

        #endregion

        #region Firing Complete

        /// <summary>
        /// Called when the firing timer expires (4 hours).
        /// Converts crucibles to steel-filled and sets FiringComplete.
        /// </summary>
        private void OnFiringComplete()
        {
            if (Api.Side != EnumAppSide.Server) return;

            try
            {
                // The flags are set before the crucibles are converted, so a failure partway still
                // leaves the furnace finished and unlit rather than firing again.
                FiringComplete = true;
                Lit = false;

                for (int i = 0; i < 4; i++)
                {
                    if (CrucibleInventory[i].Empty) continue;

                    ItemStack crucible = CrucibleInventory[i].Itemstack;

                    // Only convert sealed crucibles with steel melted
                    if (BlockCrucibleFurnace.IsSealedCrucible(crucible))
                    {
                        // A sealed crucible without a steelUnits attribute counts as a full 600
                        // units, and a null attribute tree gives the same default.
                        int units = crucible.Attributes?.GetInt("steelUnits", SteelUnitsPerCrucible) ?? SteelUnitsPerCrucible;
                        ItemStack steelCrucible = CreateSteelCrucible(units);
                        // If no output stack can be built the sealed crucible is left in its slot
                        // unchanged and is still handed out on pickup.
                        if (steelCrucible != null)
                        {
                            CrucibleInventory[i].Itemstack = steelCrucible;
                            CrucibleInventory[i].MarkDirty();
                        }
                    }
                }

                // Remove lit-state light — furnace is no longer burning
                BlockCrucibleFurnace furnaceBlock = Block as BlockCrucibleFurnace;
                if (furnaceBlock != null)
                {
                    Api.World.BlockAccessor.RemoveBlockLight(furnaceBlock.litFurnaceLightHsv, Pos);
                }

                InvalidateMesh();
                MarkDirty(true);

                Api.World.PlaySoundAt(SoundMetalbreak, Pos, 0, null, true, 16f);
            }
            catch (Exception ex)
            {
                Api.World.Logger.Error("[CrucibleFurnace] Error in OnFiringComplete: " + ex);
                // Fallback: ensure state is reset even if heated crucible creation fails
                FiringComplete = true;
                Lit = false;
                MarkDirty(true);
            }
        }

        /// <summary>
        /// Creates a fired smelted steel crucible with the given units of steel at 1650°C.
        /// </summary>
        private ItemStack CreateSteelCrucible(int units)
        {
            if (cachedSmeltedBlock == null)
            {
                // Fallback: use fired crucible if smelted not available
                if (cachedFiredBlock == null) return null;
                ItemStack result = new ItemStack(cachedFiredBlock);
                cachedFiredBlock.SetTemperature(Api.World, result, SteelTemperature);
                return result;
            }

            // Preferred: crucible-fire-smelted with contents written before SetTemperature.
            ItemStack smelted = new ItemStack(cachedSmeltedBlock);

            try
            {
                if (cachedSteelIngot == null) return smelted;

                ItemStack steelIngot = new ItemStack(cachedSteelIngot);

                smelted.Attributes["output"] = new ItemstackAttribute(steelIngot);
                smelted.Attributes.SetInt("units", units);

                cachedSmeltedBlock.SetTemperature(Api.World, smelted, SteelTemperature);
            }
            catch (Exception ex)
            {
                Api.World.Logger.Error("[CrucibleFurnace] Error writing steel contents: " + ex);
            }

            return smelted;
        }

        #endregion

        #region Sound

        /// <summary>
        /// Starts the looping fire sound on the client.
        /// </summary>
        private void StartAmbientSound()
        {
            if (ambientSound != null) return;

            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi == null) return;

            ambientSound = capi.World.LoadSound(new SoundParams()
            {
                Location = SoundFire,
                ShouldLoop = true,
                Position = Pos.ToVec3f().Add(0.5f, 0.5f, 0.5f),
                DisposeOnFinish = false,
                Volume = 0.4f,
                Range = 16f
            });
            ambientSound?.Start();
        }

        /// <summary>
        /// Stops and disposes the looping fire sound.
        /// </summary>
        private void StopAmbientSound()
        {
            ambientSound?.Stop();
            ambientSound?.Dispose();
            ambientSound = null;
        }

        #endregion

        #region Meshing

        /// <summary>
        /// Tries to generate the mesh for rendering crucibles and coke layers.
        /// Must return true if this call generated all meshes.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool meshdata, Vintagestory.API.Client.ITesselatorAPI tesselator)
        {
            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi == null) return false;

            // Generate and submit crucible mesh
            if (crucibleMesh == null)
            {
                crucibleMesh = BuildCrucibleMesh(capi);
            }
            if (crucibleMesh != null)
            {
                // The crucible and coke meshes are added on top of the default block mesh, since
                // returning true would stop the block's own model from being drawn.
                meshdata.AddMeshData(crucibleMesh, 1); // lod 1 — always render detailed mesh
            }

            // Generate and submit coke layer mesh
            if (CurrentBuildStage > 0 && !FiringComplete)
            {
                if (cokeLayerMesh == null)
                {
                    cokeLayerMesh = BuildCokeLayerMesh(capi, tesselator);
                }
                if (cokeLayerMesh != null)
                {
                    meshdata.AddMeshData(cokeLayerMesh, 1); // lod 1 — always render detailed mesh
                }
            }

            return false;
        }

        /// <summary>
        /// Invalidates the cached meshes so they rebuild on the next render frame.
        /// </summary>
        private void InvalidateMesh()
        {
            cokeLayerMesh = null;
            crucibleMesh = null;
        }

        /// <summary>
        /// Generates the crucible mesh from inventory slot contents.
        /// Shows up to 4 crucibles at quadrant positions.
        /// </summary>
        private MeshData BuildCrucibleMesh(ICoreClientAPI capi)
        {
            int crucibleCount = 0;
            for (int i = 0; i < 4; i++)
            {
                if (!CrucibleInventory[i].Empty)
                {
                    // Stacks loaded from tree attributes may not be resolved yet, so they are
                    // resolved before Block or Item is read.
                    CrucibleInventory[i].Itemstack.ResolveBlockOrItem(capi.World);
                    crucibleCount++;
                }
            }

            if (crucibleCount == 0) return null;

            // Determine crucible positions based on count
            Vec3f[] positions;
            // One crucible sits centered; two or more fill the quadrants in slot order, so gaps in
            // the slots do not leave gaps on the table.
            if (crucibleCount == 1)
            {
                positions = new Vec3f[] { new Vec3f(0f, 0f, 0f) };
            }
            else
            {
                positions = new Vec3f[]
                {
                    new Vec3f(-0.25f, 0f, -0.25f),
                    new Vec3f(0.25f, 0f, -0.25f),
                    new Vec3f(-0.25f, 0f, 0.25f),
                    new Vec3f(0.25f, 0f, 0.25f)
                };
            }

            MeshData fullMesh = new MeshData(24, 36, false, true, true, true);
            int posIdx = 0;

            for (int i = 0; i < 4 && posIdx < positions.Length; i++)
            {
                if (CrucibleInventory[i].Empty) continue;
                ItemStack stack = CrucibleInventory[i].Itemstack;
                if (stack == null) continue;

                try
                {
                    MeshData itemMesh = null;

                    if (stack.Class == EnumItemClass.Block && stack.Block != null)
                    {
                        capi.Tesselator.TesselateBlock(stack.Block, out itemMesh);
                    }
                    else if (stack.Class == EnumItemClass.Item && stack.Item != null)
                    {
                        capi.Tesselator.TesselateItem(stack.Item, out itemMesh);
                    }

                    if (itemMesh != null)
                    {
                        // Position crucible on the table
                        itemMesh.Translate(positions[posIdx].X, 0f, positions[posIdx].Z);

                        // Tint by crucible temperature at render (raw mesh, before AddMeshData)
                        float temp = stack.Collectible.GetTemperature(capi.World, stack);
                        if (temp > 100f && itemMesh.Flags != null)
                        {
                            // Per-vertex AO via flag bits 0-7
                            int brightness = (int)GameMath.Clamp(temp / 1600f * 255f, 0, 255);
                            for (int fi = 0; fi < itemMesh.FlagsCount; fi++)
                                itemMesh.Flags[fi] = (itemMesh.Flags[fi] & ~0xFF) | brightness;

                            // Per-vertex orange tint at high temps (>500°C)
                            if (temp > 500f && itemMesh.Rgba != null)
                            {
                                // The tint moves from white at 500 to orange at 1600; at 1050
                                // degrees t is 0.5, giving green 218 and blue 168.
                                float t = GameMath.Clamp((temp - 500f) / (1600f - 500f), 0f, 1f);
                                byte r = 255;
                                byte g = (byte)(255 - (int)(t * 75f));
                                byte b = (byte)(255 - (int)(t * 175f));
                                for (int vi = 0; vi < itemMesh.VerticesCount; vi++)
                                {
                                    itemMesh.Rgba[vi * 4] = r;
                                    itemMesh.Rgba[vi * 4 + 1] = g;
                                    itemMesh.Rgba[vi * 4 + 2] = b;
                                    itemMesh.Rgba[vi * 4 + 3] = 255;
                                }
                            }
                        }

                        // Rotate mesh around furnace center
                        if (MeshAngle != 0)
                        {
                            // Rotation is around the block center, so the quadrant layout turns
                            // with the furnace facing.
                            itemMesh.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, MeshAngle, 0);
                        }

                        fullMesh.AddMeshData(itemMesh);
                    }
                }
                catch (Exception ex)
                {
                    Api.World.Logger.Debug("[CrucibleFurnace] Crucible mesh error slot {0}: {1}", i, ex.Message);
                }

                posIdx++;
            }

            return fullMesh.VerticesCount > 0 ? fullMesh : null;
        }

        /// <summary>
        /// Generates the coke layer mesh using the pre-modeled shape file.
        /// The shape defines 4 coke build stages (cokelayer1-4), each covering the circular well.
        /// The CurrentBuildStage determines which elements are tessellated (selective tesselation).
        /// </summary>
        private MeshData BuildCokeLayerMesh(ICoreClientAPI capi, ITesselatorAPI tesselator)
        {
            int stages = CurrentBuildStage;
            if (stages <= 0) return null;

            // If shape loaded, use selective tesselation for the appropriate build stage
            if (cokeLayerShape != null)
            {
                try
                {
                    // Build the element name array for selective tesselation.
                    // Each build stage maps to: cokelayer1, cokelayer1+cokelayer2, etc.
                    selectiveElements = new string[stages];
                    for (int i = 0; i < stages; i++)
                    {
                        selectiveElements[i] = "cokelayer" + (i + 1);
                    }

                    MeshData mesh;
                    // The flag must be on before TesselateShape calls back into this indexer, and
                    // it is cleared again on both the normal path and the exception path.
                    nowTesselatingCoke = true;
                    blockTexPos = tesselator.GetTextureSource(Block);

                    tesselator.TesselateShape(
                        "cruciblefurnace-cokelayers",
                        cokeLayerShape,
                        out mesh,
                        this, // ITexPositionSource
                        null,
                        0, 0, 0, null,
                        selectiveElements
                    );

                    nowTesselatingCoke = false;

                    if (mesh != null)
                    {
                        // Apply fire glow via flags bits 0-7 and vertex colors when burning
                        if (IsBurning)
                        {
                            if (mesh.Flags != null)
                            {
                                for (int i = 0; i < mesh.FlagsCount; i++)
                                {
                                    // The low byte of each flag holds the glow level and is
                                    // replaced with 220, while the other flag bits are kept.
                                    mesh.Flags[i] = (mesh.Flags[i] & ~255) | 220; // AO ~85% for burning fire
                                }
                            }

                            if (mesh.Rgba != null)
                            {
                                for (int i = 0; i < mesh.VerticesCount; i++)
                                {
                                    mesh.Rgba[i * 4 + 0] = 255;
                                    mesh.Rgba[i * 4 + 1] = 180;
                                    mesh.Rgba[i * 4 + 2] = 80;
                                    mesh.Rgba[i * 4 + 3] = 255;
                                }
                            }
                        }

                        if (MeshAngle != 0)
                        {
                            mesh.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, MeshAngle, 0);
                        }

                        return mesh;
                    }
                }
                catch (Exception ex)
                {
                    Api.World.Logger.Debug("[CrucibleFurnace] Shape tessellation failed: " + ex.Message);
                    nowTesselatingCoke = false;
                }
            }

            // Programmatic fallback cone mesh generation
            return BuildCokeLayerMeshProgrammatic(capi, stages);
        }

        /// <summary>
        /// Programmatic fallback mesh generation for coke layers.
        /// Used if the pre-modeled shape file fails to load.
        /// </summary>
        private MeshData BuildCokeLayerMeshProgrammatic(ICoreClientAPI capi, int stages)
        {
            // One layer per build stage
            MeshData fullMesh = new MeshData(24, 36, false, true, true, true);

            // Each stage is a box spanning 81.25% x 81.25% of the center block,
            // stacked at the correct Y for the coke layers.
            float stageHeight = 0.125f;  // 2px per stage
            float baseY = 0.4375f;       // Start at 7px (pit floor)

            for (int i = 0; i < stages; i++)
            {
                // Layers stack two pixels apart from the seven-pixel floor; stage 4 starts at
                // 0.4375 + 3 × 0.125 = 0.8125.
                float yPos = baseY + i * stageHeight;

                // Tesselate a full-size coke block for this stage
                MeshData stageMesh = null;
                try
                {
                    Item cokeItem = capi.World.GetItem(CokeCode);
                    if (cokeItem != null)
                    {
                        capi.Tesselator.TesselateItem(cokeItem, out stageMesh);
                    }
                }
                catch { stageMesh = null; }

                // Each source mesh is tried in turn: coke item, then charcoal block, then the
                // furnace block itself; a stage is skipped only when all three fail.
                if (stageMesh == null)
                {
                    try
                    {
                        Block charcoal = capi.World.GetBlock(new AssetLocation("game:charcoal"));
                        if (charcoal != null)
                        {
                            capi.Tesselator.TesselateBlock(charcoal, out stageMesh);
                        }
                    }
                    catch { stageMesh = null; }
                }

                if (stageMesh == null)
                {
                    try
                    {
                        capi.Tesselator.TesselateBlock(Block, out stageMesh);
                    }
                    catch { stageMesh = null; }
                }

                if (stageMesh == null) continue;

                try
                {
                    // Scale to layer size: 81.25% of center block (13px N-S, 13px E-W), 2px high
                    stageMesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 0.8125f, stageHeight, 0.8125f);

                    // Translate to correct Y position (cumulative stacking)
                    stageMesh.Translate(0, yPos - 0.5f + stageHeight / 2, 0);

                    // Apply fire glow and flags for burning state
                    if (IsBurning)
                    {
                        if (stageMesh.Rgba != null)
                        {
                            for (int v = 0; v < stageMesh.VerticesCount; v++)
                            {
                                stageMesh.Rgba[v * 4 + 0] = 255;
                                stageMesh.Rgba[v * 4 + 1] = 180;
                                stageMesh.Rgba[v * 4 + 2] = 80;
                                stageMesh.Rgba[v * 4 + 3] = 255;
                            }
                        }

                        if (stageMesh.Flags != null)
                        {
                            for (int v = 0; v < stageMesh.FlagsCount; v++)
                            {
                                stageMesh.Flags[v] = (stageMesh.Flags[v] & ~255) | 220;
                            }
                        }
                    }

                    if (MeshAngle != 0)
                    {
                        stageMesh.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, MeshAngle, 0);
                    }

                    fullMesh.AddMeshData(stageMesh);
                }
                catch (Exception ex)
                {
                    Api.World.Logger.Warning("[CrucibleFurnace] Fallback coke layer {0} error: {1}", i, ex.Message);
                }
            }

            return fullMesh.VerticesCount > 0 ? fullMesh : null;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Deserialize state from treeattributes.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            CokeAdded = tree.GetInt("cokeAdded", 0);

            // The old value is kept so the client can detect the unlit-to-lit edge below, which is
            // what drives the ambient sound.
            bool prevLit = Lit;
            Lit = tree.GetBool("lit", false);
            BurningUntilTotalHours = tree.GetDouble("burningUntilTotalHours", 0);
            FiringComplete = tree.GetBool("firingComplete", false);
            MeshAngle = tree.GetFloat("meshAngle", 0f);
            // Validity is computed only on the server and reaches the client through this field,
            // so CanIgnite on the client reflects the last synced check, not a local one.
            multiblockValid = tree.GetBool("multiblockValid", false);

            // Deserialize inventory
            ITreeAttribute invTree = tree.GetTreeAttribute("crucibleInv");
            if (invTree != null)
            {
                CrucibleInventory.FromTreeAttributes(invTree);
            }

            // Handle lit state change on client
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                // Every server sync drops both cached meshes, because coke count, burning state,
                // inventory or angle may have changed and OnTesselation only rebuilds a mesh that
                // is null.
                InvalidateMesh(); // rebuild meshes since state may have changed

                // The sound only starts or stops when Lit changes between two syncs, so repeated
                // updates of the same state never stack a second loop; StartAmbientSound also
                // returns early if one is already held.
                if (Lit && !prevLit) StartAmbientSound();
                else if (!Lit && prevLit) StopAmbientSound();
            }
        }

        /// <summary>
        /// Serialize state to treeattributes.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetInt("cokeAdded", CokeAdded);
            tree.SetBool("lit", Lit);
            tree.SetDouble("burningUntilTotalHours", BurningUntilTotalHours);
            tree.SetBool("firingComplete", FiringComplete);
            tree.SetFloat("meshAngle", MeshAngle);
            tree.SetBool("multiblockValid", multiblockValid);

            // Serialize inventory
            ITreeAttribute invTree = new TreeAttribute();
            CrucibleInventory.ToTreeAttributes(invTree);
            tree["crucibleInv"] = invTree;
        }

        /// <summary>
        /// Get client-side HUD info string.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            // Crucibles
            int crucibleCount = 0;
            for (int i = 0; i < 4; i++)
            {
                if (!CrucibleInventory[i].Empty) crucibleCount++;
            }

            if (crucibleCount > 0)
            {
                string type = FiringComplete ? "Steel Crucible" : "Sealed Crucible";
                dsc.AppendLine(crucibleCount + "x " + type + (crucibleCount > 1 ? "s" : ""));
            }

            // Coke progress
            dsc.AppendLine("Coke: " + CokeAdded + " / " + MaxCoke);

            // Firing status
            if (FiringComplete)
            {
                dsc.AppendLine("Firing complete! Right-click to collect.");
            }
            else if (Lit)
            {
                // A negative remaining time means the deadline has passed but completion is
                // waiting, for example for the area to load or the next server tick.
                double remaining = BurningUntilTotalHours - Api.World.Calendar.TotalHours;
                if (remaining > 0)
                {
                    dsc.AppendLine(string.Format("Firing: {0:0.#} hours remaining", remaining));
                }
                else
                {
                    dsc.AppendLine("Firing complete soon...");
                }
            }
        }

        /// <summary>
        /// Called when the multi-block is broken (controller block removed).
        /// Drops contents in the furnace well region.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            Vintagestory.API.MathTools.Vec3d dropPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);

            // Drop crucibles from inventory
            for (int i = 0; i < 4; i++)
            {
                if (!CrucibleInventory[i].Empty)
                {
                    Api.World.SpawnItemEntity(CrucibleInventory[i].Itemstack, dropPos);
                    CrucibleInventory[i].Itemstack = null;
                }
            }

            // Drop added coke if any
            if (CokeAdded > 0)
            {
                Item cokeItem = Api.World.GetItem(CokeCode);
                if (cokeItem != null)
                {
                    // All added coke is returned, including coke already burned in a lit or
                    // finished furnace.
                    Api.World.SpawnItemEntity(new ItemStack(cokeItem, CokeAdded), dropPos);
                }
            }

            // The sound is stopped in all three removal paths because the looping sound is not
            // disposed when finished and would keep playing otherwise.
            StopAmbientSound();
            base.OnBlockBroken(byPlayer);
        }

        /// <summary>
        /// Called when the block entity is removed from the world.
        /// </summary>
        public override void OnBlockRemoved()
        {
            StopAmbientSound();
            base.OnBlockRemoved();
        }

        /// <summary>
        /// Called when block entity is unloaded from memory.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            StopAmbientSound();
            base.OnBlockUnloaded();
        }

        #endregion
    }
}
