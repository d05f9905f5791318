#version 330 core
// Scales a supersampled image down: each output pixel is the alpha-weighted mean of its
// mssascale x mssascale block of samples.
uniform sampler2D tex_layer;
uniform int mssascale;

layout(location = 0) out vec4 color;
layout(location = 1) out float height;

void main()
{
    ivec2 base = ivec2(gl_FragCoord.xy) * mssascale;
    vec4 sum = vec4(0.0);
    for (int y = 0; y < mssascale; y++)
        for (int x = 0; x < mssascale; x++)
        {
            vec4 c = texelFetch(tex_layer, base + ivec2(x, y), 0);
            sum += vec4(c.rgb * c.a, c.a);
        }
    color = sum.a > 0.0 ? vec4(sum.rgb / sum.a, sum.a / float(mssascale * mssascale)) : vec4(0.0);
    height = 0.0;
}
