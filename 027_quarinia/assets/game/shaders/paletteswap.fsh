#version 330 core
in vec2 uv;
out vec4 outColor;
uniform sampler2D primaryScene;
uniform int paletteswapColorDepth;
uniform float paletteswapRedRemapping;
uniform float paletteswapGreenRemapping;
uniform float paletteswapBlueRemapping;
uniform int paletteswapSynthwavePalette;
uniform float paletteswapRedSaturation;
uniform float paletteswapGreenSaturation;
uniform float paletteswapBlueSaturation;

float remap(float self, float neg, float pos, float amount) {
    return amount < 0.0 ? mix(self, neg, -amount) : mix(self, pos, amount);
}

void main() {
    vec3 c = texture(primaryScene, uv).rgb;
    vec3 r = vec3(remap(c.r, c.b, c.g, paletteswapRedRemapping),
                  remap(c.g, c.r, c.b, paletteswapGreenRemapping),
                  remap(c.b, c.g, c.r, paletteswapBlueRemapping));
    float grey = dot(r, vec3(0.333));
    r = mix(vec3(grey), r, vec3(paletteswapRedSaturation, paletteswapGreenSaturation, paletteswapBlueSaturation));
    if (paletteswapSynthwavePalette == 1) r = mix(vec3(0.15, 0.0, 0.3), vec3(1.0, 0.3, 0.8), grey) + vec3(0.0, r.g * 0.5, r.b * 0.5);
    float levels = exp2(float(paletteswapColorDepth)) - 1.0;
    outColor = vec4(floor(r * levels + 0.5) / levels, 1.0);
}
