/*
 * Serializable description of an object that appears at a hand bone and then flies off, with
 * timing, speed, flight time, bone and hold offset. FillMissing keeps the times ordered and the
 * speed positive.
 */
using System;
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 飛ばす物（握りから離れて飛ぶ）の宣言。
    /// </summary>
    [Serializable]
    public sealed class PropProjectileDef
    {
        public bool HasModel => !string.IsNullOrWhiteSpace(model);

        public void FillMissing()
        {
            if (model == null) { model = ""; }
            if (string.IsNullOrWhiteSpace(bone)) { bone = "RightHand"; }
            if (appearSeconds < 0f) { appearSeconds = 0f; }
            // Release never comes before appearance: appear 0.5 with release 0.2 becomes release
            // 0.5.
            if (releaseSeconds < appearSeconds) { releaseSeconds = appearSeconds; }
            // A zero or negative speed resets to 14.
            if (flySpeed <= 0f) { flySpeed = 14f; }
            if (flySeconds < 0f) { flySeconds = 0f; }
        }

        public string model = "";   // Folder からの相対。空は出さない
        public float appearSeconds = 0.5f;
        public float releaseSeconds = 1.7f;
        public float flySpeed = 14f;
        public float flySeconds = 0.28f;   // 飛ぶ時間
        public string bone = HumanBodyBones.RightHand.ToString();
        public Vector3 holdOffset = Vector3.zero;   // 握りに対する位置
    }
}
