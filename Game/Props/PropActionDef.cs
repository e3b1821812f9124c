/*
 * Serializable definition of one prop action. FillMissing repairs null or out-of-range fields
 * after loading, including the nested projectile. Kind parses the free-text kind string
 * case-insensitively and falls back to Motion.
 */
using System;
using UnityEngine;

namespace App.Game.Props
{
    [Serializable]
    public sealed class PropActionDef
    {
        public string id = "";
        public string displayName = "";
        public string kind = "Motion";
        public string layer = "";

        public string state = "";

        public float seconds = 1.0f;

        public string path = "";

        public bool requiresDrawn;

        public string requiresStance = "";

        public bool drivesDraw;

        public PropProjectileDef projectile = new PropProjectileDef();

        public float fromStanceSeconds;

        public int step;

        /// <summary>
        /// An empty or unrecognized kind string yields Motion instead of throwing, so "motion" and
        /// "MOTION" both parse.
        /// </summary>
        public PropActionKind Kind =>
            Enum.TryParse<PropActionKind>(kind, true, out var k) ? k : PropActionKind.Motion;

        public bool HasPrecondition => requiresDrawn || !string.IsNullOrWhiteSpace(requiresStance);
        public void FillMissing()
        {
            id ??= "";
            if (string.IsNullOrEmpty(displayName)) displayName = id;
            if (string.IsNullOrWhiteSpace(kind)) kind = "Motion";
            layer ??= "";
            state ??= "";
            path ??= "";
            requiresStance ??= "";
            // seconds is corrected before fromStanceSeconds is checked against it. For example,
            // seconds 0.5 with fromStanceSeconds 0.8 leaves seconds at 0.5 and resets
            // fromStanceSeconds to 0.
            if (seconds <= 0.01f) seconds = 1.0f;
            if (fromStanceSeconds < 0f || fromStanceSeconds >= seconds) fromStanceSeconds = 0f;
            // Only the sign of step is kept: 5 becomes 1, -3 becomes -1, and 0 stays 0.
            step = step > 0 ? 1 : (step < 0 ? -1 : 0);
            projectile ??= new PropProjectileDef();
            projectile.FillMissing();
        }
    }
}
