/*
 * Serializable bowstring line between two tip points, with a radius and an HTML colour string.
 * FillMissing restores a positive radius and the default colour.
 */
using System;
using UnityEngine;
namespace App.Game.Props
{
    /// <summary>
    /// 弦の線（宣言。model を持たない）。上下の端点・太さ・色。
    /// </summary>
    [Serializable]
    public sealed class PropStringDef
    {
        /// <summary>
        /// The tips must be more than 0.001 apart, so both left at zero make the string invalid.
        /// </summary>
        public bool IsValid => (upperTip - lowerTip).sqrMagnitude > 1e-6f;

        public string color = "#D8D4C8";

        public void FillMissing()
        {
            if (radius <= 0f) { radius = 0.0015f; }
            if (string.IsNullOrWhiteSpace(color)) { color = "#D8D4C8"; }
        }

        public Color ParseColor()
        {
            // An unparsable colour string yields a fixed fallback colour rather than an error.
            return ColorUtility.TryParseHtmlString(color, out var c) ? c : new Color(0.85f, 0.83f, 0.78f);
        }
        public Vector3 upperTip = Vector3.zero;
        public Vector3 lowerTip = Vector3.zero;
        public float radius = 0.0015f;
    }
}
