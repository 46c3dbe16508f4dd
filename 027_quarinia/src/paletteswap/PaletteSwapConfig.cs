/*
 * Settings for the palette swap shader: a color depth, a remap amount for each channel, an
 * optional synthwave palette and a saturation for each channel. ApplyUniforms uploads each of them
 * as a uniform with the "paletteswap" prefix.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using quarinia.config;

namespace quarinia.paletteswap;

public class PaletteSwapConfig : IQuariNiaConfig
{
    [DefaultValue(false)]
    [ConfigProperty("enabled", "Enabled", 1, "Enables the Palette Swap shader.")]
    public bool Enabled { get; set; }

    /// <summary>
    /// At 8 bits per channel there are 256 levels and at 3 bits there are 8; the default sits at
    /// the top of the range.
    /// </summary>
    [DefaultValue(8)]
    [Range(1, 8)]
    [ConfigProperty("color-depth", "Color Depth", 2, "Bits per channel")]
    public int ColorDepth { get; set; } = 8;

    /// <summary>
    /// Each remap runs from -1 to 1 with 0 as the default, mapping toward one of two other channels
    /// by sign as the tooltip lists.
    /// </summary>
    [DefaultValue(0.0f)]
    [Range(-1.0f, 1.0f)]
    [ConfigProperty("red-remapping", "Red Remapping", 3, "-1 = Blue, 0 = No Change, 1 = Green")]
    public float RedRemapping { get; set; } = 0.0f;

    [DefaultValue(0.0f)]
    [Range(-1.0f, 1.0f)]
    [ConfigProperty("green-remapping", "Green Remapping", 4, "-1 = Red, 0 = No Change, 1 = Blue")]
    public float GreenRemapping { get; set; } = 0.0f;

    [DefaultValue(0.0f)]
    [Range(-1.0f, 1.0f)]
    [ConfigProperty("blue-remapping", "Blue Remapping", 5, "-1 = Green, 0 = No Change, 1 = Red")]
    public float BlueRemapping { get; set; } = 0.0f;

    /// <summary>
    /// The key "synthwave" is not used for the uniform name; the display name is, so "Synthwave
    /// Palette" yields "paletteswapSynthwavePalette".
    /// </summary>
    [DefaultValue(false)]
    [ConfigProperty("synthwave", "Synthwave Palette", 6, "Remaps colors to synthwave palette.")]
    public bool SynthwavePalette { get; set; }

    /// <summary>
    /// The default 1.0 is the range maximum, so each saturation can only be lowered from its
    /// default.
    /// </summary>
    [DefaultValue(1.0f)]
    [Range(0.0f, 1.0f)]
    [ConfigProperty("red-saturation", "Red Saturation", 7, "Saturation adjustment for red channel.")]
    public float RedSaturation { get; set; } = 1.0f;

    [DefaultValue(1.0f)]
    [Range(0.0f, 1.0f)]
    [ConfigProperty("green-saturation", "Green Saturation", 8, "Saturation adjustment for green channel.")]
    public float GreenSaturation { get; set; } = 1.0f;

    [DefaultValue(1.0f)]
    [Range(0.0f, 1.0f)]
    [ConfigProperty("blue-saturation", "Blue Saturation", 9, "Saturation adjustment for blue channel.")]
    public float BlueSaturation { get; set; } = 1.0f;

    public static readonly string DisplayName = "Palette Swap";
    /// <summary>
    /// Also serves as ShaderName, so the renderer loads shaders/paletteswap.vsh and .fsh.
    /// </summary>
    public static readonly string Prefix = "paletteswap";
}
