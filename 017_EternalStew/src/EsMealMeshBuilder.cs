/*
 * Builds and caches client-side meshes of a cooked meal sitting in a container.
 * GetOrCreateMealInContainerMeshRef looks up an uploaded mesh by hash in the client object cache.
 * On a miss it calls GenMealInContainerMesh, which tesselates the container shape and appends the
 * food mesh from GenFoodMixMesh. GenFoodMixMesh picks a layout, pairs ingredients with its slots,
 * resolves a texture for each slot and tesselates one shape element per slot. The texture source
 * block and the exact texture mappings read from its attributes are shared state, refreshed when
 * block textures load. Uploaded meshes are disposed when the world is left or the system is
 * disposed.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EternalStew
{
    public class EsMealMeshBuilder : ModSystem
    {
        /// <summary>
        /// A resolved slot: one shape element to draw, with the texture code and texture name to
        /// map onto it. IsBrothSurface asks GenFoodMixMesh to use the broth atlas position instead
        /// of the named mapping.
        /// </summary>
        private sealed class SlotAssignment
        {
            public string ShapeElement { get; }
            public string TextureCode { get; }
            public string TextureName { get; }
            public bool IsBrothSurface { get; }
            public SlotAssignment(string shapeElement, string textureCode, string textureName,
                bool isBrothSurface = false)
            {
                ShapeElement = shapeElement;
                TextureCode = textureCode;
                TextureName = textureName;
                IsBrothSurface = isBrothSurface;
            }
        }

        /// <summary>
        /// A meal shape plus its slots in fill order. Null slots become an empty array, so such a
        /// layout produces no assignments and GenFoodMixMesh returns null for it.
        /// </summary>
        private sealed class LayoutDefinition
        {
            public AssetLocation ShapeBase { get; }
            public SlotDefinition[] Slots { get; }
            public LayoutDefinition(AssetLocation shapeBase, SlotDefinition[] slots)
            {
                ShapeBase = shapeBase;
                Slots = slots ?? System.Array.Empty<SlotDefinition>();
            }
        }

        /// <summary>
        /// One place in a meal shape. Its shape element is either a fixed path or chosen per
        /// ingredient by a resolver, and the matcher decides which ingredient may fill it.
        /// </summary>
        private sealed class SlotDefinition
        {
            private readonly string shapeElement;
            private readonly System.Func<EsVisualIngredient, string> shapeElementResolver;
            private readonly System.Func<EsVisualIngredient, bool> matcher;

            public string TextureCode { get; }
            public string DefaultTextureName { get; }
            public string FixedTextureName { get; }
            public bool IsWaterSlot { get; }

            private SlotDefinition(string textureCode, string defaultTextureName, string fixedTextureName,
                bool isWaterSlot, string shapeElement, System.Func<EsVisualIngredient, string> shapeElementResolver,
                System.Func<EsVisualIngredient, bool> matcher)
            {
                TextureCode = textureCode;
                DefaultTextureName = defaultTextureName;
                FixedTextureName = fixedTextureName;
                IsWaterSlot = isWaterSlot;
                this.shapeElement = shapeElement;
                this.shapeElementResolver = shapeElementResolver;
                this.matcher = matcher;
            }

            /// <summary>
            /// Slot with a fixed shape element. The resolver stays null, so ShapeElementFor returns
            /// the fixed path.
            /// </summary>
            public static SlotDefinition Fixed(string textureCode, string shapeElement, System.Func<EsVisualIngredient, bool> matcher,
                string fixedTextureName = null, string defaultTextureName = null)
                => new SlotDefinition(textureCode, defaultTextureName, fixedTextureName, false, shapeElement, null, matcher);

            /// <summary>
            /// Slot whose element is chosen per ingredient. The fixed element is null, so
            /// ShapeElementFor falls through to the resolver.
            /// </summary>
            public static SlotDefinition Dynamic(string textureCode,
                System.Func<EsVisualIngredient, string> shapeElementResolver,
                System.Func<EsVisualIngredient, bool> matcher,
                string fixedTextureName = null, string defaultTextureName = null)
                => new SlotDefinition(textureCode, defaultTextureName, fixedTextureName, false, null, shapeElementResolver, matcher);

            /// <summary>
            /// Water slot: the given name serves as both fixed and default texture name. It has no
            /// matcher, so it never claims an ingredient, and BuildAssignments handles it
            /// separately.
            /// </summary>
            public static SlotDefinition Water(string textureCode, string shapeElement, string fixedTextureName)
                => new SlotDefinition(textureCode, fixedTextureName, fixedTextureName, true, shapeElement, null, null);

            /// <summary>
            /// With no matcher, as for water slots, no ingredient matches.
            /// </summary>
            public bool Matches(EsVisualIngredient ingredient)
                => matcher != null && matcher(ingredient);

            /// <summary>
            /// A non-blank fixed element wins. Otherwise the resolver decides, and the result is
            /// null when neither exists; GenFoodMixMesh then skips the assignment.
            /// </summary>
            public string ShapeElementFor(EsVisualIngredient ingredient)
            {
                if (!string.IsNullOrWhiteSpace(shapeElement))
                {
                    return shapeElement;
                }

                return shapeElementResolver?.Invoke(ingredient);
            }
        }
        /// <summary>
        /// Key in capi.ObjectCache for the hash-to-mesh-ref dictionary. It is shared by
        /// GetMeshRefs, the tesselation-thread lookup and DisposeMeshCache.
        /// </summary>
        private const string MeshCacheKey = "eternalstewMealMeshRefs";
        /// <summary>
        /// Last-resort category textures as (texture code, texture name), with case-insensitive
        /// keys. An entry applies only when its code equals the slot's texture code; for example, a
        /// "vegetable" ingredient in a "vegetable" slot gets "group10".
        /// </summary>
        private static readonly Dictionary<string, (string sourceCode, string textureName)> BroadCategoryFallbacks =
            new Dictionary<string, (string sourceCode, string textureName)>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["meat"] = ("meat", "group6"),
                ["grain"] = ("grain", "group6"),
                ["vegetable"] = ("vegetable", "group10"),
                ["fruit"] = ("fruit", "group5"),
                ["egg"] = ("egg", "group6"),
                ["topping"] = ("topping", "honey"),
                ["liquid"] = ("water", "group2"),
                ["cheese"] = ("cheese", "group5")
            };
        /// <summary>
        /// Keyed by ingredient source-code path. Index 0 holds a texture code and index 1 a texture
        /// name, both read from the texture source block's "textureMapping" attribute.
        /// </summary>
        private readonly Dictionary<string, string[]> exactTextureMappings =
            new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Slots are filled in order, each by the first unused matching ingredient, so this layout
        /// shows at most four vegetable ingredients.
        /// </summary>
        private static readonly LayoutDefinition VegetableStewLayout = new LayoutDefinition(
            new AssetLocation("block/food/meal/vegetable-stew"),
            new[]
            {
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 1/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 2/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 3/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 4/*", MatchCategory("vegetable"))
            });
        private static readonly LayoutDefinition MeatyStewLayout = new LayoutDefinition(
            new AssetLocation("block/food/meal/meaty-stew"),
            new[]
            {
                SlotDefinition.Fixed("meat", "bowl/meat stew/*", MatchCategory("meat")),
                SlotDefinition.Fixed("egg", "bowl/egg/*", MatchCategory("egg")),
                SlotDefinition.Fixed("egg", "bowl/egg2/*", MatchCategory("egg")),
                SlotDefinition.Dynamic("meat",
                    ingredient => GetMeatyExtraElement(ingredient, secondary: false),
                    MatchCategory("meat")),
                SlotDefinition.Dynamic("meat",
                    ingredient => GetMeatyExtraElement(ingredient, secondary: true),
                    MatchCategory("meat")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 1/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 2/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("fruit", "bowl/fruit 1/*", MatchCategory("fruit")),
                SlotDefinition.Fixed("topping", "bowl/topping/*", MatchCategory("topping"))
            });
        /// <summary>
        /// The water slot is drawn only when the descriptor has broth, and it never uses up an
        /// ingredient.
        /// </summary>
        private static readonly LayoutDefinition SoupLayout = new LayoutDefinition(
            new AssetLocation("block/food/meal/soup"),
            new[]
            {
                SlotDefinition.Water("water", "bowl/water", "group2"),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable base 1/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable base 2/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable base 3/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("meat", "bowl/meat/*", MatchCategory("meat")),
                SlotDefinition.Fixed("egg", "bowl/egg/*", MatchCategory("egg"))
            });
        /// <summary>
        /// Porridge fills its grain slot first, then fruit, vegetable and topping slots in listed
        /// order.
        /// </summary>
        private static readonly LayoutDefinition PorridgeLayout = new LayoutDefinition(
            new AssetLocation("block/food/meal/porridge"),
            new[]
            {
                SlotDefinition.Fixed("grain", "bowl/grain/*", MatchCategory("grain")),
                SlotDefinition.Fixed("fruit", "bowl/fruit 1/*", MatchCategory("fruit")),
                SlotDefinition.Fixed("fruit", "bowl/fruit 2/*", MatchCategory("fruit")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 1/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable 2/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("topping", "bowl/topping/*", MatchCategory("topping"))
            });
        /// <summary>
        /// These slots use texture codes "scrambledegg" and "cheese" with default names. An egg
        /// ingredient's category fallback has code "egg", which differs from "scrambledegg", so
        /// without an exact or token mapping it falls to "group7".
        /// </summary>
        private static readonly LayoutDefinition ScrambledEggsLayout = new LayoutDefinition(
            new AssetLocation("block/food/meal/scrambledeggs"),
            new[]
            {
                SlotDefinition.Fixed("scrambledegg", "bowl/egg1/*", MatchCategory("egg"),
                    defaultTextureName: "group7"),
                SlotDefinition.Fixed("scrambledegg", "bowl/egg2/*", MatchCategory("egg"),
                    defaultTextureName: "group7"),
                SlotDefinition.Fixed("scrambledegg", "bowl/egg3/*", MatchCategory("egg"),
                    defaultTextureName: "group7"),
                SlotDefinition.Fixed("cheese", "bowl/cheese2/*", MatchCategory("cheese"),
                    defaultTextureName: "group5"),
                SlotDefinition.Fixed("cheese", "bowl/cheese3/*", MatchCategory("cheese"),
                    defaultTextureName: "group5"),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable2/*", MatchCategory("vegetable")),
                SlotDefinition.Fixed("vegetable", "bowl/vegetable3/*", MatchCategory("vegetable"))
            });

        /// <summary>
        /// Null until StartClientSide runs, and every builder method returns null while it is null.
        /// </summary>
        private ICoreClientAPI capi;
        /// <summary>
        /// Block whose textures back EsTextureSource and whose attributes supply
        /// exactTextureMappings.
        /// </summary>
        private Block textureSourceBlock;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Client;
        }

        /// <summary>
        /// Leaving the world frees the mesh cache. Reloading block textures refreshes the texture
        /// source block and its mappings.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            capi = api;
            api.Event.LeaveWorld += OnLeaveWorld;
            api.Event.BlockTexturesLoaded += OnBlockTexturesLoaded;
        }

        /// <summary>
        /// Releases the uploaded meshes before base disposal.
        /// </summary>
        public override void Dispose()
        {
            DisposeMeshCache();
            base.Dispose();
        }

        /// <summary>
        /// Returns a cached or freshly uploaded mesh ref for this container, descriptor and offset.
        /// It returns null for missing arguments, contents with nothing to render, or a failed
        /// build.
        /// </summary>
        public MultiTextureMeshRef GetOrCreateMealInContainerMeshRef(Block containerBlock, EsVisualDescriptor descriptor,
            Vec3f foodTranslate = null)
        {
            if (capi == null || containerBlock == null || descriptor == null || !descriptor.HasRenderableContents)
            {
                return null;
            }

            // Tesselation threads must marshal back to the render thread before uploading.
            if (System.Environment.CurrentManagedThreadId == capi.TesselationThreadId)
            {
                // A mesh already uploaded by an earlier main-thread call is returned from the cache.
                // Otherwise the retry on the main thread fills the cache, so this call returns null
                // and a later call with the same arguments finds the uploaded mesh.
                if (capi.ObjectCache.TryGetValue(MeshCacheKey, out object cached)
                    && cached is Dictionary<int, MultiTextureMeshRef> cachedRefs)
                {
                    lock (cachedRefs)
                    {
                        if (cachedRefs.TryGetValue(GetMeshHash(containerBlock, descriptor, foodTranslate),
                                out MultiTextureMeshRef cachedRef))
                        {
                            return cachedRef;
                        }
                    }
                }

                capi.Event.EnqueueMainThreadTask(
                    () => GetOrCreateMealInContainerMeshRef(containerBlock, descriptor, foodTranslate),
                    "eternalstew-createmealmesh");
                return null;
            }

            // Main-thread path: upload is allowed here.
            Dictionary<int, MultiTextureMeshRef> meshRefs = GetMeshRefs();
            int hash = GetMeshHash(containerBlock, descriptor, foodTranslate);

            if (!meshRefs.TryGetValue(hash, out MultiTextureMeshRef meshRef))
            {
                MeshData meshData = GenMealInContainerMesh(containerBlock, descriptor, foodTranslate);
                // A failed build is not cached, so a later call tries to build again.
                if (meshData == null)
                {
                    return null;
                }

                // The lock pairs with the locked read on the tesselation thread.
                lock (meshRefs)
                {
                    meshRefs[hash] = meshRef = capi.Render.UploadMultiTextureMesh(meshData);
                }
            }

            return meshRef;
        }

        /// <summary>
        /// Tesselates the container with its own rotation and texture source, then appends the food
        /// mesh. The food mesh gets only foodTranslate, not the container rotation.
        /// </summary>
        public MeshData GenMealInContainerMesh(Block containerBlock, EsVisualDescriptor descriptor,
            Vec3f foodTranslate = null)
        {
            if (capi == null || containerBlock?.Shape == null)
            {
                return null;
            }

            CompositeShape compositeShape = containerBlock.Shape;
            // The Once variants avoid doubling a prefix or extension already present, so "block/x"
            // and "shapes/block/x.json" both become "shapes/block/x.json".
            AssetLocation shapePath = compositeShape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            Shape shape = Shape.TryGet(capi, shapePath);
            if (shape == null)
            {
                return null;
            }

            MeshData containerMesh;
            capi.Tesselator.TesselateShape("eternalstewmeal", shape, out containerMesh,
                capi.Tesselator.GetTextureSource(containerBlock),
                new Vec3f(compositeShape.rotateX, compositeShape.rotateY, compositeShape.rotateZ));

            // Without food the bare container mesh is still returned.
            MeshData foodMesh = GenFoodMixMesh(descriptor, foodTranslate);
            if (foodMesh != null)
            {
                containerMesh.AddMeshData(foodMesh);
            }

            return containerMesh;
        }

        /// <summary>
        /// Builds the food mesh alone: the rot shape for rotten meals, otherwise one tesselated
        /// element per filled layout slot, merged and then offset by foodTranslate.
        /// </summary>
        public MeshData GenFoodMixMesh(EsVisualDescriptor descriptor, Vec3f foodTranslate = null)
        {
            if (capi == null || descriptor == null || !descriptor.HasRenderableContents)
            {
                return null;
            }

            // Loaded lazily in case this runs before BlockTexturesLoaded has fired.
            EnsureTextureSourceBlock();
            if (textureSourceBlock == null)
            {
                return null;
            }

            // A new source per call, whose current mapping is changed before each slot is
            // tesselated.
            EsTextureSource textureSource = new EsTextureSource(capi, textureSourceBlock);

            // A rotten meal replaces the whole layout with the single rot shape, whatever the
            // ingredients are.
            if (descriptor.Rotten)
            {
                Shape rottenShape = Shape.TryGet(capi, new AssetLocation("shapes/block/food/meal/rot.json"));
                if (rottenShape == null)
                {
                    return null;
                }

                capi.Tesselator.TesselateShape("eternalstewrot", rottenShape, out MeshData rottenMesh, textureSource);
                if (foodTranslate != null)
                {
                    rottenMesh.Translate(foodTranslate);
                }

                return rottenMesh;
            }

            // ResolveLayout falls back to the vegetable stew, so this null check only guards the
            // call.
            LayoutDefinition layout = ResolveLayout(descriptor.Layout);
            if (layout == null)
            {
                return null;
            }

            Shape shape = ResolveShape(layout.ShapeBase);
            if (shape == null)
            {
                return null;
            }

            // The first part becomes the base mesh. If no assignment survives, null is returned
            // and the container is drawn empty.
            MeshData meshData = null;
            foreach (SlotAssignment assignment in BuildAssignments(layout, descriptor))
            {
                if (string.IsNullOrWhiteSpace(assignment.ShapeElement)
                    || string.IsNullOrWhiteSpace(assignment.TextureCode)
                    || string.IsNullOrWhiteSpace(assignment.TextureName))
                {
                    continue;
                }

                // If the broth texture cannot be placed in the atlas, the slot falls back to its
                // named mapping.
                TextureAtlasPosition brothTexPos = assignment.IsBrothSurface
                    ? ResolveBrothTexturePosition(descriptor.BrothTexture)
                    : null;
                if (brothTexPos != null)
                {
                    textureSource.SetCurrentTexture(assignment.TextureCode, brothTexPos);
                }
                else
                {
                    textureSource.SetCurrentMapping(assignment.TextureCode, assignment.TextureName);
                }

                // The whole shape is tesselated but limited to this one element, so two slots
                // naming the same element would draw it twice.
                capi.Tesselator.TesselateShape("eternalstewmealpart", shape, out MeshData partMesh, textureSource,
                    null, 0, 0, 0, null, new string[] { assignment.ShapeElement });
                if (meshData == null)
                {
                    meshData = partMesh;
                }
                else
                {
                    meshData.AddMeshData(partMesh);
                }
            }

            // Translated once at the end so every part moves together.
            if (meshData != null && foodTranslate != null)
            {
                meshData.Translate(foodTranslate);
            }

            return meshData;
        }

        /// <summary>
        /// Tries the requested texture first, then EsBrothVisuals.DefaultTexture when insertion
        /// returns false or throws. It returns null if both fail or no texture is given.
        /// </summary>
        private TextureAtlasPosition ResolveBrothTexturePosition(AssetLocation texture)
        {
            if (capi == null || texture == null) return null;
            try
            {
                if (capi.BlockTextureAtlas.GetOrInsertTexture(texture, out _,
                        out TextureAtlasPosition p)) return p;
            }
            catch { }
            AssetLocation fallback = EsBrothVisuals.DefaultTexture;
            try
            {
                return capi.BlockTextureAtlas.GetOrInsertTexture(fallback, out _,
                    out TextureAtlasPosition p2) ? p2 : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs only while no block is set. The namespaced code is tried before the bare one, and
        /// the mappings are rebuilt even when neither is found, which leaves them empty.
        /// </summary>
        private void EnsureTextureSourceBlock()
        {
            if (textureSourceBlock != null || capi?.World == null)
            {
                return;
            }

            textureSourceBlock = capi.World.GetBlock(new AssetLocation("game:claypot-blue-cooked"))
                ?? capi.World.GetBlock(new AssetLocation("claypot-blue-cooked"));
            RebuildExactTextureMappings();
        }

        /// <summary>
        /// Uses the same path normalisation as the container shape in GenMealInContainerMesh.
        /// </summary>
        private Shape ResolveShape(AssetLocation shapeBase)
        {
            if (capi == null || shapeBase == null)
            {
                return null;
            }

            AssetLocation shapePath = shapeBase.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            return Shape.TryGet(capi, shapePath);
        }

        /// <summary>
        /// Greedy pass in slot order where each ingredient fills at most one slot. With three fruit
        /// ingredients in porridge, the first two fill "fruit 1" and "fruit 2" and the third is not
        /// drawn.
        /// </summary>
        private IEnumerable<SlotAssignment> BuildAssignments(LayoutDefinition layout, EsVisualDescriptor descriptor)
        {
            var results = new List<SlotAssignment>();
            EsVisualIngredient[] effectiveIngredients = descriptor.Ingredients ?? System.Array.Empty<EsVisualIngredient>();
            var used = new bool[effectiveIngredients.Length];

            foreach (SlotDefinition slot in layout.Slots)
            {
                if (slot.IsWaterSlot)
                {
                    if (descriptor.HasBroth)
                    {
                        // Without a broth texture, the water surface uses the named mapping, which
                        // falls back to "group2".
                        bool brothSurface = descriptor.BrothTexture != null;
                        results.Add(new SlotAssignment(slot.ShapeElementFor(null),
                            slot.TextureCode, slot.FixedTextureName ?? "group2", brothSurface));
                    }

                    continue;
                }

                int matchIndex = FindMatchingIngredient(slot, effectiveIngredients, used);
                if (matchIndex < 0)
                {
                    continue;
                }

                EsVisualIngredient ingredient = effectiveIngredients[matchIndex];
                // Marked used before its texture is resolved, so an ingredient with no texture is
                // not offered to later slots and this slot stays empty.
                used[matchIndex] = true;

                string textureName = ResolveTextureName(slot, ingredient);
                if (string.IsNullOrWhiteSpace(textureName))
                {
                    continue;
                }

                results.Add(new SlotAssignment(slot.ShapeElementFor(ingredient), slot.TextureCode, textureName));
            }

            return results;
        }

        /// <summary>
        /// Returns the first unused matching ingredient in array order, or -1.
        /// </summary>
        private int FindMatchingIngredient(SlotDefinition slot, EsVisualIngredient[] ingredients, bool[] used)
        {
            for (int i = 0; i < ingredients.Length; i++)
            {
                if (used[i])
                {
                    continue;
                }

                if (slot.Matches(ingredients[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Precedence is fixed name, exact mapping by source path, visual token registry, broad
        /// category, then the slot default. Each lookup counts only if its texture code equals the
        /// slot's. For example, a meat ingredient with no exact or token match in a "meat" slot
        /// reaches ("meat", "group6") and gets "group6". A null default makes BuildAssignments skip
        /// the slot.
        /// </summary>
        private string ResolveTextureName(SlotDefinition slot, EsVisualIngredient ingredient)
        {
            if (!string.IsNullOrWhiteSpace(slot.FixedTextureName))
            {
                return slot.FixedTextureName;
            }

            if (ingredient?.SourceCode != null
                && exactTextureMappings.TryGetValue(ingredient.SourceCode.Path, out string[] exactTextureMapping)
                && exactTextureMapping != null
                && exactTextureMapping.Length >= 2
                && exactTextureMapping[0] == slot.TextureCode)
            {
                return exactTextureMapping[1];
            }

            if (!string.IsNullOrWhiteSpace(ingredient?.VisualToken)
                && EsVisualTokenRegistry.Current.TryGetMapping(ingredient.VisualToken, out string tokenTextureCode, out string tokenTextureName)
                && tokenTextureCode == slot.TextureCode)
            {
                return tokenTextureName;
            }

            // Last resort: pick a texture by broad category.
            if (!string.IsNullOrWhiteSpace(ingredient?.BroadCategory)
                && BroadCategoryFallbacks.TryGetValue(ingredient.BroadCategory, out var categoryTexture)
                && categoryTexture.sourceCode == slot.TextureCode)
            {
                return categoryTexture.textureName;
            }

            return slot.DefaultTextureName;
        }

        /// <summary>
        /// Compares case-insensitively. A null ingredient or a null category never matches.
        /// </summary>
        private static System.Func<EsVisualIngredient, bool> MatchCategory(string broadCategory)
            => ingredient => ingredient != null
                && broadCategory.Equals(ingredient.BroadCategory, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Compares tokens case-insensitively. Any token other than fish or poultry, including
        /// null, selects the red meat element, and secondary picks the "2" variant.
        /// </summary>
        private static string GetMeatyExtraElement(EsVisualIngredient ingredient, bool secondary)
        {
            bool isFish = string.Equals(ingredient?.VisualToken, "meat.fish", System.StringComparison.OrdinalIgnoreCase);
            bool isPoultry = string.Equals(ingredient?.VisualToken, "meat.poultry", System.StringComparison.OrdinalIgnoreCase);

            if (isFish)
            {
                return secondary ? "bowl/fish 2/*" : "bowl/fish/*";
            }

            if (isPoultry)
            {
                return secondary ? "bowl/poultry 2/*" : "bowl/poultry/*";
            }

            return secondary ? "bowl/red meat 2/*" : "bowl/red meat/*";
        }

        /// <summary>
        /// Unknown layout values are drawn as vegetable stew.
        /// </summary>
        private LayoutDefinition ResolveLayout(EsMealVisualLayout layout)
        {
            switch (layout)
            {
                case EsMealVisualLayout.MeatyStew:
                    return MeatyStewLayout;
                case EsMealVisualLayout.Soup:
                    return SoupLayout;
                case EsMealVisualLayout.Porridge:
                    return PorridgeLayout;
                case EsMealVisualLayout.ScrambledEggs:
                    return ScrambledEggsLayout;
                case EsMealVisualLayout.VegetableStew:
                default:
                    return VegetableStewLayout;
            }
        }

        /// <summary>
        /// Key text joins container code, the descriptor cache key and the offset with three
        /// decimals; (0.5, 0.12345, 0) gives "0.5/0.123/0". Only the string's hash is stored, so
        /// keys with equal hashes share one cache entry.
        /// </summary>
        private int GetMeshHash(Block containerBlock, EsVisualDescriptor descriptor, Vec3f foodTranslate)
        {
            string foodTranslateKey = foodTranslate == null
                ? string.Empty
                : foodTranslate.X.ToString("0.###") + "/" + foodTranslate.Y.ToString("0.###") + "/" + foodTranslate.Z.ToString("0.###");
            string meshKey = (containerBlock?.Code?.ToShortString() ?? "null")
                + "|"
                + (descriptor?.GetCacheKey() ?? "null")
                + "|"
                + foodTranslateKey;
            return meshKey.GetHashCode();
        }

        /// <summary>
        /// Creates and registers the dictionary on first use. Callers reach it only on the main
        /// thread.
        /// </summary>
        private Dictionary<int, MultiTextureMeshRef> GetMeshRefs()
        {
            if (capi.ObjectCache.TryGetValue(MeshCacheKey, out object meshRefs)
                && meshRefs is Dictionary<int, MultiTextureMeshRef> existing)
            {
                return existing;
            }

            var created = new Dictionary<int, MultiTextureMeshRef>();
            capi.ObjectCache[MeshCacheKey] = created;
            return created;
        }

        /// <summary>
        /// Unlike EnsureTextureSourceBlock, this always looks the block up again, so a texture
        /// reload replaces the block and its mappings.
        /// </summary>
        private void OnBlockTexturesLoaded()
        {
            textureSourceBlock = capi?.World?.GetBlock(new AssetLocation("game:claypot-blue-cooked"))
                ?? capi?.World?.GetBlock(new AssetLocation("claypot-blue-cooked"));
            RebuildExactTextureMappings();
        }

        private void OnLeaveWorld()
        {
            DisposeMeshCache();
        }

        /// <summary>
        /// Disposes every cached ref, then removes the entry so the next GetMeshRefs starts a fresh
        /// dictionary.
        /// </summary>
        private void DisposeMeshCache()
        {
            if (capi?.ObjectCache.TryGetValue(MeshCacheKey, out object meshRefs) == true
                && meshRefs is Dictionary<int, MultiTextureMeshRef> existing)
            {
                foreach (var pair in existing)
                {
                    pair.Value?.Dispose();
                }

                capi.ObjectCache.Remove(MeshCacheKey);
            }
        }

        /// <summary>
        /// Cleared first so stale entries never survive a reload. Entries with fewer than two
        /// values are dropped because ResolveTextureName reads indexes 0 and 1.
        /// </summary>
        private void RebuildExactTextureMappings()
        {
            exactTextureMappings.Clear();

            var textureMapping = textureSourceBlock?.Attributes?["textureMapping"]
                ?.AsObject<Dictionary<string, string[]>>(null);
            if (textureMapping == null)
            {
                return;
            }

            foreach (var pair in textureMapping)
            {
                if (pair.Value == null || pair.Value.Length < 2)
                {
                    continue;
                }

                exactTextureMappings[pair.Key] = pair.Value;
            }
        }
    }
}
