/*
 * Describes the CRT effect's settings as attributed properties: each carries a default, an
 * optional range, and a key, label, sort order and tooltip for the config system.
 * QuariNiaRenderer.ApplyUniforms walks these definitions by reflection and uploads every value
 * except Enabled to the shader, with Prefix put in front of each uniform name.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using quarinia.config;

namespace quarinia.CRT;

public class CRTShaderConfig : IQuariNiaConfig
{
    /// <summary>
    /// Named Enabled, so ApplyUniforms skips it and it is never sent as a uniform.
    /// </summary>
    [DefaultValue(false)]
    [ConfigProperty("enabled", "Enabled", 1, "Enables the CRT shader.")]
    public bool Enabled { get; set; }

    [DefaultValue(1.4f)]
    [Range(1f, 2f)]
    [ConfigProperty("brightness", "Brightness", 4, "High brightness settings will reduce color accuracy.")]
    public float Brightness { get; set; } = 1.4f;

    [DefaultValue(false)]
    [ConfigProperty("cmy", "CMY", 2, "Allows each phosphor cell to use two colors. Not realistic but retains more brightness and vibrancy while having the character of CRTs.")]
    public bool CMY { get; set; }

    /// <summary>
    /// Booleans such as CMY and LightBleed reach the shader as the ints 1 or 0.
    /// </summary>
    [DefaultValue(false)]
    [ConfigProperty("light-bleed", "Light Bleed", 3, "Enables simulation of light bleed. Slight performance impact.")]
    public bool LightBleed { get; set; }

    [DefaultValue(0.1f)]
    [Range(0f, 5f)]
    [ConfigProperty("curvature", "Curvature", 5, "Curvature of the bezel vignette.")]
    public float Curvature { get; set; } = 0.1f;

    [DefaultValue(3)]
    [Range(1, 5)]
    [ConfigProperty("phosphor-type", "Phosphor Type", 6, "Phosphor layout: 1 = Horizontal, 2 = Vertical, 3 = Slot Mask, 4 = Triad, 5 = Diagonal")]
    public int PhosphorType { get; set; } = 4;

    [DefaultValue(1)]
    [Range(1, 12)]
    [ConfigProperty("phosphor-size", "Phosphor Size", 7, "Size of phosphor dots.")]
    public int PhosphorSize { get; set; } = 1;

    [DefaultValue(0.15f)]
    [Range(0f, 1f)]
    [ConfigProperty("dot-pitch", "Dot Pitch", 8, "Thickness of the shadow mask.")]
    public float DotPitch { get; set; } = 0.15f;

    public static readonly string DisplayName = "CRT";
    /// <summary>
    /// Read by reflection in ApplyUniforms, which falls back to an empty prefix if no public static
    /// Prefix exists; with it, a definition whose display name is "Dot Pitch" becomes the uniform
    /// "crtDotPitch".
    /// </summary>
    public static readonly string Prefix = "crt";
}
