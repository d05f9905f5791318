#version 330 core
// The blended layers over the background, with an optional outline of outline_width pixels
// around the playspace.
in vec2 uv;

uniform sampler2D tex_background;
uniform sampler2D tex_layer;
uniform float blend_outline;
uniform vec4 color_outline;
uniform int outline_width;

layout(location = 0) out vec4 color;
layout(location = 1) out float height;

void main()
{
    vec4 layer = texture(tex_layer, uv);
    vec4 result = texture(tex_background, vec2(uv.x, 1.0 - uv.y));
    if (blend_outline > 0.5 && layer.a <= 0.0)
    {
        vec2 texel = 1.0 / vec2(textureSize(tex_layer, 0));
        float near = 0.0;
        for (int y = -outline_width; y <= outline_width; y++)
            for (int x = -outline_width; x <= outline_width; x++)
                if (x * x + y * y <= outline_width * outline_width)
                    near = max(near, texture(tex_layer, uv + vec2(x, y) * texel).a);
        result = vec4(mix(result.rgb, color_outline.rgb, color_outline.a * near), max(result.a, color_outline.a * near));
    }
    color = vec4(mix(result.rgb, layer.rgb, layer.a), max(result.a, layer.a));
    height = 0.0;
}
