/*
 * Each frame, Update polls the pad hub and drains global commands from the optional window-message
 * source. It then builds Current by merging pad state with keyboard state read through the Input
 * System. TogglePause commands flip Paused and raise PausedChanged before GlobalCommandReceived
 * fires. Commands keep flowing while paused, but pad and keyboard input are blanked. Keyboard
 * presses become one-frame edges by comparing each key with the previous frame's held flag kept in
 * fields, and the query methods apply the same pause and focus rules to single buttons and keys.
 */
using System;
using App.Infrastructure.Input;
using App.Infrastructure.Win32;
using UnityEngine;
using UnityEngine.InputSystem;

namespace App.Game
{
    /// <summary>
    /// 入力の唯一の窓口。
    /// パッド・キーボード・ウィンドウメッセージ由来のグローバルコマンドを
    /// まとめて GameInput にし、一時停止状態を管理する。
    /// </summary>
    public sealed class InputHandler : IDisposable
    {
        private readonly GamepadHub _pads;
        private readonly WindowMessageSource _messages;

        /// <summary>
        /// A null message source disables global commands entirely; the pad hub is required.
        /// </summary>
        public InputHandler(GamepadHub pads, WindowMessageSource messages = null)
        {
            _pads = pads ?? throw new ArgumentNullException(nameof(pads));
            _messages = messages;
        }

        /// <summary>
        /// Current is the merged pad-plus-keyboard input; Keyboard holds the keyboard-only part
        /// from the same frame.
        /// </summary>
        public GameInput Current { get; private set; }
        public GameInput Keyboard { get; private set; }

        public event Action<GlobalCommand> GlobalCommandReceived;
        public event Action<bool> PausedChanged;

        /// <summary>一時停止中かどうか。</summary>
        public bool Paused { get; private set; }

        public void Update(float deltaTime)
        {
            _pads.Update(deltaTime);

            // ウィンドウメッセージで届いたグローバルコマンドを取り出して処理する。
            _messages?.Update();
            // Drains every queued command in one Update, so several toggles arriving together
            // cancel out in pairs.
            while (_messages != null && _messages.TryDequeue(out var command))
            {
                // Pause is flipped before GlobalCommandReceived fires, so its handlers already see
                // the new Paused value.
                if (command == GlobalCommand.TogglePause)
                {
                    Paused = !Paused;
                    PausedChanged?.Invoke(Paused);
                }
                GlobalCommandReceived?.Invoke(command);
            }

            // 一時停止中はパッド・キーボードの入力を無効にするが、
            // グローバルコマンドは処理し続ける。
            if (Paused)
            {
                // Only the connection flag survives a pause. ReadKeyboard is skipped, so the
                // previous-frame key flags keep their pre-pause values.
                Current = new GameInput { PadConnected = _pads.State.Connected };
                Keyboard = default;
                return;
            }

            var pad = _pads.State;
            // The pad load command needs Start held while East goes down in this frame.
            var padInput = new GameInput
            {
                Move = pad.Move,
                JumpHeld = pad.IsPressed(LogicalButton.South),
                JumpDown = _pads.Edges.WasPressed(LogicalButton.South),
                RespawnDown = _pads.Edges.WasPressed(LogicalButton.Back),
                LoadVrmDown = pad.IsPressed(LogicalButton.Start) &&
                              _pads.Edges.WasPressed(LogicalButton.East),
                PadConnected = pad.Connected,
            };

            var kb = ReadKeyboard();
            Keyboard = kb;

            // キーボード入力はパッド入力に合成する。
            if (padInput.Move.sqrMagnitude < 0.0001f) padInput.Move = kb.Move;
            // Button flags are ORed. ToggleDebugDown and ReloadPropsDown come only from the
            // keyboard, since the pad input never sets them.
            padInput.JumpHeld |= kb.JumpHeld;
            padInput.JumpDown |= kb.JumpDown;
            padInput.RespawnDown |= kb.RespawnDown;
            padInput.ToggleDebugDown |= kb.ToggleDebugDown;
            padInput.LoadVrmDown |= kb.LoadVrmDown;
            padInput.ReloadPropsDown |= kb.ReloadPropsDown;

            Current = padInput;
        }

        // キーボードの前フレームの押下状態（押した瞬間の検出用）。
        private bool _prevKeyJump, _prevKeyRespawn, _prevKeyDebug, _prevKeyLoad, _prevKeyReload;

        private GameInput ReadKeyboard()
        {
            var input = new GameInput();
            var kb = CurrentKeyboard;

            // キーボード操作はこのウィンドウにフォーカスがあるときだけ受ける
            if (kb == null || !Application.isFocused)
            {
                // Clearing the held flags makes a key still down when focus returns count as a
                // fresh press.
                _prevKeyJump = _prevKeyRespawn = _prevKeyDebug = _prevKeyLoad = false;
                _prevKeyReload = false;
                return input;
            }

            var move = Vector2.zero;
            if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) move.x -= 1;
            if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) move.x += 1;
            if (kb.wKey.isPressed || kb.upArrowKey.isPressed) move.y += 1;
            if (kb.sKey.isPressed || kb.downArrowKey.isPressed) move.y -= 1;
            // Opposite keys cancel to zero. A diagonal such as (1, 1), of length 1.414, becomes
            // about (0.707, 0.707) so it is no faster than a straight move.
            if (move.sqrMagnitude > 1f) move.Normalize();
            input.Move = move;

            var jumpPressed = kb.spaceKey.isPressed;
            var respawnPressed = kb.rKey.isPressed;
            var debugPressed = kb.f1Key.isPressed;
            // Either Ctrl key together with O.
            var loadPressed = (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed) &&
                              kb.oKey.isPressed;
            var reloadPressed = kb.f5Key.isPressed;

            input.JumpHeld = jumpPressed;
            // If Space is held for three frames, JumpDown is true on the first frame only, while
            // JumpHeld is true on all three.
            input.JumpDown = jumpPressed && !_prevKeyJump;
            input.RespawnDown = respawnPressed && !_prevKeyRespawn;
            input.ToggleDebugDown = debugPressed && !_prevKeyDebug;
            input.LoadVrmDown = loadPressed && !_prevKeyLoad;
            input.ReloadPropsDown = reloadPressed && !_prevKeyReload;

            // Stored after the edges are computed, so this frame's comparison uses last frame's
            // state.
            _prevKeyJump = jumpPressed;
            _prevKeyRespawn = respawnPressed;
            _prevKeyDebug = debugPressed;
            _prevKeyLoad = loadPressed;
            _prevKeyReload = reloadPressed;

            return input;
        }

        /// <summary>
        /// 現在のキーボード。同名の Keyboard プロパティと区別するため完全修飾で取る。
        /// </summary>
        private static UnityEngine.InputSystem.Keyboard CurrentKeyboard => UnityEngine.InputSystem.Keyboard.current;

        /// <summary>
        /// 外から単発入力を照会する窓口。
        /// 一時停止中は操作を受けない。キーボードはフォーカス外でも受けない。
        /// </summary>
        public bool WasPadPressed(LogicalButton b) => !Paused && _pads.Edges.WasPressed(b);

        public bool WasKeyPressed(Key k)
        {
            // Key queries answer false while paused or while the window is unfocused.
            if (Paused || !Application.isFocused) return false;
            var kb = CurrentKeyboard;
            if (kb == null) return false;
            // The indexer may yield no control for some keys, hence the null check.
            var control = kb[k];
            return control != null && control.wasPressedThisFrame;
        }

        /// <summary>押されているかを照会する窓口。
        /// 一時停止中は操作を受けない。キーボードはフォーカス外でも受けない。</summary>
        public bool IsKeyPressed(Key k)
        {
            if (Paused || !Application.isFocused) return false;
            var kb = CurrentKeyboard;
            if (kb == null) return false;
            var control = kb[k];
            return control != null && control.isPressed;
        }

        public bool IsPadPressed(LogicalButton b) => !Paused && _pads.State.IsPressed(b);

        public void SetPaused(bool paused)
        {
            // Unlike TogglePause, setting the current value again raises no event.
            if (Paused == paused) return;
            Paused = paused;
            PausedChanged?.Invoke(paused);
        }

        /// <summary>
        /// Clears Current and all subscribers but leaves the pad hub and the message source alone.
        /// </summary>
        public void Dispose()
        {
            Current = default;
            GlobalCommandReceived = null;
            PausedChanged = null;
        }
    }
}
