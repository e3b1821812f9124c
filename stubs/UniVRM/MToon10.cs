// Stand-in for UniVRM's VRM10.MToon10: property ids, Material setters (stored as "_" + the id's name) and the validator.
using UnityEngine;

namespace VRM10.MToon10
{
    public enum MToon10Prop
    {
        AlphaMode, AlphaCutoff, DoubleSided, BaseColorFactor, BaseColorTexture, ShadeColorFactor, ShadeColorTexture,
        ShadingToonyFactor, ShadingShiftFactor, GiEqualizationFactor, EmissiveFactor, EmissiveTexture, OutlineWidthFactor,
    }

    public static class MToon10MaterialExtensions
    {
        public static void SetColor(this Material m, MToon10Prop p, Color value) => m.SetColor("_" + p, value);
        public static void SetTexture(this Material m, MToon10Prop p, Texture value) => m.SetTexture("_" + p, value);
        public static void SetFloat(this Material m, MToon10Prop p, float value) => m.SetFloat("_" + p, value);
        public static void SetInt(this Material m, MToon10Prop p, int value) => m.SetInt("_" + p, value);
    }

    // Keywords and render state would follow the values; nothing is drawn, so there is nothing to apply.
    public sealed class MToonValidator
    {
        public MToonValidator(Material material) { }
        public void Validate() { }
    }
}
