/*
 * Settings for the edge-effects shader, built like the other configs so the same schema, GUI and
 * uniform upload handle them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using quarinia.config;

namespace quarinia.edgeeffects;

public class EdgeEffectsConfig : IQuariNiaConfig
{
    [DefaultValue(false)]
    [ConfigProperty("enabled", "Enabled", 1, "Enables the Edge Effects shader.")]
    public bool Enabled { get; set; }

    /// <summary>
    /// An int selecting one of three styles, which the shader receives as an integer uniform.
    /// </summary>
    [DefaultValue(0)]
    [Range(0, 2)]
    [ConfigProperty("edge-type", "Edge Type", 2, "0 = Black outline, 1 = Aura, 2 = Blur")]
    public int EdgeType { get; set; }

    [DefaultValue(1.0f)]
    [Range(0.0f, 1.0f)]
    [ConfigProperty("sensitivity", "Sensitivity", 3, "Higher sensitivity detects more edges.")]
    public float Sensitivity { get; set; } = 1.0f;

    [DefaultValue(1)]
    [Range(1, 5)]
    [ConfigProperty("edge-radius", "Edge Radius", 4, "Size of edge effects.")]
    public int EdgeRadius { get; set; } = 1;

    [DefaultValue(0.0f)]
    [Range(0.0f, 5.0f)]
    [ConfigProperty("waviness", "Waviness", 5, "Waviness of edge effects.")]
    public float Waviness { get; set; }

    [DefaultValue(0.0f)]
    [Range(0.0f, 10000.0f)]
    [ConfigProperty("wave-frequency", "Wave Frequency", 6, "Frequency of waves along the edge.")]
    public float WaveFrequency { get; set; }

    public static readonly string DisplayName = "Edge Effects";
    /// <summary>
    /// Also serves as ShaderName, so the renderer loads shaders/edgeeffects.vsh and .fsh, and a
    /// definition named "Edge Radius" becomes the uniform "edgeeffectsEdgeRadius".
    /// </summary>
    public static readonly string Prefix = "edgeeffects";
}
