// Depth-only mask drawn before a front-culled shell: the body is pulled toward the camera, so the
// shell behind it fails the depth test over the body and shows only around its silhouette.
Shader "OverlayLayerFix/SilhouetteMask"
{
    Properties
    {
        _PullDistance ("Pull toward the camera (m)", Float) = 0.25
    }
    SubShader
    {
        Tags { "RenderType" = "Transparent" "IgnoreProjector" = "True" }
        Pass
        {
            ColorMask 0
            ZWrite On
            ZTest LEqual
            Cull Back

            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            float _PullDistance;

            float4 vert(float4 vertex : POSITION) : SV_POSITION
            {
                float3 view = UnityObjectToViewPos(vertex);
                view += normalize(-view) * _PullDistance;
                return mul(UNITY_MATRIX_P, float4(view, 1));
            }

            fixed4 frag() : SV_Target
            {
                return 0;
            }
            ENDCG
        }
    }
}
