/*
 * Chooses the static standing pose that the character holds while idle. On a randomized schedule,
 * 120 to 300 seconds by default, Tick asks Select for a new pose and stores it as Pending, and the
 * pose moves into Index only on a Tick where the caller passes inIdle as false. No new pick is
 * made while a pending pose is still waiting, and the schedule restarts once that pose is
 * committed or when nothing could be picked. Entry 0 is the default pose: it cannot be disabled,
 * never conflicts with Occupied, and is where Pending falls back when its pose becomes disabled or
 * conflicts.
 */
using System;
using System.Collections.Generic;

namespace App.Game
{
    /// <summary>立ち止まり中の静的な姿勢候補。一定間隔で次の候補を選び、
    /// <c>inIdle</c>でない境目で切り替える。</summary>
    public sealed partial class IdlePostureDirector
    {
        /// <summary>姿勢候補。</summary>
        public readonly struct Entry
        {
            public readonly string Name;
            public readonly IdleLimbs Uses;
            public Entry(string name, IdleLimbs uses) { Name = name; Uses = uses; }
        }

        // 候補。0番は既定の立ち姿勢。
        public static readonly Entry[] Table = new Entry[]
        {
            new Entry("Idle", IdleLimbs.None),
            new Entry("Idle_P_Contrapposto", IdleLimbs.None),
            new Entry("Idle_P_FeetTogether", IdleLimbs.None),
            new Entry("Idle_P_FeetApart", IdleLimbs.None),
            new Entry("Idle_P_FeetCrossed", IdleLimbs.None),
            new Entry("Idle_P_Slouch", IdleLimbs.None),
            new Entry("Idle_P_Upright", IdleLimbs.None),
            new Entry("Idle_P_HandsOnHips", IdleLimbs.BothHands),
            new Entry("Idle_P_LeanBack", IdleLimbs.None),
            new Entry("Idle_P_Relaxed", IdleLimbs.None),
            new Entry("Idle_P_HandsBehind", IdleLimbs.BothHands),
        };

        /// <summary>切り替え間隔の範囲（秒）。</summary>
        public float MinInterval = 120f;
        public float MaxInterval = 300f;
        /// <summary><c>false</c>の間は新しい候補を選ばない。</summary>
        public bool Enabled = true;

        readonly System.Random _rng;
        /// <summary>
        /// Index 0 stays true, because SetEntryEnabled never changes it and ApplyDisabled resets
        /// every slot to true before disabling others.
        /// </summary>
        readonly bool[] _entryEnabled;
        /// <summary>
        /// The last two picks, newest first. Select, in the other part of this partial class,
        /// reads and updates them.
        /// </summary>
        readonly int[] _recent = new[] { -1, -1 };

        float _now;
        /// <summary>
        /// Time on the _now clock at which the next pick is due.
        /// </summary>
        float _nextAt;

        public int Index { get; private set; }
        /// <summary>
        /// Equals Index when nothing is waiting to be shown.
        /// </summary>
        public int Pending { get; private set; }
        /// <summary>
        /// Reads Index, so it names the pose currently shown, not the pending one.
        /// </summary>
        public string CurrentName => Table[Index].Name;
        public IdleLimbs Occupied { get; private set; }
        public bool HasPending => Pending != Index;

        /// <summary>
        /// A seed of 0 gives a default-seeded Random and other values a reproducible one; Index and
        /// Pending both start at the default pose, and the first pick falls due one interval after
        /// time zero.
        /// </summary>
        public IdlePostureDirector(int seed = 0)
        {
            _rng = seed == 0 ? new System.Random() : new System.Random(seed);
            // 記録済みの設定が来る前の既定。
            _entryEnabled = new bool[Table.Length];
            for (int i = 0; i < _entryEnabled.Length; i++) _entryEnabled[i] = true;
            _nextAt = NextInterval();
        }

        public void SetOccupied(IdleLimbs occupied)
        {
            // Returns early when the flags are unchanged, so Pending is re-checked only when the
            // occupied limbs actually change.
            if (Occupied == occupied) return;
            Occupied = occupied;
            // 占有部位と競合するpendingは既定姿勢へ戻す。
            if (Conflicts(Pending)) Pending = 0;
        }

        // テスト用：次の<see cref="Tick"/>で切り替える値を固定する。通常再生では使わない。
        public void ForcePendingForTest(int i) => Pending = i;
        /// <summary>このエントリの部位が占有中なら<c>true</c>（<see cref="SetOccupied"/>と同じ判定）。</summary>
        public bool Conflicts(int i)
            => i > 0 && i < Table.Length && (Table[i].Uses & Occupied) != 0;

        // 時間が来たら次の候補を選び、inIdleでないときに切り替える。
        public void Tick(float deltaTime, bool inIdle)
        {
            _now += deltaTime;

            // A pick is made only when enabled, due, and nothing is waiting; a successful pick
            // leaves _nextAt as it is, so the schedule restarts only when the pose is committed.
            if (Enabled && _now >= _nextAt && Pending == Index)
            {
                int next = Select();
                if (next >= 0)
                {
                    Pending = next;
                }
                else
                {
                    // 候補が無ければ周期だけ取り直す。
                    _nextAt = _now + NextInterval();
                }
            }

            // The switch waits for a Tick with inIdle false, which also applies a fallback to 0
            // set by SetOccupied or SetEntryEnabled.
            if (!inIdle && Pending != Index)
            {
                Index = Pending;
                // 切り替えたら次の周期を取り直す。
                _nextAt = _now + NextInterval();
            }
        }

        float NextInterval() => MinInterval + (float)_rng.NextDouble() * (MaxInterval - MinInterval);

        /// <summary>名前から<see cref="Table"/>のインデックス。未登録は-1。</summary>
        public static int IndexOf(string name)
        {
            // The comparison ignores case, and the first match wins.
            for (int i = 0; i < Table.Length; i++)
                if (string.Equals(Table[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public bool IsEntryEnabled(int i) => i >= 0 && i < _entryEnabled.Length && _entryEnabled[i];

        /// <summary>候補の有効・無効を切り替える。0番（Idle）は切れない。
        /// 無効にした候補がpendingなら既定姿勢へ戻す。</summary>
        public void SetEntryEnabled(int i, bool value)
        {
            // Index 0 and out-of-range indices are ignored; only Pending is reset, so a disabled
            // pose already in Index stays until the next switch.
            if (i <= 0 || i >= _entryEnabled.Length) return;
            _entryEnabled[i] = value;
            if (!value && Pending == i) Pending = 0;
        }

        public void ApplyDisabled(IEnumerable<string> disabledNames)
        {
            for (int i = 0; i < _entryEnabled.Length; i++) _entryEnabled[i] = true;
            if (disabledNames == null) return;
            foreach (var n in disabledNames)
            {
                int i = IndexOf(n);
                // The i > 0 test keeps the default pose enabled even if its name appears in the
                // list.
                if (i > 0) _entryEnabled[i] = false;
            }
        }

        public List<string> CollectDisabled()
        {
            var d = new List<string>();
            // Starts at 1 because the default pose can never be disabled.
            for (int i = 1; i < _entryEnabled.Length; i++)
                if (!_entryEnabled[i]) d.Add(Table[i].Name);
            return d;
        }

        /// <summary>次の候補を選ぶまでの残り秒。</summary>
        public float SecondsToNext => Math.Max(0f, _nextAt - _now);
    }
}
