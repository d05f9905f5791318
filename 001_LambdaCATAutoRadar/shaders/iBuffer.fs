#version 330 core
// Mask buffer: every covered pixel takes the pass's fixed value.
uniform uint srcChr;

layout(location = 0) out uint mask;

void main()
{
    mask = srcChr;
}
