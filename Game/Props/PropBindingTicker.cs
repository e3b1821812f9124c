/*
 * Turns each binding's button and key names into input queries on every call and fires the bound
 * action on the rig. Names parse case-insensitively into LogicalButton and Key, and the pad and
 * keyboard results are OR-ed. Any callback may be null, and a blank or unparsable name contributes
 * nothing. Bindings with neither a press nor a hold are skipped, the rest go to rig.Trigger with
 * both flags, and only press frames are logged, together with whether Trigger succeeded.
 */
using System.Collections.Generic;
using App.Infrastructure.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace App.Game.Props
{
    /// <summary>
    /// 割り当ての送り。呼び出し側が自分の実入力状態を渡し、
    /// 押された割り当ての小道具の動作を起こす。
    /// </summary>
    public static class PropBindingTicker
    {
        public static void Tick(PropRig rig, IReadOnlyList<PropBinding> bindings, float deltaTime,
                                System.Func<LogicalButton, bool> padDown,
                                System.Func<LogicalButton, bool> padHeld,
                                System.Func<Key, bool> keyDown,
                                System.Func<Key, bool> keyHeld,
                                string logTag)
        {
            // Nothing happens until the rig reports IsReady.
            if (rig == null || !rig.IsReady || bindings == null) { return; }

            for (var i = 0; i < bindings.Count; i++)
            {
                var b = bindings[i];
                if (b == null) { continue; }

                var pressed = false;
                var held = false;
                // 両レーンは和集合。分からない名前は無視する
                if (!string.IsNullOrWhiteSpace(b.padButton)
                    && System.Enum.TryParse(b.padButton, true, out LogicalButton button))
                {
                    if (padDown != null) { pressed |= padDown(button); }
                    if (padHeld != null) { held |= padHeld(button); }
                }
                if (!string.IsNullOrWhiteSpace(b.key)
                    && System.Enum.TryParse(b.key, true, out Key key))
                {
                    if (keyDown != null) { pressed |= keyDown(key); }
                    if (keyHeld != null) { held |= keyHeld(key); }
                }
                if (!pressed && !held) { continue; }

                // Held-only frames reach Trigger as well, together with deltaTime.
                var fired = rig.Trigger(b.action, pressed, held, deltaTime);
                if (pressed)
                {
                    Debug.Log(fired
                        ? $"[{logTag}] 小道具の動作 '{b.action}' -> {rig.Current}"
                        : $"[{logTag}] 小道具の動作 '{b.action}' は今は実行できない");
                }
            }
        }
    }
}
