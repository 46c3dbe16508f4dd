using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace VSRoofing
{
	internal static partial class CompositeTextureUtil
	{
		/// <summary>
		/// Captures the text between braces, so "{wood}" yields "wood"; nested braces are not
		/// supported.
		/// </summary>
		[GeneratedRegex(@"{([^}]*)}")]
		private static partial Regex VariantRegex();

		internal static readonly CompositeTexture snowNormalTexture = new(new AssetLocation("game:block/liquid/snow/normal1"));
		internal static readonly CompositeTexture transparentTexture = new(new AssetLocation("game:block/transparent"));
		/// <summary>
		/// Process-wide and unbounded: entries are never removed; access is locked on the cache.
		/// </summary>
		private static readonly Dictionary<string, CompositeTexture> cache = [];

		private static string TextureKey(CompositeTexture texture)
		{
			string key = texture.Base.ToString();
			if (texture.BlendedOverlays != null)
				foreach (var overlay in texture.BlendedOverlays)
					key += "\0o" + overlay.Base;
			if (texture.Alternates != null)
				foreach (var alternate in texture.Alternates)
					key += "\0a(" + TextureKey(alternate) + ")";
			if (texture.Tiles != null)
				foreach (var tile in texture.Tiles)
					key += "\0t(" + TextureKey(tile) + ")";
			return key;
		}

		public static bool HasPlaceholders(CompositeTexture texture)
		{
			if (texture.Base.Path.Contains('{')) return true;
			if (texture.BlendedOverlays != null && texture.BlendedOverlays.Any(o => o.Base.Path.Contains('{'))) return true;
			if (texture.Alternates != null && texture.Alternates.Any(HasPlaceholders)) return true;
			if (texture.Tiles != null && texture.Tiles.Any(HasPlaceholders)) return true;
			return false;
		}

		private static void FindPlaceholders(CompositeTexture texture, HashSet<string> placeholders)
		{
			FindPlaceholders(texture.Base.Path, placeholders);
			if (texture.BlendedOverlays != null)
				foreach (var overlay in texture.BlendedOverlays)
					FindPlaceholders(overlay.Base.Path, placeholders);
			if (texture.Alternates != null)
				foreach (var alternate in texture.Alternates)
					FindPlaceholders(alternate, placeholders);
			if (texture.Tiles != null)
				foreach (var tile in texture.Tiles)
					FindPlaceholders(tile, placeholders);
		}

		private static void FindPlaceholders(string path, HashSet<string> placeholders)
		{
			foreach (Match m in VariantRegex().Matches(path))
				placeholders.Add(m.Groups[1].Value);
		}

		/// <summary>
		/// Returns the texture itself when it has no placeholders, otherwise a clone filled from
		/// the material's variant values, cached per variant, code, source texture and filled values.
		/// </summary>
		public static CompositeTexture Resolve(
				string variant,
				string code,
				CompositeTexture texture,
				RelaxedReadOnlyDictionary<string, string> variants,
				ICoreClientAPI capi)
		{
			if (!HasPlaceholders(texture)) return texture;

			// Very major difference with the base game, it's not based on the textures but on the variants
			HashSet<string> placeholders = [];
			FindPlaceholders(texture, placeholders);
			// The key joins the parts and the source texture with separators, so different parts
			// give different keys.
			string cacheKey = variant + "\0" + code + "\0" + TextureKey(texture);
			foreach (var placeholder in placeholders)
			{
				if (variants.TryGetValue(placeholder, out string? value))
				{
					// Placeholders the material has no value for add nothing to the key and stay
					// unfilled in the clone.
					cacheKey += "\0" + placeholder + "=" + value;
				}
			}

			lock (cache)
			{
				if (cache.TryGetValue(cacheKey, out CompositeTexture? cachedTexture))
				{
					return cachedTexture;
				}
				cachedTexture = texture.Clone();
				foreach (var placeholder in placeholders)
				{
					if (variants.TryGetValue(placeholder, out string? value))
					{
						cachedTexture.FillPlaceholder("{" + placeholder + "}", value);
					}
				}
				// The lock keeps lookup and insertion together, so the key is never added twice.
				cache.Add(cacheKey, cachedTexture);
				return cachedTexture;
			}
		}
	}

	/// <summary>
	/// A texture source for vintage story item/blocks.
	/// </summary>
	public class MaterialsTextureSource : ITexPositionSource
	{
		private readonly ICoreClientAPI capi;
		private readonly List<AutoRoofMaterialCollection> materialsCollection;
		private readonly AutoRoofVariant variant;
		private readonly BlockPos? pos;
		private readonly bool mainthread;
		private readonly int snow;

		/// <summary>
		/// Construct a new MaterialsTextureSource from a category and a list of materials
		/// </summary>
		public MaterialsTextureSource(ICoreClientAPI capi,
			List<AutoRoofMaterialCollection> materials,
			AutoRoofVariant variant,
			BlockPos? pos = null,
			bool mainthread = false,
			int snow = 0)
		{
			this.capi = capi;
			materialsCollection = materials;
			this.variant = variant;
			this.pos = pos;
			this.mainthread = mainthread;
			this.snow = snow;
		}

		/// <summary>
		/// Get a texture from the atlas by its code
		/// </summary>
		public TextureAtlasPosition this[string textureCode]
		{
			get
			{
				TextureAtlasPosition? texturePosition = null;
				CompositeTexture? cTexture = null;
				// Computed before "color" is remapped, so the snow override is looked up under the
				// original code.
				string snowTextureCode = textureCode + "-snow";
				if (textureCode == "color")
				{
					if (variant.ColorTextureCode != null)
					{
						textureCode = variant.ColorTextureCode;
					}
					else
					{
						// A "color" request with no color texture configured returns the unknown
						// texture straight away.
						return capi.BlockTextureAtlas.UnknownTexturePosition;
					}
				}

				// Not specified in the variant file, can only be snow for example
				if (textureCode.StartsWith("snow"))
				{
					if (snow > 0)
					{
						// Codes look like "snow1" or "snow-1": the character after "snow" is
						// skipped, so "snow1" reads as 0 and "snow12" as 2.
						int index = textureCode[5..].ToInt();
						// A snow layer shows only when the snow level reaches its index; otherwise
						// it is transparent.
						if (snow >= index)
						{
							cTexture = CompositeTextureUtil.snowNormalTexture;
						}
						else
						{
							cTexture = CompositeTextureUtil.transparentTexture;
						}
					}
					else
					{
						cTexture = CompositeTextureUtil.transparentTexture;
					}
				}
				// From the variant file
				// Match just the name
				else if (snow > 0 && variant.Textures != null && variant.Textures.ContainsKey(snowTextureCode))
				{
					cTexture = variant.Textures[snowTextureCode];
				}
				else if (variant.Textures != null && variant.Textures.ContainsKey(textureCode))
				{
					cTexture = variant.Textures[textureCode];
				}
				// Match a specific texture key to a material
				else if (variant.TexturesFromMaterial != null && variant.TexturesFromMaterial.TryGetValue(textureCode, out AutoRoofMaterialTexture? materialTexture))
				{
					// A material index past the chosen materials leaves cTexture null, giving the
					// unknown texture.
					if (materialsCollection.Count > materialTexture.Index)
					{
						var collectible = materialsCollection[materialTexture.Index].Primary.Collectible;
						if (collectible.ItemClass == EnumItemClass.Item && (collectible as Item).Textures.ContainsKey(materialTexture.TextureCode))
						{
							cTexture = (collectible as Item).Textures[materialTexture.TextureCode];
						}
						else if (collectible.ItemClass == EnumItemClass.Block && (collectible as Block).Textures.ContainsKey(materialTexture.TextureCode))
						{
							cTexture = (collectible as Block).Textures[materialTexture.TextureCode];
						}
					}
				}
				// Match a wildcard to a material code
				else if (variant.TexturesByMaterial != null && variant.TexturesByMaterial.TryGetValue(textureCode, out var materialVariantTexture))
				{
					// The index must fall within both the chosen materials and the variant's
					// declared materials.
					if (materialVariantTexture.Index < materialsCollection.Count && materialVariantTexture.Index < variant.Materials!.Length)
					{
						foreach (var key in materialVariantTexture.Textures.Keys)
						{
							// The first matching key wins, so dictionary order decides between
							// overlapping wildcards.
							if (WildcardUtil.Match(key, materialsCollection[materialVariantTexture.Index].Primary.Collectible.Code)
								&& materialVariantTexture.Textures.TryGetValue(key, out var localTexture))
							{
								cTexture = CompositeTextureUtil.Resolve(variant.Key, textureCode, localTexture, materialsCollection[materialVariantTexture.Index].Primary.Collectible.Variant, capi);
								break;
							}
						}
					}
				}
				// If still no match, fallback to the unknown texture
				if (cTexture != null)
				{
					cTexture.Bake(capi.Assets);
					AssetLocation bakedName = null!;
					// With alternates and a position, the variant is picked by hashing the block
					// position, so a given block always shows the same alternate.
					if (cTexture.Alternates != null && pos != null)
						bakedName = cTexture.Baked.BakedVariants[GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, cTexture.Baked.BakedVariants.Length)].BakedName;
					else
						bakedName = cTexture.Baked.BakedName;

					texturePosition = capi.BlockTextureAtlas[bakedName];
					// If not main-thread we put our logic on the main-thread
					if (texturePosition == null)
					{
						// Atlas insertion is done inline only when the caller says it is on the
						// main thread.
						if (mainthread)
						{
							if (cTexture.Alternates != null)
							{
								foreach (var texture in cTexture.Alternates)
								{
									// Alternates are inserted first so their baked variants exist
									// in the atlas alongside the main texture.
									capi.BlockTextureAtlas.GetOrInsertTexture(texture, out _, out _);
								}
							}
							capi.BlockTextureAtlas.GetOrInsertTexture(cTexture, out _, out texturePosition);
							return texturePosition;
						}
						else
						{
							// The task runs later, so this call still returns the unknown texture;
							// the assignment to texturePosition inside it does not reach this
							// caller.
							capi.Event.EnqueueMainThreadTask(delegate
							{
								if (cTexture.Alternates != null)
								{
									foreach (var texture in cTexture.Alternates)
									{
										capi.BlockTextureAtlas.GetOrInsertTexture(texture, out _, out _);
									}
								}
								capi.BlockTextureAtlas.GetOrInsertTexture(cTexture, out _, out texturePosition);
							}, "");
						}
					}
					else
					{
						return texturePosition;
					}
				}
				return capi.BlockTextureAtlas.UnknownTexturePosition;
			}
		}

		/// <summary>
		/// The size of the texture atlas
		/// </summary>
		public Size2i AtlasSize
		{
			get { return capi.BlockTextureAtlas.Size; }
		}
	}

	/// <summary>
	/// A simple texture source, to help with rendering simple blocks/items.
	/// </summary>
	public class FrameTextureSource : ITexPositionSource
	{
		private readonly ICoreClientAPI capi;

		/// <summary>
		/// The collectible.
		/// </summary>
		public CollectibleObject? collectible;

		/// <summary>
		/// What position to uses for other textures like meaterials
		/// </summary>
		public BlockPos? pos;

		/// <summary>
		/// The frame its rendering.
		/// </summary>
		public AutoRoofFrame frame;

		private readonly int snow;

		/// <summary>
		/// Create a new FrameTextureSource
		/// </summary>
		public FrameTextureSource(ICoreClientAPI capi, CollectibleObject? collectible, AutoRoofFrame frame, int snow = 0)
		{
			this.capi = capi;
			this.collectible = collectible;
			this.frame = frame;
			this.snow = snow;
		}

		/// <summary>
		/// Get a texture from the atlas by its code
		/// </summary>
		public TextureAtlasPosition this[string textureCode]
		{
			get
			{
				TextureAtlasPosition? texturePosition = null;
				// The texture from the atlas
				CompositeTexture? cTexture = null;
				if (textureCode == "color")
				{
					// Unlike the material source there is no null check, so a frame without a
					// color code fails on StartsWith.
					textureCode = frame.ColorTextureCode;
				}
				// Not specified in the variant file, can only be snow for example
				if (textureCode.StartsWith("snow"))
				{
					if (snow > 0)
					{
						int index = textureCode[5..].ToInt();
						if (snow >= index)
						{
							cTexture = CompositeTextureUtil.snowNormalTexture;
						}
						else
						{
							cTexture = CompositeTextureUtil.transparentTexture;
						}
					}
					else
					{
						cTexture = CompositeTextureUtil.transparentTexture;
					}
				}
				// Match just the name
				else if (frame.Textures != null && frame.Textures.ContainsKey(textureCode))
				{
					cTexture = frame.Textures[textureCode];
				}
				// Match a key in frame to a key in the material
				else if (frame.TexturesFromMaterial != null && frame.TexturesFromMaterial.TryGetValue(textureCode, out AutoRoofMaterialTexture? materialTexture))
				{
					if (collectible != null)
					{
						if (collectible.ItemClass == EnumItemClass.Item && (collectible as Item).Textures.ContainsKey(materialTexture.TextureCode!))
						{
							cTexture = (collectible as Item).Textures[materialTexture.TextureCode!];
						}
						else if (collectible.ItemClass == EnumItemClass.Block && (collectible as Block).Textures.ContainsKey(materialTexture.TextureCode!))
						{
							cTexture = (collectible as Block).Textures[materialTexture.TextureCode!];
						}
					}
				}
				// Match a wildcard to a material code
				else if (frame.TexturesByMaterial != null && frame.TexturesByMaterial.TryGetValue(textureCode, out var materialVariantTexture))
				{
					foreach (var key in materialVariantTexture.Textures.Keys)
					{
						// No collectible means no wildcard can match.
						if (collectible != null && WildcardUtil.Match(key, collectible.Code)
							&& materialVariantTexture.Textures.TryGetValue(key, out var localTexture))
						{
							// The "frame-" prefix keeps frame entries apart from variant entries
							// in the shared cache.
							cTexture = CompositeTextureUtil.Resolve("frame-" + frame.Key, textureCode, localTexture, collectible.Variant, capi);
							break;
						}

					}
				}
				// If still no match, fallback to the unknown texture
				if (cTexture != null)
				{
					// Baking only once here, whereas the material source rebakes on every lookup.
					if (cTexture.Baked == null)
					{
						cTexture.Bake(capi.Assets);
					}
					texturePosition = capi.BlockTextureAtlas[cTexture.Baked.BakedName];
					// If not main-thread we put our logic on the main-thread
					if (texturePosition == null)
					{
						// The frame source has no main-thread path and ignores alternates, so the
						// first lookup of a new texture always gives the unknown texture.
						capi.Event.EnqueueMainThreadTask(
							delegate { capi.BlockTextureAtlas.GetOrInsertTexture(cTexture, out _, out texturePosition); },
							"");
					}
					else
					{
						return texturePosition;
					}
				}
				return capi.BlockTextureAtlas.UnknownTexturePosition;
			}
		}
		/// <summary>
		/// The size of the texture atlas
		/// </summary>
		public Size2i AtlasSize
		{
			get { return capi.BlockTextureAtlas.Size; }
		}
	}
}
