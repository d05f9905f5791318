#version 330 core
// Lays one layer's composite over the target: the active layer as it is, any other desaturated
// and darkened, the more the farther its heights lie from the active layer. Empty pixels are left.
in vec2 uv;

uniform sampler2D tex_layer;
uniform sampler2D gbuffer_height;
uniform float saturation;
uniform float value;
uniform float is_active;
uniform float layer_target;
uniform float layer_min;
uniform float layer_max;

layout(location = 0) out vec4 color;
layout(location = 1) out float height;

void main()
{
    vec4 layer = texture(tex_layer, uv);
    height = texture(gbuffer_height, uv).r;
    if (layer.a <= 0.0 || height < min(layer_min, layer_max) - 1.0 || height > max(layer_min, layer_max) + 1.0)
        discard;
    if (is_active > 0.5)
    {
        color = layer;
        return;
    }
    float grey = dot(layer.rgb, vec3(0.299, 0.587, 0.114));
    float fade = clamp(1.0 - abs(height - layer_target) / 2048.0, 0.5, 1.0);
    color = vec4(mix(vec3(grey), layer.rgb, saturation) * value * fade, layer.a);
}
