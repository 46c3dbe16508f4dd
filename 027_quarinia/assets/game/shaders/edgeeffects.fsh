#version 330 core
in vec2 uv;
out vec4 outColor;
uniform sampler2D primaryScene;
uniform vec2 invFrameSize;
uniform int edgeeffectsEdgeType;
uniform float edgeeffectsSensitivity;
uniform int edgeeffectsEdgeRadius;
uniform float edgeeffectsWaviness;
uniform float edgeeffectsWaveFrequency;

float luma(vec3 c) { return dot(c, vec3(0.299, 0.587, 0.114)); }

void main() {
    vec2 wave = vec2(sin(uv.y * edgeeffectsWaveFrequency), cos(uv.x * edgeeffectsWaveFrequency)) * edgeeffectsWaviness * invFrameSize;
    vec2 step = invFrameSize * float(edgeeffectsEdgeRadius);
    vec3 c = texture(primaryScene, uv).rgb;
    float gx = luma(texture(primaryScene, uv + wave + vec2(step.x, 0.0)).rgb) - luma(texture(primaryScene, uv + wave - vec2(step.x, 0.0)).rgb);
    float gy = luma(texture(primaryScene, uv + wave + vec2(0.0, step.y)).rgb) - luma(texture(primaryScene, uv + wave - vec2(0.0, step.y)).rgb);
    float edge = clamp(length(vec2(gx, gy)) * (1.0 + 9.0 * edgeeffectsSensitivity), 0.0, 1.0);
    vec3 blurred = (texture(primaryScene, uv + step).rgb + texture(primaryScene, uv - step).rgb + c) / 3.0;
    vec3 result = edgeeffectsEdgeType == 0 ? mix(c, vec3(0.0), edge)
                : edgeeffectsEdgeType == 1 ? c + vec3(edge) * 0.5
                : mix(c, blurred, edge);
    outColor = vec4(result, 1.0);
}
