/*
 * Stores the key times of one swing and per-key muscle values, each with a lag for its body part.
 * SwingPath reads Times and Count to place its keys.
 */
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 木刀を振る一振りのキーの時刻と、キーごとの筋肉値。
    /// </summary>
    public static class SwingPose
    {
        public enum Key { Hasso, Top, Hold, Contact, Overshoot, Settle, Return }
        /// <summary>
        /// Must match the enum and the length of Times and of every Table row, since Length reads
        /// Times[Count − 1].
        /// </summary>
        public const int Count = 7;

        /// <summary>部位ごとの遅れ (秒)。</summary>
        public const float LagSpine = 0.033f;
        public const float LagChest = 0.066f;
        public const float LagHead  = 0.1f;

        /// <summary>一振りの長さ (秒)。</summary>
        public static float Length { get { return Times[Count - 1]; } }

        /// <summary>筋肉名とキーから値を引く (無ければ 0)。</summary>
        public static float Value(string muscle, Key key)
        {
            foreach (var row in Table)
            {
                // Linear search by exact name; the first matching row wins, and an unknown name
                // gives 0.
                if (row.Item1 == muscle) return row.Item2[(int)key];
            }
            return 0f;
        }

        /// <summary>
        /// Adds a part's lag to a key time, e.g. the chest reaches Contact at 0.7 + 0.066 = 0.766
        /// s.
        /// </summary>
        public static float TimeOf(int key, float lag) => Times[key] + lag;

        /// <summary>
        /// Times rise strictly, so Length is 1.2 s and every segment span is positive.
        /// </summary>
        public static readonly float[] Times = { 0f, 0.42f, 0.54f, 0.7f, 0.75f, 0.88f, 1.2f };

        // 筋肉名・キーごとの値・遅れ。
        public static readonly (string, float[], float)[] Table =
        {
            ("Spine Front-Back",       new[] { 0.05f,  0.10f,  0.10f, -0.30f, -0.38f, -0.24f, 0f }, LagSpine),
            ("Spine Left-Right",       new[] { 0.08f,  0.12f,  0.12f, -0.15f, -0.20f, -0.12f, 0f }, LagSpine),
            ("Spine Twist Left-Right", new[] { 0.18f,  0.28f,  0.28f, -0.22f, -0.30f, -0.18f, 0f }, LagSpine),
            ("Chest Front-Back",       new[] { 0.04f,  0.08f,  0.08f, -0.28f, -0.34f, -0.22f, 0f }, LagChest),
            ("Chest Twist Left-Right", new[] { 0.30f,  0.42f,  0.42f, -0.34f, -0.42f, -0.26f, 0f }, LagChest),
            ("Neck Nod Down-Up",       new[] { 0.00f, -0.05f, -0.05f, -0.10f, -0.12f, -0.05f, 0f }, LagHead),
            ("Head Turn Left-Right",   new[] { -0.15f, -0.20f, -0.20f, 0.15f, 0.20f,  0.10f, 0f }, LagHead),
        };
    }
}
