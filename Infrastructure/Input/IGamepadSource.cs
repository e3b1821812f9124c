/*
 * Common contract for gamepad readers: identity properties, a connection flag, and Poll, which
 * returns a RawPadState snapshot. Implementations are disposed to release their device.
 */
using System;

namespace App.Infrastructure.Input
{
    /// <summary>
    /// ゲームパッド入力の生読み取り源。
    /// </summary>
    public interface IGamepadSource : IDisposable
    {
        /// <summary>読み取り源の識別子（デバイスパス等）。</summary>
        string Id { get; }

        /// <summary>表示名。</summary>
        string ProductName { get; }

        /// <summary>ベンダID。XInputのように持たない場合は0。</summary>
        ushort VendorId { get; }

        /// <summary>プロダクトID。XInputのように持たない場合は0。</summary>
        ushort ProductId { get; }

        /// <summary>
        /// Last known connection state, refreshed by each source's own reading path.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>現在の状態を拾う。</summary>
        RawPadState Poll();
    }
}
