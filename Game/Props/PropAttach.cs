/*
 * Serializable description of where a prop attaches: a humanoid bone name plus a position, Euler
 * angles and a uniform scale relative to that bone. FillMissing restores the right-hand bone name
 * when the name is empty and resets a scale of zero or less to 1.
 */
using System;
using UnityEngine;
namespace App.Game.Props
{
    /// <summary>
    /// 持つ場所（宣言）。ボーンと、そのボーン基準の位置・向き・大きさ。
    /// </summary>
    [Serializable]
    public sealed class PropAttach
    {
        public string bone = HumanBodyBones.RightHand.ToString();
        public Vector3 position = Vector3.zero;                // ボーン基準の位置
        public Vector3 eulerAngles = Vector3.zero;             // ボーン基準の向き
        public float scale = 1f;

        public void FillMissing()
        {
            if (string.IsNullOrEmpty(bone))
            {
                bone = HumanBodyBones.RightHand.ToString();
            }
            if (scale <= 0f) { scale = 1f; }
        }
    }
}
