// Stand-in for the Unity engine: the Light component and its settings (kept, not lit), and LayerMask.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int cullingMask { get; set; } = -1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public bool useViewFrustumForShadowCasterCull { get; set; } = true;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public struct LayerMask
    {
        // Unity's built-in layers.
        static readonly string[] s_names = new string[32];
        /// <summary>
        /// Only the built-in layer names are filled in. A layer that a project names itself gives
        /// -1 from NameToLayer and adds nothing to GetMask, whereas Unity would resolve it.
        /// </summary>
        static LayerMask() { s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI"; }

        public static int NameToLayer(string layerName) => layerName == null ? -1 : System.Array.IndexOf(s_names, layerName);

        // Unknown names add nothing to the mask.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1 }
}
