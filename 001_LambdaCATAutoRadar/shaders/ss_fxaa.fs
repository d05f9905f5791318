#version 330 core
// Fast approximate antialiasing, in its plainest form: where the luma contrast around a pixel is
// high, the pixel is blended with its four neighbours.
in vec2 uv;

uniform sampler2D tex_layer;

layout(location = 0) out vec4 color;
layout(location = 1) out float height;

float luma(vec4 c)
{
    return dot(c.rgb, vec3(0.299, 0.587, 0.114)) * c.a;
}

void main()
{
    vec2 texel = 1.0 / vec2(textureSize(tex_layer, 0));
    vec4 c = texture(tex_layer, uv);
    vec4 n = texture(tex_layer, uv + vec2(0.0, texel.y));
    vec4 s = texture(tex_layer, uv - vec2(0.0, texel.y));
    vec4 e = texture(tex_layer, uv + vec2(texel.x, 0.0));
    vec4 w = texture(tex_layer, uv - vec2(texel.x, 0.0));
    float lo = min(luma(c), min(min(luma(n), luma(s)), min(luma(e), luma(w))));
    float hi = max(luma(c), max(max(luma(n), luma(s)), max(luma(e), luma(w))));
    color = hi - lo < 0.1 ? c : (c * 4.0 + n + s + e + w) / 8.0;
    height = 0.0;
}
