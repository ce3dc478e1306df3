// Orbit 4: one full-screen triangle; the pixel colour comes from the 16-byte constants
// (time, aspect, width, height).
cbuffer Frame : register(b0) { float4 frame; };

float4 VSMain(uint id : SV_VertexID) : SV_Position
{
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}

float4 PSMain(float4 position : SV_Position) : SV_Target
{
    float2 p = (position.xy / abs(frame.zw) * 2 - 1) * float2(frame.y, -1);
    float r = length(p), a = atan2(p.y, p.x);
    float ring = 0.5 + 0.5 * cos(r * 18 - frame.x * 2 + sin(a * 3 + frame.x * 0.5) * 2);
    return float4(0.08 + 0.6 * ring * (0.5 + 0.5 * sin(a + frame.x * 0.3)), 0.06 + 0.5 * ring, 0.18 + 0.6 * (0.5 + 0.5 * cos(r * 6 - frame.x)), 1);
}
