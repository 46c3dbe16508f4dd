// Stand-in for the engine's asset manager and type loader: assets are the files under each mod's
// assets/<domain>/ folder and the host's own assets/game/; block and item types come from their JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Host
{
    public class Asset : IAsset
    {
        readonly string file;

        public Asset(AssetLocation location, string file) { Location = location; this.file = file; }

        public string Name => System.IO.Path.GetFileName(file);
        public AssetLocation Location { get; }
        /// <summary>
        /// Reads the file from disk on every access, so an edit to it shows at once. The engine's
        /// assets keep their bytes in memory once loaded.
        /// </summary>
        public byte[] Data => File.ReadAllBytes(file);
        public string ToText() => File.ReadAllText(file);
        public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    public class AssetManager : IAssetManager
    {
        public readonly List<(string domain, string folder)> Roots = new();

        IEnumerable<Asset> All => Roots.SelectMany(root => Directory.EnumerateFiles(root.folder, "*", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => new Asset(new AssetLocation(root.domain, System.IO.Path.GetRelativePath(root.folder, f).Replace('\\', '/')), f)));

        /// <summary>
        /// The loadAsset argument is ignored. Each lookup walks and sorts every file under every
        /// root. The engine finds a loaded asset by its location in a dictionary.
        /// </summary>
        public IAsset TryGet(AssetLocation location, bool loadAsset = true) => All.FirstOrDefault(a => a.Location == location);
        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("Asset not found: " + location);
        public bool Exists(AssetLocation location) => TryGet(location) != null;
        public T Get<T>(AssetLocation location) => Get(location).ToObject<T>();

        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
            => All.Where(a => a.Location.Path.StartsWith(pathBegins) && (domain == null || a.Location.Domain == domain)).Cast<IAsset>().ToList();

        public List<IAsset> GetManyInCategory(string categoryCode, string pathBegins, string domain = null, bool loadAsset = true)
            => GetMany(categoryCode + "/" + pathBegins, domain, loadAsset);
    }

    public partial class ClassRegistry : IClassRegistryAPI
    {
        public readonly Dictionary<string, Type> BlockClasses = new()
        {
            ["Block"] = typeof(Block), ["BlockFirepit"] = typeof(Vintagestory.GameContent.BlockFirepit), ["FiberBlock"] = typeof(VSSurvivalMod.Systems.WattleAndDaub.FiberBlock),
            ["BlockMicroBlock"] = typeof(Vintagestory.GameContent.BlockMicroBlock),
            ["BlockGroundStorage"] = typeof(Vintagestory.GameContent.BlockGroundStorage), ["BlockOilLamp"] = typeof(Vintagestory.GameContent.BlockOilLamp),
            ["BlockBed"] = typeof(Vintagestory.GameContent.BlockBed), ["BlockItemPile"] = typeof(Vintagestory.GameContent.BlockItemPile),
            ["BlockLootVessel"] = typeof(Vintagestory.GameContent.BlockLootVessel),
            ["BlockWater"] = typeof(Vintagestory.GameContent.BlockWater), ["BlockLakeIce"] = typeof(Vintagestory.GameContent.BlockLakeIce)
        };
        public readonly Dictionary<string, Type> ItemClasses = new()
        {
            ["Item"] = typeof(Item), ["ItemShield"] = typeof(Vintagestory.GameContent.ItemShield), ["ItemWearable"] = typeof(Vintagestory.GameContent.ItemWearable),
            ["ItemFirewood"] = typeof(Vintagestory.GameContent.ItemFirewood), ["ItemChisel"] = typeof(Vintagestory.GameContent.ItemChisel),
            ["ItemDryGrass"] = typeof(Vintagestory.GameContent.ItemDryGrass), ["ItemPileable"] = typeof(Vintagestory.GameContent.ItemPileable),
            ["ItemBook"] = typeof(Vintagestory.GameContent.ItemBook)
        };
        public readonly Dictionary<string, Type> BlockBehaviors = new() { ["RightClickConstruction"] = typeof(Vintagestory.GameContent.RightClickConstruction) };
        public readonly Dictionary<string, Type> CollectibleBehaviors = new() { ["HeldBag"] = typeof(Vintagestory.GameContent.CollectibleBehaviorHeldBag) };
        public readonly Dictionary<string, Type> BlockEntities = new()
        {
            ["GenericTypedContainer"] = typeof(Vintagestory.GameContent.BlockEntityGenericTypedContainer), ["GroundStorage"] = typeof(Vintagestory.GameContent.BlockEntityGroundStorage),
            ["Forge"] = typeof(Vintagestory.GameContent.BlockEntityForge), ["Bloomery"] = typeof(Vintagestory.GameContent.BlockEntityBloomery),
            ["Chisel"] = typeof(Vintagestory.GameContent.BlockEntityChisel), ["Bed"] = typeof(Vintagestory.GameContent.BlockEntityBed)
        };
        public readonly Dictionary<string, Type> EntityClasses = new() { ["EntityItem"] = typeof(EntityItem), ["EntityProjectile"] = typeof(Vintagestory.GameContent.EntityProjectile) };

        public Type GetEntityClass(string entityClass) => EntityClasses.GetValueOrDefault(entityClass);

        public Type GetBlockClass(string blockClass) => BlockClasses.GetValueOrDefault(blockClass);
        public Type GetItemClass(string itemClass) => ItemClasses.GetValueOrDefault(itemClass);
        public Type GetBlockEntity(string blockEntityClass) => BlockEntities.GetValueOrDefault(blockEntityClass);
        public string GetBlockEntityClass(Type type) => BlockEntities.FirstOrDefault(p => p.Value == type).Key;

        public ClassRegistry() { BaseGame.Register(this); }

        public readonly Dictionary<string, Type> BlockEntityBehaviors = new();
        public readonly Dictionary<string, Type> EntityBehaviors = new();

        /// <summary>An entity of the type's class (registered by a mod, else a plain agent), with the type's code.</summary>
        public Entity CreateEntity(EntityProperties entityType)
        {
            var type = entityType.Class != null ? EntityClasses.GetValueOrDefault(entityType.Class) : null;
            var entity = (Entity)Activator.CreateInstance(type ?? typeof(EntityAgent));
            entity.Code = entityType.Code;
            entity.Properties = entityType;
            return entity;
        }
    }

    /// <summary>Builds the block and item registries of one side from the blocktypes/ and itemtypes/ JSON.</summary>
    public static partial class TypeLoader
    {
        public static void LoadLang(AssetManager assets)
        {
            // Only the English strings are loaded, whatever language is set. The engine loads the
            // chosen language.
            foreach (var asset in assets.GetMany("lang/en.json"))
                Lang.Load(asset.Location.Domain, asset.ToObject<Dictionary<string, string>>());
        }

        public static void Load(CoreApi api)
        {
            var world = api.WorldImpl;
            world.BlockList.Add(new Block { Code = new AssetLocation("game:air"), Id = 0, Replaceable = 9999 });
            foreach (var asset in api.AssetsImpl.GetMany("blocktypes/"))
            foreach (var json in Variants(JsonPatcher.Load(api.AssetsImpl, asset)))
            {
                var block = (Block)Create(api, json, api.ClassRegistryImpl.BlockClasses, "Block", asset);
                if (block == null) continue;
                block.Id = world.BlockList.Count;
                block.EntityClass = (string)json["entityClass"] ?? (string)json["entityclass"];
                block.Resistance = (float?)json["resistance"] ?? block.Resistance;
                block.BlockBehaviors = Behaviors(api, json, api.ClassRegistryImpl.BlockBehaviors, block).Cast<BlockBehavior>().ToArray();
                block.CollectibleBehaviors = Behaviors(api, json, api.ClassRegistryImpl.CollectibleBehaviors, block, "collectibleBehaviors").ToArray();
                BlockProperties.Read(block, json);
                world.BlockList.Add(block);
            }
            foreach (var asset in api.AssetsImpl.GetMany("itemtypes/"))
            foreach (var json in Variants(JsonPatcher.Load(api.AssetsImpl, asset)))
            {
                var item = (Item)Create(api, json, api.ClassRegistryImpl.ItemClasses, "Item", asset);
                if (item == null) continue;
                item.Id = world.ItemList.Count + 1;
                item.CollectibleBehaviors = Behaviors(api, json, api.ClassRegistryImpl.CollectibleBehaviors, item).ToArray();
                world.ItemList.Add(item);
            }
            world.BlockList[0].Replaceable = 9999;
            world.BlockList[0].SideSolid = new bool[6];
            foreach (var collectible in world.BlockList.Cast<CollectibleObject>().Concat(world.ItemList))
                collectible.CombustibleProps?.SmeltedStack?.Resolve(api.World, collectible.Code + " smelted stack");
            LoadGridRecipes(api);
            LoadEntityTypes(api);
        }

        static CollectibleObject Create(CoreApi api, JObject json, Dictionary<string, Type> classes, string defaultClass, IAsset asset)
        {
            string className = (string)json["class"] ?? defaultClass;
            if (!classes.TryGetValue(className, out var type))
            {
                api.Logger.Error("{0}: no {1} class {2} registered", asset.Location, defaultClass.ToLowerInvariant(), className);
                return null;
            }
            var obj = (CollectibleObject)Activator.CreateInstance(type);
            obj.Code = AssetLocation.Create((string)json["code"], asset.Location.Domain);
            obj.Class = className;
            obj.Attributes = new JsonObject(json["attributes"]);
            // JSON keys are matched by their exact spelling here, so a key in another casing, such
            // as MaxStackSize, is skipped. The engine's Newtonsoft deserialization of a type's
            // JSON ignores case.
            obj.MaxStackSize = (int?)json["maxstacksize"] ?? (int?)json["maxStackSize"] ?? 64;
            obj.Durability = (int?)json["durability"] ?? 0;
            if (obj is Block withDrops && json["drops"] != null) withDrops.Drops = json["drops"].ToObject<BlockDropItemStack[]>();
            if (obj is Block withBehaviors && json["entityBehaviors"] is JArray entityBehaviors)
                withBehaviors.BlockEntityBehaviors = entityBehaviors.Select(b => new BlockEntityBehaviorType { Name = (string)b["name"], properties = new JsonObject(b["properties"]) }).ToArray();
            BlockProperties.ReadCollectible(obj, json);
            ReadMore(obj, json);
            ReadDetails(obj, json);
            var textures = (json["textures"] as JObject)?.Properties().ToDictionary(p => p.Name, p => new CompositeTexture(AssetLocation.Create((string)(p.Value["base"] ?? p.Value), asset.Location.Domain)));
            if (textures != null && obj is Block block) block.Textures = textures;
            if (textures != null && obj is Item item) item.Textures = textures;
            if (obj is Block asBlock && json["blockmaterial"] != null) asBlock.BlockMaterial = Enum.Parse<EnumBlockMaterial>((string)json["blockmaterial"], true);
            if (obj is Block asCube && json["drawtype"] != null) asCube.DrawType = Enum.Parse<EnumDrawType>((string)json["drawtype"], true);
            // Only the single collisionbox key is read here. The engine also takes a list of boxes
            // from collisionboxes.
            if (obj is Block asBoxed && json["collisionbox"] != null) asBoxed.CollisionBoxes = new[] { json["collisionbox"].ToObject<Vintagestory.API.MathTools.Cuboidf>() };
            return obj;
        }

        static IEnumerable<CollectibleBehavior> Behaviors(CoreApi api, JObject json, Dictionary<string, Type> classes, CollectibleObject owner, string key = "behaviors")
        {
            foreach (var entry in json[key] as JArray ?? new JArray())
            {
                if (!classes.TryGetValue((string)entry["name"], out var type)) continue;
                var behavior = (CollectibleBehavior)Activator.CreateInstance(type, owner);
                behavior.Initialize(new JsonObject(entry["properties"]));
                yield return behavior;
            }
        }

        /// <summary>The grid recipes of recipes/grid/, each file one recipe or an array of them, outputs resolved.</summary>
        public static void LoadGridRecipes(CoreApi api)
        {
            foreach (var asset in api.AssetsImpl.GetMany("recipes/grid/"))
            {
                var token = JToken.Parse(asset.ToText());
                foreach (var json in token is JArray array ? array.Cast<JObject>() : new[] { (JObject)token })
                {
                    if (json["output"] is not JObject output) continue;
                    // Only the pattern and the output are read. The ingredients, width, height and
                    // shapeless flag that the engine's grid recipes carry are left unset, so these
                    // recipes can't be matched against a crafting grid the way the game does.
                    var recipe = new GridRecipe
                    {
                        Name = asset.Location,
                        IngredientPattern = (string)json["ingredientPattern"],
                        Output = new CraftingRecipeIngredient
                        {
                            Type = string.Equals((string)output["type"], "block", StringComparison.OrdinalIgnoreCase) ? EnumItemClass.Block : EnumItemClass.Item,
                            Code = AssetLocation.Create((string)output["code"], asset.Location.Domain),
                            Quantity = (int?)output["quantity"] ?? 1
                        }
                    };
                    if (recipe.Output.Resolve(api.World, asset.Location.ToString())) api.WorldImpl.GridRecipes.Add(recipe);
                }
            }
        }

        /// <summary>The rest of a type's JSON the mods read: combustible properties, and a block's replaceability, textures and shape.</summary>
        static void ReadMore(CollectibleObject obj, JObject json)
        {
            obj.CombustibleProps = (json["combustibleProps"] ?? json["combustibleprops"])?.ToObject<CombustibleProperties>();
            obj.NutritionProps = json["nutritionProps"]?.ToObject<FoodNutritionProperties>();
            obj.TransitionableProps = json["transitionableProps"]?.ToObject<TransitionableProperties[]>();
            foreach (var part in (json["variant"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) obj.Variant[part.Name] = (string)part.Value;
            if (obj is not Block block) return;
            block.Replaceable = (int?)json["replaceable"] ?? 0;
            block.ParticleProperties = json["particleProperties"]?.ToObject<AdvancedParticleProperties[]>();
            foreach (var texture in (json["textures"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                block.Textures[texture.Name] = new Vintagestory.API.Client.CompositeTexture(AssetLocation.Create((string)(texture.Value["base"] ?? texture.Value), obj.Code.Domain)) { Baked = new Vintagestory.API.Client.BakedCompositeTexture() };
            if (json["shape"] is JObject shape)
                block.Shape = new CompositeShape { Base = AssetLocation.Create((string)shape["base"], obj.Code.Domain), rotateX = (float?)shape["rotateX"] ?? 0, rotateY = (float?)shape["rotateY"] ?? 0, rotateZ = (float?)shape["rotateZ"] ?? 0 };
        }
    }
}
