#version 330 core
// Composite of one layer: the playspace coloured by height through the gradient, darkened by
// ambient occlusion, with cover, overlap, buyzones and objectives laid over it. Writes the colour
// and the height each pixel shows (-10000 where there is no playspace).
in vec2 uv;

uniform sampler2D tex_gradient;
uniform sampler2D gbuffer_position;
uniform sampler2D gbuffer_normal;
uniform sampler2D gbuffer_info;
uniform usampler2D umask_playspace;
uniform usampler2D umask_objectives;
uniform usampler2D umask_buyzone;
uniform sampler2D gbuffer_clean_position;
uniform sampler2D gbuffer_clean_normal;
uniform sampler2D gbuffer_origin;
uniform sampler2D tex_modulate;
uniform sampler2D ssaoRotations;
uniform float ssaoScale;
uniform mat4 projection;
uniform mat4 view;
uniform vec3 samples[256];
uniform vec3 bounds_NWU;
uniform vec3 bounds_SEL;
uniform vec4 color_objective;
uniform vec4 color_buyzone;
uniform vec4 color_cover;
uniform vec4 color_cover2;
uniform vec4 color_ao;
uniform float blend_objective_stripes;
uniform float blend_ao;
uniform int mssascale;

layout(location = 0) out vec4 color;
layout(location = 1) out float height;

vec4 over(vec4 base, vec4 top)
{
    return vec4(mix(base.rgb, top.rgb, top.a), max(base.a, top.a));
}

void main()
{
    color = vec4(0.0);
    height = -10000.0;
    vec3 position = texture(gbuffer_position, uv).xyz;
    if (texture(umask_playspace, uv).r == 0u || position.y < -9999.0)
        return;

    height = position.y;
    float t = clamp((position.y - bounds_SEL.y) / max(bounds_NWU.y - bounds_SEL.y, 1.0), 0.0, 1.0);
    color = vec4(texture(tex_gradient, vec2(t, 0.5)).rgb, 1.0);
    color.rgb *= texture(tex_modulate, texture(gbuffer_origin, uv).xy / 1024.0).rgb;
    // Flat-shades slopes a little, by the clean surface's normal.
    color.rgb *= mix(0.85, 1.0, abs(texture(gbuffer_clean_normal, uv).y));

    // Ambient occlusion: kernel points around the surface, turned per pixel, are occluded where
    // the scene seen from above stands higher than they do.
    if (blend_ao > 0.0)
    {
        vec2 rotation = texture(ssaoRotations, gl_FragCoord.xy / 4.0).xy;
        float radius = ssaoScale * 0.05;
        float occlusion = 0.0;
        for (int i = 0; i < 256; i += 4)
        {
            vec3 s = samples[i];
            vec2 offset = vec2(s.x * rotation.x - s.y * rotation.y, s.x * rotation.y + s.y * rotation.x) * radius;
            vec3 point = position + vec3(offset.x, s.z * radius, offset.y);
            vec4 clip = projection * view * vec4(point, 1.0);
            float scene = texture(gbuffer_position, clip.xy / clip.w * 0.5 + 0.5).y;
            occlusion += scene > point.y + 1.0 ? 1.0 : 0.0;
        }
        color.rgb = mix(color.rgb, color_ao.rgb, blend_ao * color_ao.a * occlusion / 64.0);
    }

    uint info = uint(texture(gbuffer_info, uv).r + 0.5);
    if ((info & 128u) != 0u)
        color = over(color, color_cover);
    if ((info & 2u) != 0u)
        color = over(color, color_cover2);
    if (texture(umask_buyzone, uv).r != 0u)
        color = over(color, color_buyzone);
    if (texture(umask_objectives, uv).r != 0u)
    {
        // Diagonal stripes 16 output pixels apart, unless blend_objective_stripes fills them in.
        float stripe = step(0.5, fract((gl_FragCoord.x + gl_FragCoord.y) / (16.0 * float(mssascale))));
        color = over(color, vec4(color_objective.rgb, color_objective.a * max(blend_objective_stripes, stripe)));
    }
}
