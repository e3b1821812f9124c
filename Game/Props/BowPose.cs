/*
 * Holds a bow-shooting motion as seven keyed poses, running from standing rest through raise,
 * draw, aim, loose and follow-through back to rest. For each key it stores a time, per-bone values
 * with a per-bone lag, and a right-finger curl. Times, every Deg row of Table and RightFingerCurl
 * carry one entry per Key in enum order, so a key's integer value indexes all of them. The wrist
 * and elbow methods scale their offsets by arm length, so one table fits bodies of any size.
 */
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 弓を引くモーションの姿勢キーと時間表。
    /// </summary>
    public static class BowPose
    {
        /// <summary>
        /// The member order is the index order of Times, Table rows and RightFingerCurl, and Count
        /// must stay equal to the number of members.
        /// </summary>
        public enum Key
        {
            /// <summary>起立待機。</summary>
            Rest,
            /// <summary>弓を上げる。</summary>
            Raise,
            /// <summary>引分け。</summary>
            Draw,
            /// <summary>狙い（保持）。</summary>
            Aim,
            /// <summary>離れ。</summary>
            Loose,
            /// <summary>残心。</summary>
            Zanshin,
            /// <summary>戻し。</summary>
            Return,
        }

        /// <summary>姿勢キーの数。</summary>
        public const int Count = 7;

        /// <summary>背骨の遅れ（秒）。</summary>
        public const float LagSpine = 0.033f;

        /// <summary>胸の遅れ（秒）。</summary>
        public const float LagChest = 0.066f;

        /// <summary>頭の遅れ（秒）。</summary>
        public const float LagHead = 0.1f;

        /// <summary>各キーの時刻（秒）。Key の順。</summary>
        public static readonly float[] Times = { 0f, 0.5f, 1f, 1.6f, 1.72f, 2.05f, 2.4f };

        /// <summary>
        /// ボーンごとのキー値と遅れ（秒）。
        /// </summary>
        public static readonly (string Bone, float[] Deg, float Lag)[] Table =
        {
            ("Spine Twist Left-Right",   new[] { 0f, 0.14f,  0.28f,  0.28f,  0.24f, 0.24f, 0f }, LagSpine),
            ("Spine Front-Back",         new[] { 0f,-0.02f, -0.05f, -0.05f, -0.02f,-0.02f, 0f }, LagSpine),
            ("Chest Twist Left-Right",   new[] { 0f, 0.25f,  0.50f,  0.50f,  0.42f, 0.42f, 0f }, LagChest),
            ("Chest Front-Back",         new[] { 0f,-0.02f, -0.04f, -0.04f, -0.02f,-0.02f, 0f }, LagChest),
            ("Head Turn Left-Right",     new[] { 0f,-0.18f, -0.35f, -0.35f, -0.28f,-0.28f, 0f }, LagHead),
            ("Neck Nod Down-Up",         new[] { 0f,-0.02f, -0.04f, -0.04f, -0.02f,-0.02f, 0f }, LagHead),
        };

        /// <summary>
        /// 右手の指の曲げ量（キーごと）。
        /// </summary>
        public static readonly float[] RightFingerCurl = { 0f, -0.45f, -0.60f, -0.60f, 0.30f, 0.30f, 0f };

        /// <summary>
        /// The motion ends at the last key's time, which is 2.4 seconds at Return with the current
        /// table. This relies on Times being ascending with exactly Count entries.
        /// </summary>
        public static float Length => Times[Count - 1];

        /// <summary>
        /// 左手首の目標位置。
        /// </summary>
        public static Vector3 LeftWrist(in SwingPath.Body b, Key k, Vector3 shoulderL)
        {
            if(k == Key.Rest || k == Key.Return)
            {
                // Rest and Return use 0.1 as the forward offset. RightWrist does the same, so the
                // two hands stay symmetric.
                return shoulderL + new Vector3(-0.06f, -b.ArmLength * 0.82f, 0.1f);
            }

            // Every key from Raise to Zanshin holds the left hand at one spot straight ahead. With
            // ArmLength 0.6 that is 0.528 forward and 0.05 up from the shoulder.
            return shoulderL + new Vector3(0.06f, 0.05f, b.ArmLength * 0.88f);
        }

        public static Vector3 RightWrist(in SwingPath.Body b, Key k, Vector3 head, Vector3 shoulderR, Vector3 shoulderL)
        {
            switch(k)
            {
                case Key.Rest:
                case Key.Return:
                    return shoulderR + new Vector3(0.06f, -b.ArmLength * 0.82f, 0.1f);
                case Key.Raise:
                    // Raise reuses the left wrist's raised target, so the right hand sits just
                    // behind the left (0.12 back, 0.05 up) and follows any change made to
                    // LeftWrist.
                    return LeftWrist(b, Key.Raise, shoulderL) + new Vector3(0.06f, 0.05f, -0.12f);
                case Key.Draw:
                case Key.Aim:
                    return head + new Vector3(0.12f, 0.01f, -0.01f);
                default:
                    // Loose and Zanshin land here, with the hand 0.18 aside, 0.11 down and 0.15
                    // behind the head, which is farther out and lower than in Draw.
                    return head + new Vector3(0.18f, -0.11f, -0.15f);
            }
        }

        /// <summary>
        /// The forearm takes 0.48 of ArmLength and the Raise upper arm takes 0.52, so the two
        /// segments add up to the whole arm.
        /// </summary>
        public static Vector3 RightElbow(in SwingPath.Body b, Key k, Vector3 shoulderR, Vector3 wrist)
        {
            float forearmLen = b.ArmLength * 0.48f;
            switch(k)
            {
                case Key.Raise:
                    return shoulderR
                        + (new Vector3(0.24f, -0.29f, 0.93f).normalized * (b.ArmLength * 0.52f));
                case Key.Draw:
                case Key.Aim:
                    // The direction is normalized, so the elbow lands exactly forearmLen from the
                    // wrist; with ArmLength 0.6 that is 0.288.
                    return wrist + (new Vector3(0.1f, 0.06f, -0.22f).normalized * forearmLen);
                case Key.Loose:
                case Key.Zanshin:
                    return wrist + (new Vector3(0.15f, 0.02f, -0.2f).normalized * forearmLen);
                default:
                    // Rest and Return get the shoulder itself, and RightElbowWeight gives both of
                    // these keys a weight of 0.
                    return shoulderR;
            }
        }

        public static float RightElbowWeight(Key k)
        {
            switch(k)
            {
                case Key.Raise:
                    return 0.25f;
                case Key.Draw:
                case Key.Aim:
                    return 0.55f;
                case Key.Loose:
                case Key.Zanshin:
                    return 0.45f;
                default:
                    return 0f;
            }
        }
    }
}
