/*
 * Schedules short idle fidget animations for a standing character. On each Tick the caller passes
 * a Context describing grounding, speed, surroundings and facing, and the director decides whether
 * to start, turn toward, keep or stop a clip from the weighted Table. A pick comes either at once,
 * when an environment condition has turned true since the previous Tick, or after a randomized
 * interval has passed while idle. Selection skips disabled entries, entries whose limbs overlap
 * Occupied and entries whose condition fails, and where possible it also skips the three most
 * recent picks made through Begin. When a pick needs a particular yaw, a Turning phase runs first,
 * and the caller reads the outcome through Active, Index, CurrentName, Mirror and DesiredYaw.
 */
using System;
using System.Collections.Generic;

namespace App.Game
{
    public sealed class IdleFidgetDirector
    {
        /// <summary>
        /// Weights are relative among the entries eligible at the moment of a draw: with only
        /// HeadTilt (30) and Shrug (25) eligible, HeadTilt wins 30 out of 55 times. An entry whose
        /// Cond is not None is eligible only while that condition holds, and only such entries can
        /// answer the immediate reaction when their condition first turns true.
        /// </summary>
        public static readonly Entry[] Table = new Entry[]
        {
            new Entry("Idle_HeadTilt", 30, Cond.None, IdleLimbs.None),
            new Entry("Idle_Shrug", 25, Cond.None, IdleLimbs.None),
            new Entry("Idle_NeckRoll", 14, Cond.None, IdleLimbs.None),
            new Entry("Idle_LookAtUser", 16, Cond.None, IdleLimbs.None, FrontKind.Twist),
            new Entry("Idle_Stretch", 8, Cond.None, IdleLimbs.BothHands),
            new Entry("Idle_StepInPlace", 7, Cond.None, IdleLimbs.None),
            new Entry("Idle_LookUp", 20, Cond.CeilingAbove, IdleLimbs.None),
            new Entry("Idle_LookDown", 20, Cond.LedgeAhead, IdleLimbs.None),
            new Entry("Idle_Point", 12, Cond.None, IdleLimbs.RightHand),
            new Entry("Idle_Nod", 18, Cond.None, IdleLimbs.None),
            new Entry("Idle_HeadShake", 14, Cond.None, IdleLimbs.None),
            new Entry("Idle_LookAround", 16, Cond.None, IdleLimbs.None),
            new Entry("Idle_Sway", 14, Cond.None, IdleLimbs.None),
            new Entry("Idle_ShoulderRoll", 13, Cond.None, IdleLimbs.None),
            new Entry("Idle_DeepBreath", 12, Cond.None, IdleLimbs.None),
            new Entry("Idle_ArmDangle", 12, Cond.None, IdleLimbs.None),
            new Entry("Idle_Bow", 10, Cond.None, IdleLimbs.None),
            new Entry("Idle_LeanIn", 11, Cond.None, IdleLimbs.None),
            new Entry("Idle_Shiver", 8, Cond.None, IdleLimbs.None),
            new Entry("Idle_Sigh", 10, Cond.None, IdleLimbs.None),
            new Entry("Idle_ArchBack", 10, Cond.None, IdleLimbs.None),
            new Entry("Idle_TwistBody", 9, Cond.None, IdleLimbs.None),
            new Entry("Idle_SideStretch", 9, Cond.None, IdleLimbs.BothHands),
            new Entry("Idle_HeelRaise", 9, Cond.None, IdleLimbs.None),
            new Entry("Idle_LegJiggle", 9, Cond.None, IdleLimbs.None),
            // 手を振りながら上体だけ正面へひねる（TwistUpperBody）。
            new Entry("Idle_Wave", 9, Cond.None, IdleLimbs.RightHand,
                FrontKind.TwistUpperBody),
            new Entry("Idle_Yawn", 8, Cond.None, IdleLimbs.BothHands),
            new Entry("Idle_Tiptoe", 8, Cond.None, IdleLimbs.None),
            new Entry("Idle_BendForward", 7, Cond.None, IdleLimbs.None),
            new Entry("Idle_Banzai", 6, Cond.None, IdleLimbs.BothHands),
            new Entry("Idle_FistPump", 6, Cond.None, IdleLimbs.RightHand),
            new Entry("Idle_OneLegBalance", 6, Cond.None, IdleLimbs.None),
            new Entry("Idle_Bounce", 6, Cond.None, IdleLimbs.None),
            new Entry("Idle_LeanWall", 14, Cond.WallAhead, IdleLimbs.BothHands),
            new Entry("Idle_Wobble", 18, Cond.NarrowFooting, IdleLimbs.None),
            new Entry("Idle_Brace", 18, Cond.PlatformChanged, IdleLimbs.None),
            new Entry("Idle_CheckFooting", 14, Cond.PlatformChanged, IdleLimbs.None),
            new Entry("Idle_DustOff", 16, Cond.JustLanded, IdleLimbs.None),
            new Entry("Idle_StepBack", 12, Cond.LedgeAhead, IdleLimbs.None),
            new Entry("Idle_LookBack", 14, Cond.LedgeBehind, IdleLimbs.None),
            new Entry("Idle_ScratchHead", 10, Cond.None, IdleLimbs.RightHand),
            new Entry("Idle_RubEyes", 9, Cond.None, IdleLimbs.RightHand),
            new Entry("Idle_ClearThroat", 9, Cond.None, IdleLimbs.RightHand),
            new Entry("Idle_Ponder", 11, Cond.None, IdleLimbs.RightHand),
            new Entry("Idle_Clap", 8, Cond.None, IdleLimbs.BothHands),
            new Entry("Idle_StretchArms", 9, Cond.None, IdleLimbs.BothHands),
        };

        /// <summary>
        /// Immutable description of one fidget: Weight feeds the weighted draws in Select and
        /// PickForCondition, and Condition is evaluated with Test.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Name;
            public readonly int Weight;
            public readonly Cond Condition;
            /// <summary>使う部位。占有中の部位と重なる候補は選ばない（競合）。</summary>
            public readonly IdleLimbs Uses;
            /// <summary>向き合わせ方（<see cref="FrontKind"/>）。</summary>
            public readonly FrontKind Front;

            /// <summary>
            /// Front defaults to None, so only entries that pass a FrontKind take part in the
            /// facing logic.
            /// </summary>
            public Entry(string name, int weight, Cond condition,
                         IdleLimbs uses, FrontKind front = FrontKind.None)
            { Name = name; Weight = weight; Condition = condition; Uses = uses; Front = front; }
        }

        /// <summary>正面へ向ける動作の向き合わせ方。<see cref="Table"/>では<see cref="Entry.Front"/>。</summary>
        public enum FrontKind
        {
            /// <summary>向き制約は掛からない。</summary>
            None,
            /// <summary>正面へ身をよじる姿勢。近いほうの横向き（90度か270度）に向きを合わせ、
            /// 右寄りならミラーする。</summary>
            Twist,
            /// <summary>正面捩りのうち、上体だけが回る姿勢。</summary>
            TwistUpperBody,
        }

        /// <summary>
        /// Equals the position of Idle_LookAtUser in Table, but it is not derived from the table,
        /// so reordering Table requires updating this value.
        /// </summary>
        public const int LookAtUserIndex = 3;

        /// <summary>正面の方角（度）。</summary>
        public const float YawFront = 180f;

        /// <summary>右向きの方角（度）。</summary>
        public const float YawRight = 90f;

        /// <summary>左向きの方角（度）。</summary>
        public const float YawLeft = 270f;

        /// <summary>背面の方角（度）。</summary>
        public const float YawBack = 0f;

        /// <summary>目標方角からこの角度（度）以内なら整列済みとみなし、無回転で再生する。</summary>
        public const float TurnThresholdDeg = 5f;

        /// <summary>整列中に<see cref="Index"/>が取る値。</summary>
        public const int TurnIndex = -2;
        /// <summary><c>true</c>の間は発火せず、再生中のものも止める。</summary>
        public bool Suppressed;
        /// <summary>最後に決めた希望方角（度）。無ければ<c>null</c>。</summary>
        public float? DesiredYaw { get; private set; }
        /// <summary>発火時に向く方角の基本方針。</summary>
        public FacingPolicyKind FacingPolicy;
        /// <summary>
        /// Consulted only for interval-driven picks, through ComputeDesiredYaw; condition reactions
        /// and Preview ignore it.
        /// </summary>
        public enum FacingPolicyKind
        {
            /// <summary>向きを変えない。</summary>
            Keep,
            /// <summary>正面を向く。</summary>
            Front,
            /// <summary>正面・左右のうち、今の向きと違う方角をランダムに選ぶ。</summary>
            Random,
        }

        /// <summary>
        /// Test maps each value except None to the Context flag of the same name. The numeric value
        /// also indexes _prevCond, and the declaration order sets the priority among rising edges
        /// that occur in the same Tick.
        /// </summary>
        public enum Cond { None, LedgeAhead, CeilingAbove, LedgeBehind, WallAhead, NarrowFooting, PlatformChanged, JustLanded }

        /// <summary>
        /// Snapshot supplied by the caller on every Tick; only the condition flags are kept
        /// afterwards, copied into _prevCond.
        /// </summary>
        public struct Context
        {
            public bool Grounded;
            public float Speed;
            public bool LedgeAhead;
            public bool CeilingAbove;
            public bool LedgeBehind;
            public bool WallAhead;
            public bool NarrowFooting;
            public bool PlatformChanged;
            public bool JustLanded;
            // 視線方向。
            public int Facing;
            /// <summary>
            /// Heading in degrees, in the same convention as YawFront, YawRight, YawLeft and
            /// YawBack; it is always compared through DeltaAngle, so values outside 0 to 360 also
            /// work.
            /// </summary>
            public float CurrentYaw;
            /// <summary>
            /// Read only during the Turning phase, together with clipFinished, to decide that the
            /// turn is complete.
            /// </summary>
            public bool FacingSettled;
        }

        /// <summary>
        /// Bounds of the uniform delay drawn by NextInterval; with both set to 3 the delay is
        /// always 3 seconds.
        /// </summary>
        public float MinInterval = 3f;
        public float MaxInterval = 3f;
        /// <summary>
        /// When false, rising-edge reactions are skipped, but conditioned entries can still be
        /// drawn by Select at interval time while their condition holds.
        /// </summary>
        public bool ReactToEnvironment = true;
        /// <summary>
        /// Applied separately to the Turning phase and the Playing phase, because _startedAt is
        /// reset when the turn ends; it ends a phase even if clipFinished never arrives.
        /// </summary>
        public float MaxPlaySeconds = 6f;
        /// <summary>
        /// When false, Tick stops everything unless a Preview is running, so a preview still plays
        /// and ends normally while automatic fidgets are off.
        /// </summary>
        public bool Enabled = true;

        /// <summary>
        /// Shared by interval timing, weighted draws and random facing, so a fixed seed repeats the
        /// same sequence only if Tick receives the same inputs.
        /// </summary>
        readonly System.Random _rng;
        readonly bool[] _entryEnabled;
        /// <summary>
        /// The last three picks, newest at index 0, shifted in Begin; -1 marks an empty slot and
        /// never matches a table index.
        /// </summary>
        readonly int[] _recent = new[] { -1, -1, -1 };
        /// <summary>
        /// Condition values seen on the previous Tick, indexed by Cond; slot 0, for None, is never
        /// written or read.
        /// </summary>
        readonly bool[] _prevCond = new bool[Enum.GetValues(typeof(Cond)).Length];

        float _now;
        float _startedAt;
        bool _wasIdle;
        /// <summary>
        /// Stays negative infinity until the first idle Tick; IdleSeconds reads it only while
        /// _wasIdle is true.
        /// </summary>
        float _idleSince = float.NegativeInfinity;
        /// <summary>
        /// Positive infinity means nothing is scheduled. Stop sets it, and Tick reschedules when
        /// idle begins or when a clip ends.
        /// </summary>
        float _nextAt = float.PositiveInfinity;
        /// <summary>
        /// Table index of the fidget being turned toward or played. It is kept apart from Index,
        /// which holds TurnIndex during Turning, and is copied into Index when the turn completes.
        /// </summary>
        int _pending = -1;

        /// <summary>現在再生中かどうか。</summary>
        public bool Active
        { get; private set; }
        /// <summary>左右反転して再生するかどうか。</summary>
        public bool Mirror
        { get; private set; }

        /// <summary>
        /// True from Preview until the next Stop; it lets Tick keep running a preview while Enabled
        /// is false.
        /// </summary>
        public bool IsPreview
        { get; private set; }

        /// <summary>整列中<c>/</c>再生中の区別。<see cref="Index"/>が整列中の値
        /// （<see cref="TurnIndex"/>）でも分かるよう別に持つ。</summary>
        public Phase CurrentPhase
        { get; private set; }

        public enum Phase
        {
            None,
            Turning,
            Playing,
        }

        /// <summary>再生中の候補の<see cref="Table"/>インデックス。無いと-1、整列中は<see cref="TurnIndex"/>。</summary>
        public int Index { get; private set; } = -1;

        /// <summary>今の候補の<see cref="Entry.Name"/>。整列中は<c>"Idle_Turn"</c>、
        /// 再生していなければ<c>null</c>。</summary>
        public string CurrentName
            => !Active ? null
             : CurrentPhase == Phase.Turning ? "Idle_Turn"
             : Index < 0 ? null
             : Table[Index].Name;

        /// <summary>
        /// Limb flags that are in use elsewhere, set through SetOccupied; Available rejects any
        /// entry that shares a flag with it.
        /// </summary>
        public IdleLimbs Occupied { get; private set; }

        /// <summary>
        /// A seed of 0 gives a default-seeded Random and any other value gives a reproducible
        /// sequence; every entry starts enabled.
        /// </summary>
        public IdleFidgetDirector(int seed = 0)
        {
            _rng = seed == 0 ? new System.Random() : new System.Random(seed);
            _entryEnabled = new bool[Table.Length];
            for (int i = 0; i < _entryEnabled.Length; i++) _entryEnabled[i] = true;
        }

        // 発火間隔を固定値にする（最小0.2秒）。
        public void SetDelay(float seconds)
        {
            // Collapses the random range so that NextInterval returns exactly this value, e.g.
            // SetDelay(0.05f) gives 0.2-second intervals; a delay that is already scheduled keeps
            // its time.
            MinInterval = MaxInterval = Math.Max(0.2f, seconds);
        }

        /// <summary>候補を指定してすぐに再生する（プレビュー）。</summary>
        /// <param name="index">候補のインデックス（<see cref="Table"/>順）。</param>
        /// <param name="currentYaw">現在の向き（度）。正面捩りの候補の向きはここから決める。</param>
        public void Preview(int index, float currentYaw = YawRight)
        {
            // An out-of-range index is ignored and leaves the state unchanged.
            if (index < 0 || index >= Table.Length) return;
            // Preview bypasses Begin, so it has no Turning phase, adds nothing to the recent
            // history and does not check enabled state, limbs or condition.
            _pending = index;
            Active = true;
            IsPreview = true;
            CurrentPhase = Phase.Playing;
            Index = index;
            // _startedAt feeds the MaxPlaySeconds timeout that Tick applies to the preview as
            // well.
            _startedAt = _now;
            var front = Table[index].Front;
            // For a Twist entry, mirroring follows the current yaw: 300 degrees is nearer 270 than
            // 90, so there is no mirror, while 100 degrees is nearer 90, so the clip is mirrored.
            Mirror = front == FrontKind.Twist && NeedsMirror(currentYaw);
            // プレビューは基本方針を使わない。希望方角が無ければ前の値を保つ。
            DesiredYaw = DesiredYawFor(front, currentYaw) ?? DesiredYaw;
        }

        /// <summary>
        /// Call once per frame with the frame time; clipFinished reports that the clip of the
        /// current phase, either the turn or the fidget, has ended.
        /// </summary>
        public void Tick(float deltaTime, in Context ctx, bool clipFinished)
        {
            // Time is accumulated here, so all scheduling uses the same seconds as deltaTime.
            _now += deltaTime;

            // Idle means grounded and strictly slower than IdleSpeedThreshold: a speed of 0.05
            // counts as idle, 0.1 does not.
            bool idle = ctx.Grounded && ctx.Speed < IdleSpeedThreshold;
            // Leaving idle clears the facing request and cancels any clip. Conditions are still
            // recorded, so a flag that turned true while moving is not treated as a rising edge
            // once the character stops.
            if (!idle || Suppressed || (!Enabled && !IsPreview))
            {
                DesiredYaw = null;
                Stop();
                _wasIdle = false;
                RememberConditions(in ctx);
                return;
            }

            // On the first idle Tick the delay before the first fidget starts counting from now; a
            // reaction can still fire before it elapses.
            if (!_wasIdle)
            {
                _wasIdle = true;
                _idleSince = _now;
                _nextAt = _now + NextInterval();
            }

            if (Active)
            {
                // Measured from the start of the current phase.
                bool timedOut = _now - _startedAt > MaxPlaySeconds;
                if (CurrentPhase == Phase.Turning)
                {
                    // The turn ends when its clip has finished and the caller reports settled
                    // facing, or on timeout; the fidget then plays from _pending with a fresh
                    // timer.
                    if ((clipFinished && ctx.FacingSettled) || timedOut)
                    {
                        CurrentPhase = Phase.Playing;
                        Index = _pending;
                        _startedAt = _now;
                    }
                }
                else if (clipFinished || timedOut)
                {
                    // Stop sets _nextAt to infinity, so the next fidget has to be scheduled right
                    // after it.
                    Stop();
                    _nextAt = _now + NextInterval();
                }
                // Recording conditions during playback consumes any edge that occurs meanwhile, so
                // it is not reacted to afterwards.
                RememberConditions(in ctx);
                return;
            }

            // 環境の変化（条件の立ち上がり）には間隔を待たずに反応する。
            int reaction = ReactToEnvironment ? PickOnRisingEdge(in ctx) : -1;
            // Must follow PickOnRisingEdge, which compares against the values stored on the
            // previous Tick.
            RememberConditions(in ctx);
            if (reaction >= 0)
            {
                // A reaction passes no yaw, so it never enters Turning and DesiredYaw keeps its
                // previous value.
                Begin(reaction, null, in ctx);
                return;
            }

            if (_now < _nextAt) return;

            // Twist entries are excluded when the policy target, or the current yaw if there is no
            // target, lies within 45 degrees of front or back; a Twist pick would replace that
            // target with a side heading.
            float? yaw = ComputeDesiredYaw(in ctx);
            bool excludeFront = IsFrontish(yaw ?? ctx.CurrentYaw);
            int pick = Select(in ctx, excludeFront);
            if (pick < 0)
            {
                // If nothing is eligible, the next attempt waits a new interval instead of
                // retrying every frame.
                _nextAt = _now + NextInterval();
                return;
            }
            // For a Twist pick the target becomes the nearest side, e.g. policy Keep at yaw 100
            // gives 90, a 10-degree gap, so Begin turns first; other picks keep the policy yaw.
            yaw = DesiredYawFor(Table[pick].Front, yaw ?? ctx.CurrentYaw) ?? yaw;
            Begin(pick, yaw, in ctx);
        }

        /// <summary>
        /// Selection alone starts nothing and changes no state except advancing the random
        /// generator.
        /// </summary>
        public int Select(in Context ctx) => Select(in ctx, false);

        /// <summary>重み付きで候補を選ぶ。最近の候補を避けて選べなければ避けずに選び直す。</summary>
        public int Select(in Context ctx, bool excludeFrontFacing)
        {
            // Falls back to ignoring the recent history, so a small eligible set, e.g. three
            // entries that are all recent, still yields a pick.
            int i = Select(in ctx, excludeFrontFacing, true);
            if (i >= 0) return i;
            return Select(in ctx, excludeFrontFacing, false);
        }

        /// <summary>
        /// Builds a weight per entry, zero if it is ineligible, and then subtracts weights in order
        /// from a random r in [0, total). Example: eligible weights 30 and 25 with r = 40 give
        /// 40-30 = 10, then 10-25 &lt; 0, so the second entry is returned.
        /// </summary>
        int Select(in Context ctx, bool excludeFrontFacing, bool avoidRecent)
        {
            int total = 0;
            Span<int> weights = stackalloc int[Table.Length];
            for (int i = 0; i < Table.Length; i++)
            {
                // Only FrontKind.Twist is filtered; TwistUpperBody entries remain eligible in
                // front-facing directions.
                bool ok = Available(i, in ctx, avoidRecent)
                    && (!excludeFrontFacing || Table[i].Front != FrontKind.Twist);
                weights[i] = ok ? Table[i].Weight : 0;
                total += weights[i];
            }
            if (total == 0) return -1;

            int r = _rng.Next(total);
            for (int i = 0; i < Table.Length; i++)
            {
                r -= weights[i];
                if (r < 0) return i;
            }
            // Not reached when total is above zero, because r is below the sum of the weights.
            return -1;
        }

        /// <summary>名前から<see cref="Table"/>のインデックス。未登録は-1。</summary>
        public static int IndexOf(string name)
        {
            // The comparison ignores case, and the first match wins.
            for (int i = 0; i < Table.Length; i++)
                if (string.Equals(Table[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// An out-of-range index reports false instead of throwing.
        /// </summary>
        public bool IsEntryEnabled(int i) => i >= 0 && i < _entryEnabled.Length && _entryEnabled[i];

        /// <summary>候補の有効・無効を切り替える。再生中の候補を無効にしたら止める。</summary>
        public void SetEntryEnabled(int i, bool value)
        {
            if (i < 0 || i >= _entryEnabled.Length) return;
            _entryEnabled[i] = value;
            // Stops only the entry that is currently turning or playing; during Turning, _pending
            // identifies that entry.
            if (!value && Active && _pending == i)
            {
                Stop();
                // The avatar may still be idling, so the next fidget is scheduled as Tick does
                // after a clip ends.
                _nextAt = _now + NextInterval();
            }
        }

        /// <summary>
        /// Re-enables everything first, so the list is the complete set of disabled entries; null
        /// enables all of them and unknown names are ignored. CollectDisabled produces a list in
        /// this form.
        /// </summary>
        public void ApplyDisabled(IEnumerable<string> disabledNames)
        {
            for (int i = 0; i < _entryEnabled.Length; i++) _entryEnabled[i] = true;
            if (disabledNames == null) return;
            foreach (var n in disabledNames)
            {
                int i = IndexOf(n);
                if (i >= 0) _entryEnabled[i] = false;
            }
        }

        public List<string> CollectDisabled()
        {
            var d = new List<string>();
            for (int i = 0; i < _entryEnabled.Length; i++)
                if (!_entryEnabled[i]) d.Add(Table[i].Name);
            return d;
        }

        /// <summary>
        /// Cond.None, and any value not listed here, counts as satisfied.
        /// </summary>
        public static bool Test(in Context ctx, Cond c)
        {
            switch (c)
            {
                case Cond.LedgeAhead: return ctx.LedgeAhead;
                case Cond.CeilingAbove: return ctx.CeilingAbove;
                case Cond.LedgeBehind: return ctx.LedgeBehind;
                case Cond.WallAhead: return ctx.WallAhead;
                case Cond.NarrowFooting: return ctx.NarrowFooting;
                case Cond.PlatformChanged: return ctx.PlatformChanged;
                case Cond.JustLanded: return ctx.JustLanded;
                default: return true;
            }
        }

        /// <summary>
        /// Affects only later picks; a fidget that is already playing keeps running.
        /// </summary>
        public void SetOccupied(IdleLimbs occupied)
        {
            Occupied = occupied;
        }

        /// <summary>このエントリの部位が占有中なら<c>true</c>。</summary>
        public bool Conflicts(int i)
            => i >= 0 && i < Table.Length && (Table[i].Uses & Occupied) != 0;

        /// <summary>
        /// Has no range check, so callers pass only valid table indices.
        /// </summary>
        bool Available(int i, in Context ctx, bool avoidRecent = true)
        {
            if (!_entryEnabled[i]) return false;
            if (Conflicts(i)) return false;
            if (!Ready(i, avoidRecent)) return false;
            return Test(in ctx, Table[i].Condition);
        }

        bool Ready(int i, bool avoidRecent)
        {
            if (!avoidRecent) return true;
            foreach (int r in _recent)
                if (r == i) return false;
            return true;
        }

        /// <summary>
        /// Scans conditions in Cond order from LedgeAhead. The first condition that has just turned
        /// true and has an eligible entry wins, and other edges from the same Tick are lost once
        /// RememberConditions records them.
        /// </summary>
        int PickOnRisingEdge(in Context ctx)
        {
            for (int i = 1; i < _prevCond.Length; i++)
            {
                var c = (Cond)i;
                if (Test(in ctx, c) && !_prevCond[i])
                {
                    int pick = PickForCondition(c, in ctx);
                    if (pick >= 0) return pick;
                }
            }
            return -1;
        }

        void RememberConditions(in Context ctx)
        {
            for (int i = 1; i < _prevCond.Length; i++)
                _prevCond[i] = Test(in ctx, (Cond)i);
        }

        int PickForCondition(Cond c, in Context ctx)
        {
            int i = PickForCondition(c, in ctx, true);
            if (i < 0) return PickForCondition(c, in ctx, false);
            return i;
        }

        /// <summary>
        /// Makes two passes with the same filter, one to sum the weights and one to draw; the draw
        /// relies on both passes seeing the same eligible set.
        /// </summary>
        int PickForCondition(Cond c, in Context ctx, bool avoidRecent)
        {
            int total = 0;
            for (int i = 0; i < Table.Length; i++)
                if (Table[i].Condition == c && Available(i, in ctx, avoidRecent))
                    total += Table[i].Weight;
            if (total == 0) return -1;

            int r = _rng.Next(total);
            for (int i = 0; i < Table.Length; i++)
            {
                if (Table[i].Condition == c && Available(i, in ctx, avoidRecent))
                {
                    r -= Table[i].Weight;
                    if (r < 0) return i;
                }
            }
            return -1;
        }

        float? ComputeDesiredYaw(in Context ctx)
        {
            // Keep, and any other value, gives null, meaning no facing change is requested.
            switch (FacingPolicy)
            {
                case FacingPolicyKind.Front:
                    return YawFront;
                case FacingPolicyKind.Random:
                {
                    // Directions within TurnThresholdDeg of the current yaw are dropped, e.g. at
                    // yaw 92 only 180 and 270 remain; null is returned if every option is that
                    // close.
                    Span<float> options = stackalloc float[] { YawFront, YawRight, YawLeft };
                    Span<float> away = stackalloc float[3];
                    int n = 0;
                    for (int i = 0; i < options.Length; i++)
                        if (Math.Abs(DeltaAngle(ctx.CurrentYaw, options[i])) > TurnThresholdDeg)
                            away[n++] = options[i];
                    if (n == 0) return null;
                    return away[_rng.Next(n)];
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Records the pick, sets DesiredYaw only when a yaw is given, and chooses the phase. A yaw
        /// more than TurnThresholdDeg away starts Turning with Index set to TurnIndex, e.g. current
        /// 100 against yaw 90 is a 10-degree gap; otherwise the fidget plays at once.
        /// </summary>
        void Begin(int index, float? yaw, in Context ctx)
        {
            _pending = index;
            Active = true;
            _startedAt = _now;
            _recent[2] = _recent[1];
            _recent[1] = _recent[0];
            _recent[0] = index;
            if (yaw.HasValue) DesiredYaw = yaw;

            // 目標方角から外れていれば先に向きを合わせる。
            if (yaw.HasValue && Math.Abs(DeltaAngle(ctx.CurrentYaw, yaw.Value)) > TurnThresholdDeg)
            {
                CurrentPhase = Phase.Turning;
                Index = TurnIndex;
            }
            else
            {
                CurrentPhase = Phase.Playing;
                Index = index;
            }
            // Mirroring uses the target yaw when one is given, so it matches the heading after the
            // turn.
            Mirror = Table[index].Front == FrontKind.Twist && NeedsMirror(yaw ?? ctx.CurrentYaw);
        }

        /// <summary>
        /// Clears IsPreview as well, so a preview ends like any other clip; DesiredYaw is untouched
        /// here and is cleared only when idle ends.
        /// </summary>
        void Stop()
        {
            Active = false;
            IsPreview = false;
            CurrentPhase = Phase.None;
            _pending = -1;
            _nextAt = float.PositiveInfinity;
        }

        /// <summary>
        /// Uniform in [MinInterval, MaxInterval); because NextDouble stays below 1, MaxInterval
        /// itself is reached only when both bounds are equal.
        /// </summary>
        float NextInterval() => MinInterval + (float)_rng.NextDouble() * (MaxInterval - MinInterval);

        /// <summary>立ち止まってからの秒数。</summary>
        public float IdleSeconds => _wasIdle ? _now - _idleSince : 0f;

        /// <summary>次の発火までの残り秒。再生中か立ち止まっていなければ-1。</summary>
        public float SecondsToNext => !Active && _wasIdle ? Math.Max(0f, _nextAt - _now) : -1f;

        /// <summary>from→toの符号付き角度差（度）。[-180,180]。</summary>
        public static float DeltaAngle(float from, float to)
        {
            // The % operator keeps the sign of the dividend, giving a value in (-360, 360), and
            // the two corrections fold it into [-180, 180]. Example: 350 to 10 gives -340, plus
            // 360 is 20; 10 to 350 gives 340, minus 360 is -20.
            float a = (to - from) % 360f;
            if (a > 180f) a -= 360f;
            if (a < -180f) a += 360f;
            return a;
        }

        /// <summary>正面か背面から45度以内なら<c>true</c>。</summary>
        public static bool IsFrontish(float yaw)
            => Math.Abs(DeltaAngle(yaw, YawFront)) < 45f
            || Math.Abs(DeltaAngle(yaw, YawBack)) < 45f;

        /// <summary>右寄りなら左右反転（ミラー）が要る。</summary>
        public static bool NeedsMirror(float yaw) => !IsLeftish(yaw);

        /// <summary>左右のうち近いほうの横向き方角（90度か270度）。</summary>
        public static float NearestSideYaw(float yaw)
            => IsLeftish(yaw) ? YawLeft : YawRight;

        /// <summary>
        /// Ties at exactly 0 or 180 count as right-leaning, so NeedsMirror returns true and
        /// NearestSideYaw gives 90.
        /// </summary>
        static bool IsLeftish(float yaw)
            => Math.Abs(DeltaAngle(yaw, YawLeft)) < Math.Abs(DeltaAngle(yaw, YawRight));

        /// <summary>候補が希望する方角（度）。特に無いと<c>null</c>。
        /// 正面捩りの姿勢は今の方角から近いほうの横向きを選ぶ。</summary>
        public static float? DesiredYawFor(FrontKind kind, float currentYaw)
            => kind == FrontKind.Twist ? (float?)NearestSideYaw(currentYaw) : null;

        /// <summary>正面へ向けて上体をねじる角度（度）。<see cref="MaxUpperBodyTwist"/>で抑え、
        /// <see cref="Envelope"/>で出し入れする。</summary>
        public static float UpperBodyTwistDegrees(float currentYaw, float u)
        {
            // Example: at yaw 0 the gap to front is 180, clamped to 100; at u = 0.15 the envelope
            // is 0.5, giving 50 degrees.
            float twist = DeltaAngle(currentYaw, YawFront);
            twist = Math.Max(-MaxUpperBodyTwist, Math.Min(MaxUpperBodyTwist, twist));
            return twist * Envelope(u);
        }

        /// <summary>正規化時刻に対する立ち上がり・戻りの包絡（smoothstep）。</summary>
        /// <param name="u">正規化時刻（0で始まり、1で終わる）。</param>
        /// <param name="attack">立ち上がりの長さ。</param>
        /// <param name="release">戻りの長さ。</param>
        public static float Envelope(float u, float attack = 0.3f, float release = 0.3f)
        {
            // Rises from 0 to 1 over the attack span, holds at 1, and falls back to 0 over the
            // last release span; with the defaults, u = 0.15 gives smoothstep(0.5) = 0.5, and u =
            // 0.85 gives 1 - smoothstep(0.5) = 0.5.
            if (u < attack) return Smoothstep(u / attack);
            if (u > 1f - release) return 1f - Smoothstep((u - (1f - release)) / release);
            return 1f;
        }

        static float Smoothstep(float t)
        {
            // The clamp makes any u below 0 or above 1 yield 0 from the envelope.
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        /// <summary>上体のねじりの上限（度）。</summary>
        public const float MaxUpperBodyTwist = 100f;

        /// <summary>立ち止まりとみなす速度のしきい値（メートル毎秒）。</summary>
        public const float IdleSpeedThreshold = 0.1f;
    }
}
