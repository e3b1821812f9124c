/*
 * Reads the gamepad input for each VRM. A VRM's profile pad string is resolved by PadAssignment
 * into Auto (the hub's combined state and edges), None, or any other kind, which is looked up as a
 * hub channel by key. RefreshReservations rebuilds the set of keys taken by Pad-kind assignments
 * so callers can tell which pads are in use. Every input query returns neutral or false while
 * IsPaused or IsSuppressed returns true, or when the assigned channel is missing or disconnected.
 */
using System;
using System.Collections.Generic;
using App.Game.Props;
using App.Game.Settings;
using App.Infrastructure.Input;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// VRM ごとのパッドの割り当てを設定から解決し、その VRM の入力を読む（<see cref="PadAssignment"/>）。
    /// </summary>
    public sealed class AvatarInputRouter
    {
        readonly GamepadHub _pads;
        readonly AppSettings _settings;

        /// <summary>ポーズ中は入力を中立に読む。</summary>
        public Func<bool> IsPaused = () => false;

        /// <summary>キャラが動けない間も入力を中立に読む。</summary>
        public Func<bool> IsSuppressed = () => false;

        /// <summary>いまいずれかの VRM に割り当てられているパッドの記号（<see cref="RefreshReservations"/> が並べる）。</summary>
        readonly HashSet<string> _reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both dependencies are required; a null argument throws immediately.
        /// </summary>
        public AvatarInputRouter(GamepadHub pads, AppSettings settings)
        {
            _pads = pads ?? throw new ArgumentNullException(nameof(pads));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>そのパッドがいずれかの VRM に割り当て済みか。</summary>
        public bool IsReservedKey(string key) => key != null && _reserved.Contains(key);

        /// <summary>
        /// メインと同行の VRM の設定から、割り当て済みのパッドの記号を並べなおす。
        /// </summary>
        public void RefreshReservations(string mainVrmFileName, IEnumerable<string> companionVrmFileNames)
        {
            // Cleared first, so VRMs no longer passed in lose their reservations.
            _reserved.Clear();
            Collect(mainVrmFileName, isMain: true);
            if (companionVrmFileNames != null)
            {
                // A null companion list is allowed and means only the main VRM is collected.
                foreach (string file in companionVrmFileNames) Collect(file, isMain: false);
            }
        }

        /// <summary>
        /// The set is case-insensitive, so two VRMs naming the same pad with different letter case
        /// reserve it once.
        /// </summary>
        void Collect(string vrmFileName, bool isMain)
        {
            var resolved = ResolveFor(vrmFileName, isMain);
            // Only Pad-kind assignments reserve a key. Auto and None never enter the set.
            if (resolved.Kind == PadAssignment.Kind.Pad) _reserved.Add(resolved.Key);
        }

        /// <summary>その VRM の設定にあるパッドの値（見つからなければ空）。</summary>
        public string PadValueFor(string vrmFileName)
            => PropProfiles.Find(_settings.propProfiles, vrmFileName)?.pad ?? "";

        /// <summary>その VRM の操作の割り当て。</summary>
        public PadAssignment.Resolved ResolveFor(string vrmFileName, bool isMain)
            => PadAssignment.Resolve(PadValueFor(vrmFileName), isMain);

        /// <summary>
        /// その VRM の操作内容（ポーズ中・キャラが動けない間・割り当てなし・割り当てたパッドが外れているときは中立）。
        /// </summary>
        public GameInput PadGameInput(in PadAssignment.Resolved r)
        {
            // default(GameInput) is the neutral input, with every field zero or false; each early
            // return hands it back unchanged.
            var result = default(GameInput);
            if (IsPaused() || IsSuppressed()) return result;
            switch (r.Kind)
            {
                case PadAssignment.Kind.Auto:
                {
                    // The Auto assignment reads the hub's own state and edges, not a channel
                    // found by key.
                    var state = _pads.State;
                    // Auto reports the hub's own connection flag, so with no pad, PadConnected is
                    // false along with everything else.
                    result.PadConnected = state.Connected;
                    result.Move = state.Move;
                    result.JumpHeld = state.IsPressed(LogicalButton.South);
                    result.JumpDown = _pads.Edges.WasPressed(LogicalButton.South);
                    result.RespawnDown = _pads.Edges.WasPressed(LogicalButton.Back);
                    // LoadVrm only counts on the frame East is pressed while Start is held.
                    result.LoadVrmDown = state.IsPressed(LogicalButton.Start)
                                      && _pads.Edges.WasPressed(LogicalButton.East);
                    return result;
                }
                case PadAssignment.Kind.None:
                    return result;
                default:
                {
                    // Any kind other than Auto or None is looked up by key. A missing or
                    // disconnected channel gives neutral input with PadConnected false.
                    var channel = _pads.FindChannel(r.Key);
                    if (channel == null || !channel.State.Connected) return result;
                    result.PadConnected = true;
                    result.Move = channel.State.Move;
                    result.JumpHeld = channel.State.IsPressed(LogicalButton.South);
                    result.JumpDown = channel.Edges.WasPressed(LogicalButton.South);
                    result.RespawnDown = channel.Edges.WasPressed(LogicalButton.Back);
                    result.LoadVrmDown = channel.State.IsPressed(LogicalButton.Start)
                                      && channel.Edges.WasPressed(LogicalButton.East);
                    return result;
                }
            }
        }

        /// <summary>
        /// その VRM のボタンがこのフレームで押されたか。ポーズ中とキャラが動けない間は false。
        /// </summary>
        public bool WasPadPressed(in PadAssignment.Resolved r, LogicalButton b)
        {
            // Same routing as PadGameInput, but for a single button's press edge this frame.
            if (IsPaused() || IsSuppressed()) return false;
            switch (r.Kind)
            {
                case PadAssignment.Kind.Auto: return _pads.Edges.WasPressed(b);
                case PadAssignment.Kind.None: return false;
                default:
                {
                    var channel = _pads.FindChannel(r.Key);
                    return channel != null && channel.State.Connected && channel.Edges.WasPressed(b);
                }
            }
        }

        /// <summary>同じく押し続けているか。</summary>
        public bool IsPadPressed(in PadAssignment.Resolved r, LogicalButton b)
        {
            // Same routing again, but reads the held state rather than the edge.
            if (IsPaused() || IsSuppressed()) return false;
            switch (r.Kind)
            {
                case PadAssignment.Kind.Auto: return _pads.State.IsPressed(b);
                case PadAssignment.Kind.None: return false;
                default:
                {
                    var channel = _pads.FindChannel(r.Key);
                    return channel != null && channel.State.Connected && channel.State.IsPressed(b);
                }
            }
        }

        /// <summary>ポーズ画面に並べるパッドの一覧。</summary>
        public List<(string Key, string Display, bool Connected)> ListPads()
        {
            // Lists every hub channel, including disconnected and unreserved ones. The display
            // text is the product name followed by the key in brackets.
            var result = new List<(string, string, bool)>();
            foreach (var channel in _pads.Channels)
            {
                result.Add((channel.Key, channel.Source.ProductName + " [" + channel.Key + "]",
                            channel.Source.IsConnected));
            }
            return result;
        }
    }
}
