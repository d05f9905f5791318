#version 330 core
// Geometry buffer: world position, normal, the Info bits and the mesh's origin.
in vec3 worldPosition;
in vec3 worldNormal;

uniform uint Info;
uniform vec2 origin;

layout(location = 0) out vec4 position;
layout(location = 1) out vec4 normal;
layout(location = 2) out float info;
layout(location = 3) out vec2 meshOrigin;

void main()
{
    position = vec4(worldPosition, 1.0);
    normal = vec4(normalize(worldNormal), 0.0);
    info = float(Info);
    meshOrigin = origin;
}
