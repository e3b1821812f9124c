// 複数パッドの合成。役割は2つ:
//   1) 既定のパッドを選ぶ = 接続順そのもの
//   2) 選ばれたパッド1台から論理パッド状態を作る
//
// 標準は XInput 全部 → VID/PID 別 HID の順に走査する。
// 合成（いずれか一方でも入力したら有効）ではない。

using System;
using System.Collections.Generic;
using UnityEngine;

namespace App.Infrastructure.Input
{
    /// <summary>アクション解決の入口になるパッド1台分の論理状態。</summary>
    public struct LogicalPadState
    {
        /// <summary>移動入力。左下=-1 / 右上=+1、長さは最大1。</summary>
        public Vector2 Move;
        /// <summary>
        /// Bit set of logical buttons, one bit per LogicalButton value used as the shift count; a
        /// bit stays set every frame while the button is held.
        /// </summary>
        public uint Buttons;
        public float LeftTrigger;
        public float RightTrigger;
        /// <summary>
        /// False for LogicalPadState.None and for any disconnected raw state passed to
        /// PadMapper.Map, where every other field is zero too.
        /// </summary>
        public bool Connected;

        /// <summary>
        /// Tests the bit at the enum's numeric value, e.g. a button with value 3 checks mask
        /// 0b1000.
        /// </summary>
        public bool IsPressed(LogicalButton b) { return (Buttons & (1u << (int)b)) != 0; }
        public static LogicalPadState None { get { return default; } }
    }

    /// <summary>
    /// 1フレームの押下/離上を取るためのエッジ検出器。
    /// Buttons を使うと「押している間ずっと true」なので、崖から飛び降りる
    /// 入力など「押した瞬間だけ」欲しいところでは Down を使う。
    /// </summary>
    public struct PadEdges
    {
        /// <summary>
        /// Mask given to the previous Update; Down and Up come from comparing it with the current
        /// mask.
        /// </summary>
        private uint _prev;
        public uint Down { get; private set; }
        public uint Up { get; private set; }

        /// <summary>
        /// Meant to be called once per frame with the current mask; a second call with the same
        /// mask leaves Down and Up at zero. Example: previous 0b0101 and current 0b0110 give Down
        /// 0b0010 and Up 0b0001.
        /// </summary>
        public void Update(uint current)
        {
            Down = current & ~_prev;
            Up = ~current & _prev;
            _prev = current;
        }

        public bool WasPressed(LogicalButton b) { return (Down & (1u << (int)b)) != 0; }
        public bool WasReleased(LogicalButton b) { return (Up & (1u << (int)b)) != 0; }

        /// <summary>
        /// After Reset, every button still held at the next Update counts as newly pressed, unless
        /// Update is first primed with the held mask.
        /// </summary>
        public void Reset() { _prev = 0; Down = 0; Up = 0; }
    }

    /// <summary>
    /// パッドの機種識別キーの作り方。
    ///
    /// 同じ VID/PID のパッドを 2 台繋ぐと、両方が同じ "vid/pid" になり補正表の
    /// 行を 1 つしか作れず保存のたびに上書き合戦する。キーに「接続順の何台目か」
    /// を加える。
    ///
    /// XInput はユーザー番号、HID は同機種の中での識別子の序数順を番号にする。
    /// </summary>
    public static class PadIdentity
    {
        /// <summary>XInput の補正表キー。</summary>
        public static string XInputKey(uint userIndex)
        {
            // Example: user index 2 gives "XINPUT#2".
            return $"XINPUT#{userIndex}";
        }

        /// <summary>VID/PID 別 HID の補正表キー。ordinal は同機種の接続順（0始まり）。</summary>
        public static string HidKey(ushort vid, ushort pid, int ordinal)
        {
            // Both ids are written as four uppercase hex digits, e.g. vid 0x1234, pid 0xAB and
            // ordinal 0 give "VID_1234&PID_00AB#0".
            return $"VID_{vid:X4}&PID_{pid:X4}#{ordinal}";
        }

        /// <summary>idsInSameGroup のうち、序数比較で id より前に来るものの数を返す。</summary>
        public static int OrdinalOf(string id, IEnumerable<string> idsInSameGroup)
        {
            // A null id or a null list gives ordinal 0.
            if (id == null || idsInSameGroup == null) { return 0; }
            int ordinal = 0;
            foreach (string other in idsInSameGroup)
            {
                // Skips nulls, the id itself and any copies of it, so duplicates never raise the
                // count. Example: id "b" among {"c","b","a"} gives 1.
                if (other == null || other == id) { continue; }
                // 序数比較で、先に来るものだけ数える。
                if (string.CompareOrdinal(other, id) < 0) { ordinal++; }
            }
            return ordinal;
        }

        /// <summary>
        /// ソース 1 台から、その台の補正表キーを作る。all には全ソースを
        /// 渡してよい（HID は同じ VID/PID の HID 台だけ数える）。
        /// </summary>
        public static string KeyOf(IGamepadSource source, IReadOnlyList<IGamepadSource> all)
        {
            if (source == null) { return ""; }
            if (source is XInputSource)
            {
                // The XInput user index is the text after the last colon of Id; with no colon, or
                // text that is not an unsigned integer, the raw Id is returned as the key.
                int sep = source.Id.LastIndexOf(':');
                if (sep < 0 || !uint.TryParse(source.Id.Substring(sep + 1), out uint userIndex))
                {
                    return source.Id;
                }
                return XInputKey(userIndex);
            }
            // Ids of the non-XInput sources with the same VID and PID, source itself included; its
            // rank among them separates pads of one model.
            var siblings = new List<string>();
            if (all != null)
            {
                foreach (IGamepadSource s in all)
                {
                    if (s == null || s is XInputSource) { continue; }
                    if (s.VendorId == source.VendorId && s.ProductId == source.ProductId)
                    {
                        siblings.Add(s.Id);
                    }
                }
            }
            // The ordinal depends on which siblings are present, so a pad's key can change when
            // another pad of the same model is connected or removed.
            return HidKey(source.VendorId, source.ProductId, OrdinalOf(source.Id, siblings));
        }
    }

    /// <summary>
    /// Owns every pad source and one channel per source. Update maps each channel, then picks one
    /// active pad and exposes its State and Edges. Prune, Rescan and SyncChannels keep _sources and
    /// _channels in step, and must run in that order.
    /// </summary>
    public sealed class GamepadHub : IDisposable
    {
        /// <summary>
        /// 1 台分の保持（台ごとに論理状態・エッジ・補正表キーを持つ）。
        /// </summary>
        public sealed class PadChannel
        {
            /// <summary>
            /// Identity of the channel; ChannelOf matches it by reference.
            /// </summary>
            public IGamepadSource Source;
            public LogicalPadState State;
            public PadEdges Edges;
            /// <summary>
            /// Set every Update by HasInput; lets the active pad move to a pad that is being
            /// touched.
            /// </summary>
            public bool HasRawInput;
            /// <summary>この台の補正表キー（PadIdentity.KeyOf）。</summary>
            public string Key = "";
        }

        /// <summary>
        /// Seconds between the prune and rescan passes run from Update.
        /// </summary>
        public const float RescanIntervalSeconds = 1f;

        /// <summary>
        /// Insertion order sets channel order and therefore priority in FirstConnectedFree. Within
        /// one Rescan, XInput slots come before HID devices; pads found later are appended after
        /// the existing ones.
        /// </summary>
        private readonly List<IGamepadSource> _sources = new List<IGamepadSource>();
        private readonly List<PadChannel> _channels = new List<PadChannel>();
        /// <summary>
        /// Optional VID/PID lookup for HID pads; when it is null or returns null, ResolveMapping
        /// uses PadMapping.Fallback.
        /// </summary>
        private readonly Func<ushort, ushort, PadMapping> _mappingLookup;
        private float _rescanTimer;

        /// <summary>
        /// Source currently driving State; kept across frames and cleared on disconnect, Dispose or
        /// RefreshMapping.
        /// </summary>
        private IGamepadSource _active;

        /// <summary>
        /// 予約済みチャネルの判定。予約済みのパッドは標準操作に使わない。
        /// </summary>
        public Func<string, bool> IsReserved;

        public IReadOnlyList<IGamepadSource> Sources { get { return _sources; } }
        public IReadOnlyList<PadChannel> Channels { get { return _channels; } }

        /// <summary>チャネルキー（PadIdentity）でチャネルを引く。無ければ null。</summary>
        public PadChannel FindChannel(string key)
        {
            // A null or empty key finds nothing; otherwise keys match ignoring case, and the first
            // channel in order wins.
            if (string.IsNullOrEmpty(key)) { return null; }
            foreach (PadChannel ch in _channels)
            {
                if (string.Equals(ch.Key, key, StringComparison.OrdinalIgnoreCase)) { return ch; }
            }
            return null;
        }
        public IGamepadSource Active { get { return _active; } }
        /// <summary>
        /// Copy of the chosen channel's state, or None when no pad is chosen.
        /// </summary>
        public LogicalPadState State { get; private set; }
        /// <summary>
        /// Tracks only the active pad and is separate from each channel's own Edges.
        /// </summary>
        public PadEdges Edges;   // State からエッジを取る（Buttons は離されるまで true）

        public GamepadHub(Func<ushort, ushort, PadMapping> mappingLookup = null)
        {
            _mappingLookup = mappingLookup;
            // The initial scan fills _sources before channels are built, so the first Update
            // already has channels to poll.
            Rescan();
            // mappingLookup は null で構わない（HID は全機種 Fallback になる）。
            SyncChannels();
        }

        /// <param name="deltaTime">経過時間（秒）。Time が Scene ロード直後に 0 でも破綻しない）。</param>
        public void Update(float deltaTime, float deadZone = PadMapper.DefaultDeadZone)
        {
            // The timer is set back to zero instead of being reduced, so a long frame triggers at
            // most one rescan and the leftover time is dropped.
            _rescanTimer += deltaTime;
            if (_rescanTimer >= RescanIntervalSeconds)
            {
                _rescanTimer = 0f;
                // Pruning first disposes and removes lost sources so Rescan can reopen the same
                // ids; SyncChannels then drops their channels and recomputes every key.
                PruneDisconnected();
                Rescan();
                SyncChannels();
            }

            // 各チャネルは自分の生値を機種の補正表で読む。
            foreach (PadChannel ch in _channels)
            {
                // A disconnected source is not polled; Map turns the disconnected raw state into
                // None, so its buttons and edges drop to zero.
                RawPadState raw = ch.Source.IsConnected ? ch.Source.Poll() : RawPadState.Disconnected;
                ch.State = PadMapper.Map(raw, ResolveMapping(ch.Source), deadZone);
                ch.Edges.Update(ch.State.Buttons);
                // Judged on the raw values, before mapping and dead zone, using HasInput's own 0.3
                // stick threshold.
                ch.HasRawInput = HasInput(raw);
            }

            // ---- 被験者のパッドを選ぶ：接続順そのもの ----
            // 保持中のパッドはまだ接続していて予約されていないなら維持する。
            PadChannel chosen = null;
            // Channel of the previous frame's active source, or null if that source is gone or
            // none was active.
            PadChannel held = ChannelOf(_active);
            if (held != null && held.Source.IsConnected && IsFree(held))
            {
                chosen = held;
            }
            else
            {
                // それ以外は XInput 全部→VID/PID別 HID の順に、フリーで
                // 接続しているパッドから選ぶ。
                chosen = FirstConnectedFree();
            }

            // 選んだパッドに生入力が無いときは、入力が来た他のフリーな
            // パッドに切り替える。
            if (chosen == null || !chosen.HasRawInput)
            {
                // Even a kept pad gives way to the first other connected, free channel in channel
                // order that has raw input this frame, when the kept pad has none.
                foreach (PadChannel ch in _channels)
                {
                    if (ch == chosen || !ch.Source.IsConnected || !IsFree(ch)) { continue; }
                    if (ch.HasRawInput) { chosen = ch; break; }
                }
            }

            // Sources are compared by reference.
            if ((chosen != null ? chosen.Source : null) != _active)
            {
                _active = chosen != null ? chosen.Source : null;
                // Reset, then prime with the new pad's buttons, so buttons already held at the
                // switch do not fire as presses.
                Edges.Reset();
                if (chosen != null)
                {
                    // Held buttons become the previous state, so only later presses are edges.
                    Edges.Update(chosen.State.Buttons);
                    // Resolved again here only for the log line.
                    PadMapping applied = ResolveMapping(chosen.Source);
                    Debug.Log($"[GamepadHub] active pad -> {chosen.Source.ProductName} ({chosen.Key})  " +
                              $"mapping='{(applied ?? PadMapping.Fallback).Name}'" +
                              (applied == null ? "  (内蔵 DB に無いため Fallback。正しい割り当てはリマップ UI で行う)" : ""));
                }
            }

            State = chosen != null ? chosen.State : LogicalPadState.None;
            // On a switch frame this second Update sees the same mask as the priming call, so Down
            // and Up are zero for that frame.
            Edges.Update(State.Buttons);
        }

        private bool IsFree(PadChannel ch)
        {
            // With no IsReserved callback every channel is free; the callback receives the
            // PadIdentity key.
            return IsReserved == null || !IsReserved(ch.Key);
        }

        private PadChannel ChannelOf(IGamepadSource src)
        {
            if (src == null) { return null; }
            foreach (PadChannel ch in _channels)
            {
                // Reference match: a newly created source for the same device gets a new channel.
                if (ReferenceEquals(ch.Source, src)) { return ch; }
            }
            return null;
        }

        private PadChannel FirstConnectedFree()
        {
            foreach (PadChannel ch in _channels)
            {
                // First in channel order, so the insertion order of _sources decides.
                if (ch.Source.IsConnected && IsFree(ch)) { return ch; }
            }
            return null;
        }

        private void SyncChannels()
        {
            // Drops channels whose source has been pruned before channels for new sources are
            // added.
            _channels.RemoveAll(ch => !_sources.Contains(ch.Source));
            foreach (IGamepadSource s in _sources)
            {
                if (ChannelOf(s) == null)
                {
                    _channels.Add(new PadChannel { Source = s });
                }
            }
            // 同じ VID/PID のパッドを 2 台繋いだとき、補正表は KeyOf（"VID_****&
            // PID_****#接続順番号" 形式）で区別する。
            foreach (PadChannel ch in _channels) { ch.Key = PadIdentity.KeyOf(ch.Source, _sources); }
        }

        /// <summary>
        /// 補正表の読み込みが終わった直後に呼ぶ（エッジを捨て、次の Update で
        /// パッドを選び直す）。
        /// </summary>
        public void RefreshMapping()
        {
            // Per-channel edges will report buttons held now as pressed at the next Update; hub
            // edges are primed again by the switch branch, which runs because _active is null.
            Edges.Reset();
            foreach (PadChannel ch in _channels) { ch.Edges.Reset(); }
            _active = null;
        }

        private PadMapping ResolveMapping(IGamepadSource src)
        {
            if (src == null) { return null; }
            // XInput pads always use the static XInputSource.Mapping; only HID pads go through the
            // VID/PID lookup.
            if (src is XInputSource) { return XInputSource.Mapping; }
            return _mappingLookup?.Invoke(src.VendorId, src.ProductId) ?? PadMapping.Fallback;
        }

        private static bool HasInput(in RawPadState s)
        {
            if (!s.Connected) { return false; }
            // Any button bit or a hat value of 0 or more counts as input; sticks need more than
            // 0.3 on one axis, e.g. LeftX 0.25 alone does not count.
            if (s.Buttons != 0 || s.Hat >= 0) { return true; }
            const float stickThreshold = 0.3f;
            return Mathf.Abs(s.LeftX) > stickThreshold || Mathf.Abs(s.LeftY) > stickThreshold ||
                   Mathf.Abs(s.RightX) > stickThreshold || Mathf.Abs(s.RightY) > stickThreshold;
        }

        private void PruneDisconnected()
        {
            // Walks backward so RemoveAt never skips the element after a removed one.
            for (int i = _sources.Count - 1; i >= 0; i--)
            {
                if (!_sources[i].IsConnected)
                {
                    Debug.Log($"[GamepadHub] disconnected: {_sources[i].ProductName}");
                    // Losing the active pad clears the selection so the next Update picks again.
                    if (ReferenceEquals(_sources[i], _active))
                    {
                        _active = null;
                        Edges.Reset();
                    }
                    // Channels may still point at the disposed source until SyncChannels runs
                    // after Rescan.
                    _sources[i].Dispose();
                    _sources.RemoveAt(i);
                }
            }
        }

        private void Rescan()
        {
            // ---- XInput を先に ----
            for (uint i = 0; i < 4; i++)
            {
                // Slots 0 to 3 are probed on every rescan unless a source with the id "xinput:{i}"
                // is already held.
                if (Contains($"xinput:{i}")) { continue; }
                var src = new XInputSource(i);
                // A probe that is not connected is disposed and tried again on the next rescan.
                if (src.Poll().Connected)
                {
                    _sources.Add(src);
                    Debug.Log($"[GamepadHub] found {src.ProductName}");
                }
                else
                {
                    src.Dispose();
                }
            }

            // ---- 次に VID/PID 別 HID ----
            foreach (RawHidSource.DeviceInfo info in RawHidSource.Enumerate())
            {
                if (Contains(info.Path)) { continue; }
                // Open may return null; such a device is not added and is tried again on the next
                // rescan.
                RawHidSource src = RawHidSource.Open(info);
                if (src != null)
                {
                    _sources.Add(src);
                    Debug.Log($"[GamepadHub] found {src.ProductName} " +
                              $"(VID_{info.Vid:X4}&PID_{info.Pid:X4}, {src.ButtonCount} buttons)");
                }
            }
        }

        private bool Contains(string id)
        {
            foreach (IGamepadSource s in _sources)
            {
                // Exact, case-sensitive match, unlike FindChannel.
                if (s.Id == id) { return true; }
            }
            return false;
        }

        public void Dispose()
        {
            // Disposes every source and clears all hub state; channels are dropped without being
            // reset.
            foreach (IGamepadSource s in _sources)
            {
                s.Dispose();
            }
            _sources.Clear();
            _channels.Clear();
            _active = null;
            State = LogicalPadState.None;
            Edges.Reset();
        }
    }
}
