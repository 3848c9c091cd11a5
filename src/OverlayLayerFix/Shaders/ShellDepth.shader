// Depth prepass drawn just before an overlay shell or cloak: writes depth only, at the shell's own
// surface, so the overlay behind it draws once as the outermost layer.
Shader "OverlayLayerFix/ShellDepth"
{
    Properties
    {
        _OffsetAmount ("Shell offset along the normal", Float) = 0
        [Toggle] _ShellOffsetOn ("Move vertices by the offset", Float) = 0
        [Enum(UnityEngine.Rendering.CullMode)] _Cull ("Cull", Float) = 2
        _DepthBiasFactor ("Depth bias factor", Float) = 0
        _DepthBiasUnits ("Depth bias units", Float) = 0
    }
    SubShader
    {
        Tags { "RenderType" = "Transparent" "IgnoreProjector" = "True" }
        Pass
        {
            ColorMask 0
            ZWrite On
            ZTest LEqual
            Cull [_Cull]
            Offset [_DepthBiasFactor], [_DepthBiasUnits]

            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            float _OffsetAmount;
            float _ShellOffsetOn;

            struct appdata
            {
                float4 vertex : POSITION;
                float3 normal : NORMAL;
            };

            float4 vert(appdata v) : SV_POSITION
            {
                v.vertex.xyz += v.normal * _OffsetAmount * _ShellOffsetOn;
                return UnityObjectToClipPos(v.vertex);
            }

            fixed4 frag() : SV_Target
            {
                return 0;
            }
            ENDCG
        }
    }
}
