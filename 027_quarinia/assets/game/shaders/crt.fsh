#version 330 core
in vec2 uv;
out vec4 outColor;
uniform sampler2D primaryScene;
uniform vec2 invFrameSize;
uniform float crtBrightness;
uniform int crtCMY;
uniform int crtLightBleed;
uniform float crtCurvature;
uniform int crtPhosphorType;
uniform int crtPhosphorSize;
uniform float crtDotPitch;

void main() {
    vec2 centered = uv * 2.0 - 1.0;
    vec2 curved = centered * (1.0 + crtCurvature * 0.1 * dot(centered, centered));
    vec2 p = curved * 0.5 + 0.5;
    if (p.x < 0.0 || p.x > 1.0 || p.y < 0.0 || p.y > 1.0) { outColor = vec4(0.0, 0.0, 0.0, 1.0); return; }
    vec3 c = texture(primaryScene, p).rgb;
    if (crtLightBleed == 1) c = (c * 2.0 + texture(primaryScene, p + vec2(invFrameSize.x, 0.0)).rgb + texture(primaryScene, p - vec2(invFrameSize.x, 0.0)).rgb) / 4.0;
    vec2 pixel = p / invFrameSize / float(crtPhosphorSize);
    float cell = crtPhosphorType == 1 ? pixel.y : crtPhosphorType == 2 ? pixel.x : crtPhosphorType == 5 ? pixel.x + pixel.y : pixel.x + floor(pixel.y) * (crtPhosphorType == 3 ? 1.5 : 1.0);
    int channel = int(mod(floor(cell), 3.0));
    vec3 mask = channel == 0 ? vec3(1.0, 0.0, 0.0) : channel == 1 ? vec3(0.0, 1.0, 0.0) : vec3(0.0, 0.0, 1.0);
    if (crtCMY == 1) mask = vec3(1.0) - mask.brg;
    float gap = step(crtDotPitch, fract(cell));
    outColor = vec4(c * mask * gap * crtBrightness * 3.0 / (crtCMY == 1 ? 2.0 : 1.0), 1.0);
}
