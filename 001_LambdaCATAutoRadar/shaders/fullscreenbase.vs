#version 330 core
// Full-screen quad; uv runs 0..1 over the target.
layout(location = 0) in vec3 aPosition;

out vec2 uv;

void main()
{
    uv = aPosition.xy * 0.5 + 0.5;
    gl_Position = vec4(aPosition.xy, 0.0, 1.0);
}
