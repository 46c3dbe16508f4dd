/*
 * Draws footprint decals as small textured quads on the client and keeps them in two shared
 * stores: an instance dictionary keyed by footprint id, and a static index of lists keyed by block
 * position that the spacing check and the removal helpers use. AddFootprint checks and places a
 * print, then writes it into both stores. Each frame, OnRenderFrame sorts the prints near the
 * camera into buckets by texture, binds each texture once, and draws every print with its own
 * uniforms. Four quad meshes are uploaded once at construction: GetMeshRef picks one per print,
 * and GetDecalHalfSize returns the matching half extents. The shader is built from in-memory
 * source, is rebuilt whenever shaders reload, and Dispose clears the state and queues GPU cleanup
 * on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using components.Footprints;
using Footprints.src.managers.rendering;
using Footprints.src.utils;

namespace Footprints
{
    public class FootprintRenderer : IRenderer, IDisposable
    {
        private readonly ICoreClientAPI capi;

        public double RenderOrder => 0.5;
        /// <summary>
        /// Distance reported to the engine as this renderer's range. Visibility itself is cut
        /// separately by the configured RenderDistance in OnRenderFrame.
        /// </summary>
        public int RenderRange => 80;

        /// <summary>
        /// Quad meshes in four footprint sizes, uploaded once in Init and deleted in the
        /// main-thread cleanup task queued by Dispose.
        /// </summary>
        private MeshRef quadRef_small, quadRef_small_rect, quadRef_medium, quadRef_large;
        /// <summary>
        /// Every live footprint, keyed by its Id. Its count is compared against MaxFootprints
        /// before a new print is accepted.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<int, Footprint> footprints = new();

        private IShaderProgram shader;
        /// <summary>
        /// The same stage is used to register and to unregister, so changing it in one place only
        /// would leave the renderer registered.
        /// </summary>
        private EnumRenderStage _RenderStage = EnumRenderStage.AfterOIT;
        /// <summary>
        /// Fade factor in the range 0 to 1 that ramps toward 1 while sneaking when RequireSneaking
        /// is on, and is fixed at 1 otherwise.
        /// </summary>
        private float sneakFadeAlpha = 0f;
        /// <summary>
        /// Time in seconds of the last missing-texture error per texture, used to throttle that log
        /// message.
        /// </summary>
        private readonly Dictionary<EPrintTexture, double> lastWarningTime = new();
        /// <summary>
        /// Per-frame buckets of visible prints by texture. The lists are cleared and reused each
        /// frame rather than reallocated.
        /// </summary>
        private readonly Dictionary<EPrintTexture, List<Footprint>> _visibleByTexture = new();

        public FootprintRenderer(ICoreClientAPI capi)
        {
            this.capi = capi;
            // Init uploads meshes and registers the renderer, so the client render API must be
            // usable when this constructor runs.
            Init();
        }

        /// <summary>
        /// Initializes quad meshes, shaders, and render event registration
        /// </summary>
        private void Init()
        {
            // Upload generic quad mesh
            MeshData quadModel = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.14f, 0.14f);
            // The last two arguments are the quad's width and height: 0.1 × 0.2 here, and 0.14,
            // 0.2 and 0.33 squares for the others. GetDecalHalfSize halves these numbers.
            MeshData quadModel_rect = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.1f, 0.2f);
            MeshData quadModel_medium = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.2f, 0.2f);
            MeshData quadModel_large = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.33f, 0.33f);

            // Vertex colours are dropped before upload. The vertex shader reads only position and
            // UV.
            quadModel.Rgba = quadModel_rect.Rgba = quadModel_medium.Rgba = quadModel_large.Rgba = null;

            quadRef_small = capi.Render.UploadMesh(quadModel);
            quadRef_small_rect = capi.Render.UploadMesh(quadModel_rect);
            quadRef_medium = capi.Render.UploadMesh(quadModel_medium);
            quadRef_large = capi.Render.UploadMesh(quadModel_large);

            // Load textures
            TexturesManager.LoadAtlas(capi);
            // The atlas is loaded before the shader is built. Both reload hooks are subscribed
            // below so that each is rebuilt when the engine reloads shaders or textures.
            LoadShader();

            capi.Event.ReloadShader += LoadShader;
            capi.Event.ReloadTextures += OnReloadTextures;

            // Register render event
            capi.Event.RegisterRenderer(this, _RenderStage);
        }

        /// <summary>
        /// Reload footprint atlases upon texture reload
        /// </summary>
        private void OnReloadTextures()
        {
            TexturesManager.LoadAtlas(capi);
        }

        /// <summary>
        /// Adds a new footprint to the renderer, ensuring it's not too close to existing ones based on the minimal distance config.
        /// </summary>
        /// <param name="pos"> The position of the footprint. </param>
        /// <param name="yawDeg"> The yaw rotation of the footprint in degrees, relative to the entity's yaw. </param>
        /// <param name="isForPlayer"> Whether the footprint is for the player or not. </param>
        /// <param name="leftFoot"> Whether the footprint is for the left foot or not. </param>
        /// <param name="intensity"> The intensity of the footprint, relative to the depth value of the entity's position block</param>
        /// <param name="texture"> The texture of the footprint. </param>
        /// <returns> The position of the added footprint, or null if it wasn't added due to being too close to an existing one. </returns>
        public Vec3f AddFootprint(Entity entity, Vec3f pos, float yawDeg, bool isForPlayer, bool leftFoot, float intensity, EPrintTexture texture, int textureIndex, float sizeMultiplier)
        {
            // The cap check runs first, so no position processing happens once MaxFootprints
            // prints exist.
            if (footprints.Count >= Core.ConfigClient.MaxFootprints || capi?.World == null || capi?.World.Player == null || pos == null)
                return null;

            // ProcessPos gets a clone, so the caller's vector is not the one handed to it. A null
            // result rejects the print.
            pos = Footprint.ProcessPos(pos.Clone(), entity);

            if (pos == null)
                return null;

            // The spacing check is skipped entirely when MinimalDistance is 0 or less.
            if (Core.ConfigClient.MinimalDistance > 0 && IsTooClose(pos, Core.ConfigClient.MinimalDistance))
                return null;


            // The squared 3D distance to the player is compared with RenderDistance squared, which
            // avoids a square root. For example, RenderDistance 32 gives a limit of 1024.
            double squaredDist = capi.World.Player.Entity.Pos.XYZ.SquareDistanceTo(pos.X, pos.Y, pos.Z);
            Footprint fp = new Footprint(pos, yawDeg, isForPlayer, leftFoot, intensity, texture, squaredDist <= Core.ConfigClient.RenderDistance * Core.ConfigClient.RenderDistance, textureIndex);

            footprints[fp.Id] = fp;
            if (entity is EntityPlayer playerEntity)
            {
                // A player's print takes its base size from the watched "entitySize" attribute,
                // defaulting to 1. Other entities with a positive SizeGrowthFactor use 0.75, and
                // the rest keep the Footprint default.
                fp.Size = playerEntity.WatchedAttributes.GetFloat("entitySize", 1f);
            }
            else if (entity.Properties.Client.SizeGrowthFactor > 0f)
            {
                fp.Size = 0.75f;
            }
            // The base size is scaled, then clamped to 0.1–10. For example, 0.75 × 20 = 15 becomes
            // 10, and 1 × 0.05 becomes 0.1.
            fp.Size = Math.Clamp(fp.Size * sizeMultiplier, 0.1f, 10f);

            // The block key uses Math.Floor so negative coordinates map correctly: (-0.3, 64.02,
            // 5.9) gives block (-1, 64, 5), where a plain int cast would give 0 for X.
            BlockPos blockPos = new BlockPos((int)Math.Floor(fp.Position.X), (int)Math.Floor(fp.Position.Y), (int)Math.Floor(fp.Position.Z));
            // New lists are created with the print already in them. Existing lists are appended
            // under the lock that RemoveFootprint and IsTooClose also take on the same list.
            footprintsByBlock.AddOrUpdate(blockPos, _ => new List<Footprint> { fp }, (_, list) => { lock (list) { list.Add(fp); } return list; });

            return pos;
        }

        /// <summary>
        /// Removes the print from the block index found by flooring its position, and drops the
        /// block's entry once its list becomes empty.
        /// </summary>
        public static void RemoveFootprint(Footprint fp)
        {
            var blockPos = new BlockPos((int)Math.Floor(fp.Position.X), (int)Math.Floor(fp.Position.Y), (int)Math.Floor(fp.Position.Z));

            if (footprintsByBlock.TryGetValue(blockPos, out var list))
            {
                lock (list)
                {
                    list.Remove(fp);
                    if (list.Count == 0)
                        footprintsByBlock.TryRemove(blockPos, out _);
                }
            }
        }

        /// <summary>
        /// Drops the whole list for that block from the static index. Prints in the instance id
        /// dictionary stay there.
        /// </summary>
        public static void RemoveAllAtPos(BlockPos blockPos)
        {
            footprintsByBlock.TryRemove(blockPos, out var list);
        }

        /// <summary>
        /// Searches the 3×3 blocks around the new position at the same floored Y. A print counts as
        /// too close when Y is within 0.5 and both X and Z are within minDistance, which is a
        /// square test rather than a circle. With minDistance 0.3, a print at (10.2, 64.0, 5.1)
        /// blocks a new one at (10.4, 64.1, 5.3).
        /// </summary>
        private bool IsTooClose(Vec3f newPos, float minDistance)
        {
            int cx = (int)Math.Floor(newPos.X);
            int cy = (int)Math.Floor(newPos.Y);
            int cz = (int)Math.Floor(newPos.Z);

            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    BlockPos key = new BlockPos(cx + dx, cy, cz + dz);
                    if (footprintsByBlock.TryGetValue(key, out var list))
                    {
                        lock (list)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                Footprint fp = list[i];
                                if (Math.Abs(fp.Position.Y - newPos.Y) <= 0.5f
                                    && Math.Abs(fp.Position.X - newPos.X) < minDistance
                                    && Math.Abs(fp.Position.Z - newPos.Z) < minDistance)
                                    return true;
                            }
                        }
                    }
                }

            return false;
        }

        /// <summary>
        /// Main rendering frame: binds shader, sets projection/view matrices,
        /// draws all footprints
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (capi.World?.Player?.Entity == null)
                return;

            if (footprints.IsEmpty || !Core.ConfigClient.FootprintEffect)
                return;

            // The fade step is deltaTime divided by the configured speed in seconds. With
            // SneakFadeInSpeed 0.5 and frames of 0.1 s, alpha rises by 0.2 per frame and reaches 1
            // after 5 frames.
            if (Core.ConfigClient.RequireSneaking)
            {
                if (capi.World.Player.Entity.Controls.Sneak)
                    sneakFadeAlpha = Math.Min(1f, sneakFadeAlpha + deltaTime / Core.ConfigClient.SneakFadeInSpeed);
                else
                    sneakFadeAlpha = Math.Max(0f, sneakFadeAlpha - deltaTime / Core.ConfigClient.SneakFadeOutSpeed);
            }
            else
            {
                sneakFadeAlpha = 1f;
            }

            // When fully faded out, the frame returns before any shader or GL state is touched.
            if (sneakFadeAlpha <= 0.0f) return;

            bool lowRes = Core.ConfigClient.LowResolution;

            shader.Use();
            shader.UniformMatrix("projectionMatrix", capi.Render.CurrentProjectionMatrix);
            // The view matrix is origin-based, so each print's position is uploaded relative to
            // the camera below, which keeps float precision far from the world origin.
            shader.UniformMatrix("modelViewMatrix", capi.Render.CameraMatrixOriginf);

            // Pass the fog stuff to the shader
            shader.Uniform("rgbaFogIn", capi.Render.FogColor);
            shader.Uniform("fogDensityIn", capi.Render.FogDensity);
            shader.Uniform("flatFogDensity", capi.Ambient.BlendedFlatFogDensity);
            shader.Uniform("fogMinIn", capi.Render.FogMin);
            shader.Uniform("flatFogStart", capi.Ambient.BlendedFlatFogYPosForShader);

            // Blending is enabled for the draw and switched off again after shader.Stop at the end
            // of the frame.
            capi.Render.GlToggleBlend(true);
            Vec3d camPos = capi.World.Player.Entity.CameraPos;
            // Culling below uses only horizontal X/Z distance, unlike the 3D distance used in
            // AddFootprint.
            float maxDistSq = Core.ConfigClient.RenderDistance * Core.ConfigClient.RenderDistance;

            #region Prepare Arrays
            foreach (var list in _visibleByTexture.Values)
            {
                list.Clear();
            }

            foreach (var kvp in footprints)
            {
                Footprint fp = kvp.Value;
                float dx = (float)(fp.Position.X - camPos.X);
                float dz = (float)(fp.Position.Z - camPos.Z);
                if (dx * dx + dz * dz > maxDistSq) continue;

                if (!_visibleByTexture.TryGetValue(fp.Texture, out var bucket))
                {
                    bucket = new List<Footprint>();
                    _visibleByTexture[fp.Texture] = bucket;
                }

                bucket.Add(fp);
            }
            #endregion

            int drawnThisFrame = 0;
            bool limitReached = false;

            #region Render Loop
            // MaxVisibleFootprints caps draws across all textures together. Buckets are visited in
            // dictionary order, so that order decides which textures lose prints when the cap is
            // hit.
            foreach (var pair in _visibleByTexture)
            {
                if (limitReached) break;

                EPrintTexture texture = pair.Key;
                List<Footprint> footprints = pair.Value;
                if (footprints.Count == 0) continue;

                int textureId = TexturesManager.GetTexture(lowRes, texture);

                // A texture id of -1 means the atlas is missing. The bucket is skipped, with at
                // most one error per texture every 600 seconds.
                if (textureId == -1)
                {
                    double now = capi.World.ElapsedMilliseconds / 1000d;
                    if (!lastWarningTime.TryGetValue(texture, out double last) || now - last > 600)
                    {
                        capi.Logger.Error($"[FootprintRenderer] Texture for [{texture}] not found, skipping.");
                        lastWarningTime[texture] = now;
                    }
                    continue;
                }

                capi.Render.BindTexture2d(textureId);

                foreach (var fp in footprints)
                {
                    if (drawnThisFrame >= Core.ConfigClient.MaxVisibleFootprints)
                    {
                        limitReached = true;
                        break;
                    }

                    // The counter is incremented before the UV checks, so prints skipped for
                    // missing UVs or dimensions still count toward the draw cap.
                    drawnThisFrame++;

                    // UVs are looked up once, normalised by the image size, and cached on the
                    // footprint for later frames.
                    if (!fp.TextureCoords.HasValue)
                    {
                        var uv = UVCoordStorage.GetCoords(fp, lowRes);
                        if (!uv.HasValue) continue;

                        Vector2? dim = UVCoordStorage.GetImageDimension(lowRes, fp.Texture);
                        if (!dim.HasValue) continue;

                        fp.TextureCoords = UVCoordStorage.NormalizeUV(uv.Value, dim.Value.X, dim.Value.Y);
                    }

                    if (fp.TextureCoords.HasValue)
                    {
                        var tc = fp.TextureCoords.Value;
                        // For the left foot, X and Z of the cached rectangle are swapped, which
                        // mirrors the texture horizontally. V is unchanged.
                        Vec2f uvMin = fp.LeftFoot ? new Vec2f(tc.Z, tc.Y) : new Vec2f(tc.X, tc.Y);
                        Vec2f uvMax = fp.LeftFoot ? new Vec2f(tc.X, tc.W) : new Vec2f(tc.Z, tc.W);

                        // Set uniforms
                        shader.Uniform("worldPos", new Vec3f(
                            (float)(fp.Position.X - camPos.X),
                            (float)(fp.Position.Y - camPos.Y),
                            (float)(fp.Position.Z - camPos.Z)
                        ));

                        // The absolute Y is passed separately because the flat fog in the fragment
                        // shader depends on world height, not on a camera-relative position.
                        shader.Uniform("worldPosY", fp.Position.Y);
                        shader.Uniform("sinYaw", fp.SinYaw);
                        shader.Uniform("cosYaw", fp.CosYaw);
                        shader.Uniform("sizeScale", fp.Size);
                        // Final opacity is the product of the print's remaining-life value, the
                        // sneak fade and the configured opacity. For example, 0.5 × 1 × 0.8 = 0.4.
                        shader.Uniform("alphaMul", fp.RemainingLifeFraction * sneakFadeAlpha * Core.ConfigClient.FootprintOpacity);
                        shader.Uniform("uvMin", uvMin);
                        shader.Uniform("uvMax", uvMax);

                        capi.Render.RenderMesh(GetMeshRef(fp));
                    }
                }
            }
            #endregion

            // Stop shader
            shader.Stop();
            capi.Render.GlToggleBlend(false);
        }

        /// <summary>
        /// Counts the prints bucketed in the last frame, including those cut off by
        /// MaxVisibleFootprints.
        /// </summary>
        public int GetVisibleFootprintCount()
        {
            int count = 0;
            foreach (var list in _visibleByTexture.Values)
            {
                count += list.Count;
            }
            return count;
        }

        /// <summary>
        /// Size type 1 selects a small quad: hare and raccoon use the rectangle for index 1, while
        /// bird, hedgehog and squirrel use it for index 0. Type 2 is medium, 3 is large, and any
        /// other value falls back to medium.
        /// </summary>
        public MeshRef GetMeshRef(Footprint fp)
        {
            switch (UVCoordStorage.GetSizeTypeFromTexture(fp.Texture))
            {
                case 1:
                    switch (fp.Texture)
                    {
                        case EPrintTexture.hare:
                        case EPrintTexture.raccoon:
                            if (fp.TextureIndex == 1)
                                return quadRef_small_rect;
                            else
                                return quadRef_small;
                        case EPrintTexture.bird:
                        case EPrintTexture.hedgehog:
                        case EPrintTexture.squirrel:
                            if (fp.TextureIndex == 0)
                                return quadRef_small_rect;
                            else
                                return quadRef_small;
                        default:
                            return quadRef_small;
                    }
                case 2:
                    return quadRef_medium;
                case 3:
                    return quadRef_large;
            }

            return quadRef_medium;
        }

        /// <summary>
        /// Returns the half dimensions of a footprint decal in world blocks.
        /// </summary>
        public static (double halfW, double halfH) GetDecalHalfSize(EPrintTexture tex, int texIndex)
        {
            // Mirrors GetMeshRef's choice and returns half of each mesh's width and height: 0.14 /
            // 2 = 0.07 and 0.33 / 2 = 0.165. Both methods must change together with the mesh sizes
            // in Init.
            switch (UVCoordStorage.GetSizeTypeFromTexture(tex))
            {
                case 1: // small — mesh is 0.1 × 0.2 (rect) or 0.14 × 0.14 (square)
                    bool isRect = tex switch {
                        EPrintTexture.hare or EPrintTexture.raccoon => texIndex == 1,
                        EPrintTexture.bird or EPrintTexture.hedgehog or EPrintTexture.squirrel => texIndex == 0,
                        _ => false
                    };
                    return isRect ? (0.05, 0.1) : (0.07, 0.07);
                case 3: // large
                    return (0.165, 0.165);
                default: // medium
                    return (0.1, 0.1);
            }
        }

        public void Dispose()
        {
            // The block index is static, so it is cleared even during shutdown: a later renderer
            // would otherwise find the old prints in it.
            footprintsByBlock.Clear();

            // During shutdown the rest of the cleanup is skipped, including the event unhooking.
            if (capi.IsShuttingDown)
                return;

            capi.Event.ReloadShader -= LoadShader;
            capi.Event.ReloadTextures -= OnReloadTextures;

            // Renderer unregistration and GPU deletions are queued as a main-thread task, while
            // the in-memory collections below are cleared immediately.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                capi.Event.UnregisterRenderer(this, _RenderStage);
                shader?.Dispose();
                capi.Render.DeleteMesh(quadRef_small);
                capi.Render.DeleteMesh(quadRef_small_rect);
                capi.Render.DeleteMesh(quadRef_medium);
                capi.Render.DeleteMesh(quadRef_large);
            }, "FootprintRendererCleanup");

            footprints.Clear();
            lastWarningTime.Clear();
        }

        /// <summary>
        /// Disposes any previous program, builds and registers a new one named "footprintshader",
        /// and compiles it. It returns true whatever the compile result.
        /// </summary>
        private bool LoadShader()
        {
            shader?.Dispose();
            shader = capi.Shader.NewShaderProgram();
            shader.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
            shader.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);

            shader.VertexShader.Code = VertexShaderCode();
            shader.FragmentShader.Code = FragmentShaderCode();

            capi.Shader.RegisterMemoryShaderProgram("footprintshader", shader);
            shader.Compile();
            return true;
        }

        /// <summary>
        /// The rotX matrix is written column-major and maps (x, y, z) to (x, -z, y), laying the
        /// upright quad flat on the ground. rotY then turns it by the print's yaw, and it is offset
        /// by the camera-relative position. UVs are interpolated between uvMin and uvMax.
        /// </summary>
        private string VertexShaderCode()
        {
            return @"
            #version 330 core
            in vec3 vertex;
            in vec2 uvIn;

            uniform mat4 projectionMatrix;
            uniform mat4 modelViewMatrix;
            uniform vec3 worldPos;

            uniform float sinYaw;
            uniform float cosYaw;
            uniform float sizeScale;
            uniform vec2 uvMin;
            uniform vec2 uvMax;

            out vec2 uv;

            void main() {
                mat3 rotY = mat3(
                    cosYaw, 0.0, -sinYaw,
                    0.0,    1.0,  0.0,
                    sinYaw, 0.0,  cosYaw
                );

                mat3 rotX = mat3(
                    1.0, 0.0, 0.0,
                    0.0, 0.0, -1.0,
                    0.0, 1.0, 0.0
                );

                vec3 v = rotY * (rotX * (vertex*  sizeScale));
                v += worldPos;

                gl_Position = projectionMatrix * modelViewMatrix * vec4(v, 1.0);
                uv = mix(uvMin, uvMax, uvIn);
            }
            ";
        }

        /// <summary>
        /// Pixels with alpha below 0.05 are discarded. Fog is the larger of distance fog (depth
        /// clamped at 250) and height fog above flatFogStart. Within 8 blocks it is reduced by up
        /// to 0.9, but not below min(0.04, fog), then fogMin is added and the result clamped to
        /// 0–1. That amount tints the colour toward the fog colour and fades the alpha.
        /// </summary>
        private string FragmentShaderCode()
        {
            return @"
                #version 330 core
                in vec2 uv;
                out vec4 outColor;

                uniform sampler2D tex;
                uniform float alphaMul;

                uniform vec3  worldPos;
                uniform float worldPosY;
                uniform vec4  rgbaFogIn;
                uniform float fogMinIn;
                uniform float fogDensityIn;
                uniform float flatFogDensity;
                uniform float flatFogStart;

                float getFogLevel(float fogMin, float fogDensity, float flatFogDens) {
                    float depth = length(worldPos.xyz);
                    float clampedDepth = min(250.0, depth);

                    float distanceFog = 1.0 - 1.0 / exp(clampedDepth * fogDensity);
                    float heightDiff = worldPosY - flatFogStart;
                    float flatFog = 1.0 - 1.0 / exp(heightDiff * flatFogDens);

                    float val = max(flatFog, distanceFog);
                    float nearnessToPlayer = clamp((8.0 - depth) / 8.0, 0.0, 0.9);

                    val = max(min(0.04, val), val - nearnessToPlayer);
                    val += fogMin;
                    return clamp(val, 0.0, 1.0);
                }

                void main() {
                    vec4 texColor = texture(tex, uv);
                    if (texColor.a < 0.05) discard;

                    vec4 color = vec4(texColor.rgb, texColor.a * alphaMul);

                    float fogAmount = getFogLevel(fogMinIn, fogDensityIn, flatFogDensity);
                    float alpha = color.a * (1.0 - fogAmount);

                    outColor = vec4(mix(color.rgb, rgbaFogIn.rgb, fogAmount), clamp(alpha, 0.0, 1.0));
                }
            ";
        }

        //* STATIC PROPERTIES *//
        public static System.Collections.Concurrent.ConcurrentDictionary<BlockPos, List<Footprint>> footprintsByBlock = new();
    }
}
