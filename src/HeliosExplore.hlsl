// HELIOS explore: a lit, turning globe sampled from the Earth texture in slot 0.
cbuffer Frame : register(b0) { float4 frame; };
Texture2D earth : register(t0);
SamplerState linearSampler : register(s0);

float4 VSMain(uint id : SV_VertexID) : SV_Position
{
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}

float4 PSMain(float4 position : SV_Position) : SV_Target
{
    float2 p = (position.xy / abs(frame.zw) * 2 - 1) * float2(frame.y, -1) / 0.72;
    float d2 = dot(p, p);
    if (d2 >= 1) return float4(0.02, 0.03, 0.07, 1) + float4(0.25, 0.45, 0.85, 0) * exp(-(sqrt(d2) - 1) * 14);
    float3 n = float3(p, sqrt(1 - d2));
    float2 uv = float2(atan2(n.x, n.z) / 6.2831853 + 0.5 + frame.x * 0.008, 0.5 - asin(n.y) / 3.1415927);
    float light = max(0.08, n.x * cos(frame.x * 0.1) + n.z * sin(frame.x * 0.1) * 0.9 + 0.2);
    return float4(earth.Sample(linearSampler, frac(uv)).rgb * light, 1);
}
