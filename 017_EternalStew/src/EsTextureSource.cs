/*
 * Supplies atlas positions for the stew meshes by forwarding texture codes to the texture source
 * of one block. The "rot-solids" and "rot-spill" codes pass through unchanged, and "ceramic" and
 * "mat" both map to the block's "ceramic" texture. One code at a time is redirected, through
 * shared mutable state. The two setters switch that code either to a named block texture or to an
 * explicit atlas position. Every other code resolves to "transparent".
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace EternalStew;

public sealed class EsTextureSource : ITexPositionSource
{
    private readonly ICoreClientAPI capi;
    private readonly ITexPositionSource blockTextureSource;
    private TextureAtlasPosition currentTexturePosition;

    public string CurrentTextureCode { get; private set; }
    public string CurrentTextureName { get; private set; }

    public EsTextureSource(ICoreClientAPI capi, Block textureSourceBlock)
    {
        this.capi = capi;
        blockTextureSource = capi.Tesselator.GetTextureSource(textureSourceBlock);
    }

    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            if (textureCode == "rot-solids" || textureCode == "rot-spill")
            {
                return blockTextureSource[textureCode];
            }

            if (!string.IsNullOrWhiteSpace(CurrentTextureCode) && textureCode == CurrentTextureCode)
            {
                // An explicit position set through SetCurrentTexture wins over any texture name.
                if (currentTexturePosition != null)
                {
                    return currentTexturePosition;
                }

                if (string.IsNullOrWhiteSpace(CurrentTextureName))
                {
                    return blockTextureSource["transparent"];
                }

                return blockTextureSource[CurrentTextureName];
            }

            if (textureCode == "ceramic" || textureCode == "mat")
            {
                return blockTextureSource["ceramic"];
            }

            return blockTextureSource["transparent"];
        }
    }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    /// <summary>
    /// Redirects textureCode to a named block texture and clears any explicit position, so the name
    /// takes effect.
    /// </summary>
    public void SetCurrentMapping(string textureCode, string textureName)
    {
        CurrentTextureCode = textureCode;
        CurrentTextureName = textureName;
        currentTexturePosition = null;
    }

    /// <summary>
    /// Redirects textureCode to a fixed atlas position and clears the name, making this mode and
    /// SetCurrentMapping mutually exclusive.
    /// </summary>
    public void SetCurrentTexture(string textureCode, TextureAtlasPosition texturePosition)
    {
        CurrentTextureCode = textureCode;
        CurrentTextureName = null;
        currentTexturePosition = texturePosition;
    }
}
