/*
 * Runs a step-by-step wizard that asks the user to press each logical button in Sequence on one
 * gamepad source, recording which physical button index maps to which logical button. Update polls
 * the source's button bitmask every frame and picks out buttons newly pressed since the previous
 * poll. It passes the lowest one to FeedPhysicalButton, which rejects an index already used and
 * otherwise advances. After the last step, Completed delivers the source and the assignments.
 * ToMapping and ToSettings turn those into slot lists indexed by physical button, while OnGUI
 * draws the prompt with skip and cancel buttons.
 */
using System;
using System.Collections.Generic;
using App.Game.Settings;
using App.Infrastructure.Input;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// ゲームパッド操作のリマップウィザード。
    /// 完了時の結果は呼び出し側が適用・保存する。
    /// </summary>
    public sealed class PadRemapUI : MonoBehaviour
    {
        /// <summary>ウィザードで割り当てる論理ボタンと、画面に出す名前。</summary>
        private static readonly (LogicalButton Button, string Label)[] Sequence =
        {
            (LogicalButton.South, "ジャンプ（下のボタン / × / A）"),
            (LogicalButton.East, "右のボタン（○ / B）"),
            (LogicalButton.West, "左のボタン（□ / X）"),
            (LogicalButton.North, "上のボタン（△ / Y）"),
            (LogicalButton.Back, "リスポーン（SELECT / BACK / SHARE）"),
            (LogicalButton.Start, "スタート（START / OPTIONS）"),
            (LogicalButton.L1, "L1 / LB"),
            (LogicalButton.R1, "R1 / RB"),
            (LogicalButton.L2, "L2 / LT"),
            (LogicalButton.R2, "R2 / RT"),
            (LogicalButton.L3, "左スティック押し込み（L3）"),
            (LogicalButton.R3, "右スティック押し込み（R3）"),
        };

        /// <summary>
        /// Physical bit index to logical button. This same instance is handed to Completed and is
        /// emptied by the next Begin.
        /// </summary>
        private readonly Dictionary<int, LogicalButton> _assigned = new();
        private uint _prevButtons;
        private IGamepadSource _source;
        private string _message = "";
        /// <summary>
        /// The duplicate warning stays on screen while this countdown is positive.
        /// </summary>
        private float _messageTimer;

        public bool IsActive { get; private set; }
        public int CurrentStep { get; private set; }

        /// <summary>完了時。呼び出し側は PadMapping と
        /// AppSettings.PadMappingOverride を作って保存する。</summary>
        public event Action<IGamepadSource, IReadOnlyDictionary<int, LogicalButton>> Completed;
        public event Action Cancelled;

        public void Begin(IGamepadSource source)
        {
            _source = source;
            _assigned.Clear();
            CurrentStep = 0;
            // いま押されているボタンをベースラインにして、開始時の押しっぱなしを拾わない
            _prevButtons = source?.Poll().Buttons ?? 0;
            IsActive = true;
            _message = "";
            Debug.Log($"[Remap] 開始: {source?.ProductName}");
        }

        public void Cancel()
        {
            // Cancelling leaves _assigned as it was; only Completed hands it out.
            if (!IsActive) return;
            IsActive = false;
            Debug.Log("[Remap] 中止");
            Cancelled?.Invoke();
        }

        public void Skip()
        {
            if (!IsActive) return;
            // A skipped logical button gets no physical index, so it is absent from the result.
            Debug.Log($"[Remap] skip: {Sequence[CurrentStep].Button}");
            Advance();
        }

        private void Update()
        {
            if (!IsActive) return;

            if (_messageTimer > 0f) _messageTimer -= Time.deltaTime;

            var cur = _source?.Poll().Buttons ?? 0;
            // With previous 0b0101 and current 0b0111, pressed is 0b0010, meaning physical index
            // 1.
            var pressed = cur & ~_prevButtons;
            _prevButtons = cur;
            if (pressed == 0) return;

            // 押されたボタンが複数のときは最も低い番号を採る
            for (var i = 0; i < 32; i++)
            {
                var bit = 1u << i;
                if ((pressed & bit) == 0) continue;
                // Other buttons that went down in the same frame are dropped, because _prevButtons
                // already includes them and they will not count as new next frame.
                FeedPhysicalButton(i);
                return;
            }
        }

        public void FeedPhysicalButton(int physicalIndex)
        {
            if (!IsActive) return;

            if (_assigned.ContainsKey(physicalIndex))
            {
                // The message numbers buttons from 1, while the dictionary key starts at 0.
                _message = $"物理ボタン {physicalIndex + 1} は {_assigned[physicalIndex]} に割り当て済みです";
                _messageTimer = 2f;
                Debug.LogWarning($"[Remap] {_message}");
                return;
            }

            var (button, _) = Sequence[CurrentStep];
            _assigned[physicalIndex] = button;
            Debug.Log($"[Remap] {button} <- 物理ボタン {physicalIndex + 1}");
            Advance();
        }

        private void Advance()
        {
            CurrentStep++;
            // The step advances whether a button was assigned or skipped; finishing happens only
            // after the last entry.
            if (CurrentStep < Sequence.Length) return;

            IsActive = false;
            Debug.Log($"[Remap] 完了: {_assigned.Count} ボタンを割り当てた");
            Completed?.Invoke(_source, _assigned);
        }

        /// <summary>スロット配列の PadMapping を作る。</summary>
        public static PadMapping ToMapping(IReadOnlyDictionary<int, LogicalButton> assigned, string name)
        {
            // The slot count is the highest index plus one: {0: South, 3: East} gives four slots
            // with 1 and 2 left null, and an empty dictionary gives none.
            var maxIndex = 0;
            foreach (var kv in assigned) maxIndex = Mathf.Max(maxIndex, kv.Key + 1);
            var slots = new LogicalButton?[maxIndex];
            foreach (var kv in assigned) slots[kv.Key] = kv.Value;
            return new PadMapping { Name = name, Buttons = slots };
        }

        /// <summary>設定保存用の形。</summary>
        public static AppSettings.PadMappingOverride ToSettings(
            IGamepadSource src,
            IReadOnlyDictionary<int, LogicalButton> assigned)
        {
            var maxIndex = 0;
            foreach (var kv in assigned) maxIndex = Mathf.Max(maxIndex, kv.Key + 1);
            var slots = new List<string>(maxIndex);
            // Placeholders make every index writable; unassigned slots stay as empty strings.
            for (var i = 0; i < maxIndex; i++) slots.Add("");
            foreach (var kv in assigned) slots[kv.Key] = kv.Value.ToString();

            return new AppSettings.PadMappingOverride
            {
                vid = src != null ? src.VendorId.ToString("X4") : "0000",
                pid = src != null ? src.ProductId.ToString("X4") : "0000",
                name = src != null ? src.ProductName : "unknown",
                buttons = slots,
            };
        }

        private void OnGUI()
        {
            if (!IsActive) return;

            var w = 640;
            var h = 200;
            // A 640×200 panel centred on the screen.
            var r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

            // The white texture drawn with this tint gives a translucent black box; the colour is
            // reset so the labels are not tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;

            var title = new GUIStyle(GUI.skin.label) { fontSize = 20, normal = { textColor = Color.white } };
            var text = new GUIStyle(GUI.skin.label) { fontSize = 16, normal = { textColor = Color.white }, wordWrap = true };

            GUI.Label(new Rect(r.x + 20, r.y + 14, w - 40, 30), "ゲームパッドのボタン設定", title);
            GUI.Label(new Rect(r.x + 20, r.y + 50, w - 40, 30),
                $"({CurrentStep + 1}/{Sequence.Length})  {_source?.ProductName}", text);
            GUI.Label(new Rect(r.x + 20, r.y + 84, w - 40, 40),
                $"押してください: {Sequence[CurrentStep].Label}", title);
            GUI.Label(new Rect(r.x + 20, r.y + 130, w - 40, 24),
                "このボタンが無い機種は「スキップ」。中止すると変更は保存されません。", text);

            // On-screen buttons call the same Skip and Cancel as the public methods.
            if (GUI.Button(new Rect(r.x + 20, r.y + h - 46, 120, 32), "スキップ")) Skip();
            if (GUI.Button(new Rect(r.x + 160, r.y + h - 46, 120, 32), "中止")) Cancel();

            if (_messageTimer > 0f)
                GUI.Label(new Rect(r.x + 300, r.y + h - 40, w - 320, 24), _message, text);
        }
    }
}
