/*
 * Finds HID game controllers through SetupAPI, opens one, and keeps its latest state current from
 * a background thread. Enumerate keeps only Generic Desktop gamepad or joystick interfaces and
 * skips paths containing IG_. Open builds an instance whose Start opens the handle, fetches
 * preparsed data and lets ReadCaps record axis ranges and the button usage base before the reader
 * thread begins. ReadLoop blocks in ReadFile, and Decode stores normalized axes, the hat and
 * button bits in volatile fields that Poll copies out on the caller's thread. Dispose cancels
 * pending I/O, closes the handle, waits briefly for the thread and frees the preparsed data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using App.Infrastructure.Win32;
using Microsoft.Win32.SafeHandles;
using UnityEngine;

namespace App.Infrastructure.Input
{
    /// <summary>
    /// HID経由でゲームパッドを直接読む入力源。
    /// 報告はHIDPで解釈し、スティック・ハット・ボタンを別スレッドで更新する。
    /// </summary>
    public sealed class RawHidSource : IGamepadSource
    {
        /// <summary>
        /// Produced by Enumerate and consumed by Open; Product may be empty, and ProductName then
        /// falls back to the VID/PID text.
        /// </summary>
        public struct DeviceInfo
        {
            public string Path;
            public ushort Vid;
            public ushort Pid;
            public string Product;
        }

        // Usage Page 1 (Generic Desktop)
        private const UInt16 UsagePageGenericDesktop = 0x01;
        private const UInt16 UsageJoystick = 0x04;
        private const UInt16 UsageGamepad = 0x05;
        // Generic Desktop Usages
        private const UInt16 UsageX = 0x30;
        private const UInt16 UsageY = 0x31;
        private const UInt16 UsageZ = 0x32;
        private const UInt16 UsageRz = 0x35;
        private const UInt16 UsageHatswitch = 0x39;

        private readonly DeviceInfo _info;
        private SafeFileHandle _handle;
        private Thread _thread;
        /// <summary>
        /// Cleared by Dispose so ReadLoop stops once its current read returns; volatile because the
        /// reader thread polls it.
        /// </summary>
        private volatile bool _run;
        /// <summary>
        /// Set by Start, cleared when ReadLoop exits and by Dispose; Poll checks it before reading
        /// any other field.
        /// </summary>
        private volatile bool _connected;

        /// <summary>
        /// Written by the reader thread in Decode and read by Poll on another thread; volatile
        /// makes each individual write visible across threads.
        /// </summary>
        private volatile float _lx, _ly, _rx, _ry, _lt, _rt;
        /// <summary>
        /// Bit n set means the button whose usage is _buttonUsageMin + n is pressed.
        /// </summary>
        private volatile uint _buttons;

        /// <summary>
        /// Owned by this instance: every HidP call in ReadCaps and Decode needs it, and Dispose
        /// frees it.
        /// </summary>
        private IntPtr _preparsed = IntPtr.Zero;
        private int _inputReportLength;
        /// <summary>
        /// Range and bit size of one Generic Desktop value, copied from its value caps; the default
        /// has Present false, which makes ReadAxis return 0.
        /// </summary>
        private struct AxisCap
        {
            public UInt16 Usage;
            public int LogicalMin;
            public int LogicalMax;
            public int BitSize;
            public bool Present;
            /// <summary>
            /// Maps LogicalMin..LogicalMax onto -1..1. For example, with 0..255 a raw 128 gives
            /// 128/255*2-1 ≈ 0.004, and a zero or inverted range yields 0. With a signed range the
            /// raw bits are sign-extended from BitSize first, so -127..127 reads 0xFF as -1.
            /// </summary>
            public float Normalize(uint raw)
            {
                if (LogicalMax <= LogicalMin) return 0f;
                float range = LogicalMax - LogicalMin;
                float v = LogicalMin < 0 ? (int)(raw << (32 - BitSize)) >> (32 - BitSize) : (float)raw;
                return Mathf.Clamp((v - LogicalMin) / range * 2f - 1f, -1f, 1f);
            }
        }
        private AxisCap _capX, _capY, _capRightX, _capRightY, _capHat;
        /// <summary>
        /// -1 means neutral or no hat; otherwise a 0-based offset from the hat's LogicalMin.
        /// </summary>
        private volatile int _hat = -1;
        private int _buttonCount;
        /// <summary>
        /// Starts at 1, and ReadCaps can only lower it with Math.Min; a device whose lowest button
        /// usage is 1 therefore maps button 1 to bit 0.
        /// </summary>
        private UInt16 _buttonUsageMin = 0x01;

        public string Id => _info.Path;
        public string ProductName => string.IsNullOrEmpty(_info.Product) ? $"VID_{_info.Vid:X4}&PID_{_info.Pid:X4}" : _info.Product;
        public ushort VendorId => _info.Vid;
        public ushort ProductId => _info.Pid;
        public bool IsConnected => _connected;
        public int ButtonCount => _buttonCount;

        private RawHidSource(DeviceInfo info) { _info = info; }

        /// <summary>SetupAPIでHIDのゲームパッド／ジョイスティックを列挙する。</summary>
        public static List<DeviceInfo> Enumerate()
        {
            var result = new List<DeviceInfo>();

            Guid hidGuid;
            NativeMethods.HidD_GetHidGuid(out hidGuid);

            var devInfo = NativeMethods.SetupDiGetClassDevs(
                ref hidGuid, IntPtr.Zero, IntPtr.Zero,
                NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
            if (devInfo == new IntPtr(-1)) return result;   // INVALID_HANDLE_VALUE

            // cbSize must be set before the enumeration call accepts the struct; the same struct
            // is reused for every index.
            var ifData = new NativeMethods.SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<NativeMethods.SP_DEVICE_INTERFACE_DATA>() };
            try
            {
                for (uint i = 0; NativeMethods.SetupDiEnumDeviceInterfaces(devInfo, IntPtr.Zero, ref hidGuid, i, ref ifData); i++)
                {
                    // サイズ照会
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(devInfo, ref ifData, IntPtr.Zero, 0, out var need, IntPtr.Zero);
                    // A zero size leaves nothing to allocate, so the interface is skipped.
                    if (need == 0) continue;

                    var detailBuf = Marshal.AllocHGlobal((int)need);
                    try
                    {
                        // cbSize = sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA) で、x86は6、x64は8
                        Marshal.WriteInt32(detailBuf, IntPtr.Size == 8 ? 8 : 6);
                        if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(devInfo, ref ifData, detailBuf, need, out _, IntPtr.Zero))
                            continue;
                        // The device path string starts right after the 4-byte cbSize field of the
                        // detail structure.
                        string path = Marshal.PtrToStringUni(detailBuf + 4);
                        if (string.IsNullOrEmpty(path)) continue;

                        // IG_を含むパスはXInput互換デバイスなので除外する
                        if (path.IndexOf("IG_", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                        // 属性を読むだけなのでアクセス権なしで開く
                        var h = NativeMethods.CreateFile(path,
                            0,
                            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                            IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
                        using (h)
                        {
                            if (h.IsInvalid) continue;
                            if (!NativeMethods.HidD_GetPreparsedData(h, out var pp)) continue;
                            try
                            {
                                var caps = new NativeMethods.HIDP_CAPS();
                                // A continue inside this try still runs the finally, so the
                                // preparsed data is freed on every skip.
                                if (NativeMethods.HidP_GetCaps(pp, ref caps) != NativeMethods.HIDP_STATUS_SUCCESS) continue;

                                // ゲームパッド／ジョイスティック以外を除外
                                if (caps.UsagePage != UsagePageGenericDesktop) continue;
                                if (caps.Usage != UsageGamepad && caps.Usage != UsageJoystick) continue;

                                var attrs = new NativeMethods.HIDD_ATTRIBUTES { Size = Marshal.SizeOf<NativeMethods.HIDD_ATTRIBUTES>() };
                                // The result is not checked, so a failed call still adds the
                                // device with whatever the struct holds.
                                NativeMethods.HidD_GetAttributes(h, ref attrs);

                                var buf = new byte[256];
                                // The product string is UTF-16 and null-terminated inside the
                                // 256-byte buffer; text after the first null is dropped, and a
                                // failed call gives an empty name.
                                string prod = NativeMethods.HidD_GetProductString(h, buf, buf.Length)
                                    ? Encoding.Unicode.GetString(buf).Split('\0')[0] : "";

                                result.Add(new DeviceInfo
                                {
                                    Path = path,
                                    Vid = attrs.VendorID,
                                    Pid = attrs.ProductID,
                                    Product = prod,
                                });
                            }
                            finally { NativeMethods.HidD_FreePreparsedData(pp); }
                        }
                    }
                    finally { Marshal.FreeHGlobal(detailBuf); }
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(devInfo);
            }
            return result;
        }

        /// <summary>デバイスを開いて読み取りスレッドを開始する。失敗時はnull。</summary>
        public static RawHidSource Open(DeviceInfo info)
        {
            var src = new RawHidSource(info);
            // On failure Dispose releases whatever Start managed to acquire, such as the handle or
            // the preparsed data.
            if (!src.Start())
            {
                src.Dispose();
                return null;
            }
            return src;
        }

        private bool Start()
        {
            // Opened for reading with shared read and write, so other handles to the device can
            // still be opened.
            _handle = NativeMethods.CreateFile(_info.Path,
                NativeMethods.GENERIC_READ,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
            if (_handle.IsInvalid)
            {
                var err = Marshal.GetLastWin32Error();
                Debug.LogWarning($"[RawHidSource] open failed ({err}): {ProductName}");
                return false;
            }
            // Failures from here on return without logging; Open's Dispose does the cleanup.
            if (!NativeMethods.HidD_GetPreparsedData(_handle, out _preparsed)) return false;

            if (!ReadCaps()) return false;

            // Both flags are set before the thread starts, so ReadLoop's first check of _run sees
            // true.
            _run = true;
            _connected = true;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "RawHidSource:" + ProductName };
            _thread.Start();
            return true;
        }

        /// <summary>HIDP_CAPS・ValueCaps・ButtonCapsを解析する。軸もボタンも無ければfalse。</summary>
        private bool ReadCaps()
        {
            // HIDP_STATUS_SUCCESS (0x00110000)
            var caps = new NativeMethods.HIDP_CAPS();
            if (NativeMethods.HidP_GetCaps(_preparsed, ref caps) != NativeMethods.HIDP_STATUS_SUCCESS) return false;
            _inputReportLength = caps.InputReportByteLength;
            if (_inputReportLength <= 0) return false;

            // バリュー能力
            var values = new NativeMethods.HIDP_VALUE_CAPS[Math.Max((int)caps.NumberInputValueCaps, 1)];
            // Passed by ref: the call writes back how many entries it filled, and that count
            // bounds the loop below.
            ushort valueCapCount = caps.NumberInputValueCaps;
            if (NativeMethods.HidP_GetValueCaps(NativeMethods.HidP_Input, values, ref valueCapCount, _preparsed) != NativeMethods.HIDP_STATUS_SUCCESS)
                return false;

            var byUsage = new Dictionary<UInt16, AxisCap>();
            for (int i = 0; i < valueCapCount; i++)
            {
                var v = values[i];
                if (v.UsagePage != UsagePageGenericDesktop) continue;
                // Keyed by UsageMin only, so a ranged cap is filed under its first usage, and a
                // later cap with the same usage replaces an earlier one.
                byUsage[v.UsageMin] = new AxisCap
                {
                    Usage = v.UsageMin,
                    LogicalMin = v.LogicalMin,
                    LogicalMax = v.LogicalMax,
                    BitSize = v.BitSize,
                    Present = true,
                };
            }

            // On a miss TryGetValue leaves the default with Present false, so an absent axis reads
            // as 0.
            byUsage.TryGetValue(UsageX, out _capX);
            byUsage.TryGetValue(UsageY, out _capY);
            byUsage.TryGetValue(UsageHatswitch, out _capHat);

            // 右スティックはZ/Rz、無ければRx/Ryで報告される
            if (!byUsage.TryGetValue(UsageZ, out _capRightX) || !byUsage.TryGetValue(UsageRz, out _capRightY))
            {
                // Both right-stick caps are replaced, including a Z that was found, so the pair
                // comes from the same fallback; either one may still end up absent.
                byUsage.TryGetValue(0x33, out _capRightX);
                byUsage.TryGetValue(0x34, out _capRightY);
            }

            // ボタン数はButtonCapsから取る
            var btns = new NativeMethods.HIDP_BUTTON_CAPS[Math.Max((int)caps.NumberInputButtonCaps, 1)];
            ushort buttonCapCount = caps.NumberInputButtonCaps;
            // If the button caps cannot be read, _buttonCount stays 0; Decode still asks for
            // pressed usages on its own.
            if (NativeMethods.HidP_GetButtonCaps(NativeMethods.HidP_Input, btns, ref buttonCapCount, _preparsed) == NativeMethods.HIDP_STATUS_SUCCESS)
            {
                for (int i = 0; i < buttonCapCount; i++)
                {
                    var b = btns[i];
                    if (b.UsagePage != NativeMethods.HID_USAGE_PAGE_BUTTON) continue;
                    ushort max = b.IsRange != 0 ? b.UsageMax : b.UsageMin;
                    _buttonUsageMin = Math.Min(_buttonUsageMin, b.UsageMin);
                    // The count runs from the lowest usage seen so far to this cap's top usage; a
                    // single cap covering usages 1..12 gives 12.
                    _buttonCount = Math.Max(_buttonCount, max - _buttonUsageMin + 1);
                }
            }

            // Devices with neither X nor Y and no buttons are rejected, even if they have a hat or
            // right-stick axes.
            return _capX.Present || _capY.Present || _buttonCount > 0;
        }

        private void ReadLoop()
        {
            // One buffer sized to the device's input report is reused for every read, so Decode
            // finishes with it before the next ReadFile.
            var report = new byte[_inputReportLength];
            // Sized to the most button usages one report can carry, with a minimum of 1, so
            // HidP_GetUsages has room for the whole list.
            var usageList = new ushort[Math.Max(NativeMethods.HidP_MaxUsageListLength(NativeMethods.HidP_Input, NativeMethods.HID_USAGE_PAGE_BUTTON, _preparsed), 1)];

            // Ends when _run is cleared or a read fails; Dispose cancels pending I/O so a blocked
            // ReadFile returns and the loop can exit.
            while (_run)
            {
                // 読み取り失敗・0バイトは切断とみなす
                if (!NativeMethods.ReadFile(_handle, report, report.Length, out int got, IntPtr.Zero) || got <= 0)
                    break;
                // got can be shorter than the buffer; only that many bytes are handed to the
                // parser.
                Decode(report, got, usageList);
            }

            // Reset after the loop so Poll reports a neutral, disconnected pad once reading has
            // stopped.
            _connected = false;
            _lx = _ly = _rx = _ry = _lt = _rt = 0f;
            _hat = -1;
            _buttons = 0;
        }

        private void Decode(byte[] report, int reportLength, ushort[] usageList)
        {
            _lx = ReadAxis(in _capX, report, reportLength);
            _ly = -ReadAxis(in _capY, report, reportLength);   // 上を正にするため反転
            _rx = ReadAxis(in _capRightX, report, reportLength);
            _ry = -ReadAxis(in _capRightY, report, reportLength);

            int hat = -1;
            // The hat is read as a raw value instead of through Normalize because it is a
            // direction index, not a continuous axis.
            if (_capHat.Present
                && NativeMethods.HidP_GetUsageValue(NativeMethods.HidP_Input, UsagePageGenericDesktop, 0, UsageHatswitch,
                       out uint hv, _preparsed, report, reportLength) == NativeMethods.HIDP_STATUS_SUCCESS)
            {
                long raw = hv;
                // Values outside the logical range leave hat at -1: with range 0..7, raw 8 reads
                // as neutral and raw 2 as direction 2. Subtracting LogicalMin makes a 1..8 hat
                // start at 0 as well.
                if (raw >= _capHat.LogicalMin && raw <= _capHat.LogicalMax)
                    hat = (int)(raw - _capHat.LogicalMin);
            }
            _hat = hat;

            // 押されているボタンのUsage一覧をビットに変換する
            uint b = 0;
            uint len = (uint)usageList.Length;
            if (NativeMethods.HidP_GetUsages(NativeMethods.HidP_Input, NativeMethods.HID_USAGE_PAGE_BUTTON, 0,
                    usageList, ref len, _preparsed, report, reportLength) == NativeMethods.HIDP_STATUS_SUCCESS)
            {
                for (int i = 0; i < len; i++)
                {
                    // Bit offset from the lowest button usage: with minimum 1, usage 1 sets bit 0
                    // and usage 5 sets bit 4. Usages 32 or more above the minimum are dropped
                    // because the mask holds 32 bits.
                    int bit = usageList[i] - _buttonUsageMin;
                    if (bit >= 0 && bit < 32) b |= 1u << bit;
                }
            }
            // The mask is built in a local and stored in one write, so Poll never sees a partly
            // built set.
            _buttons = b;
        }

        /// <summary>
        /// Returns 0 for an absent cap or a failed read, otherwise the value mapped to -1..1 by
        /// Normalize.
        /// </summary>
        private float ReadAxis(in AxisCap cap, byte[] report, int reportLength)
        {
            if (!cap.Present) return 0f;
            var st = NativeMethods.HidP_GetUsageValue(NativeMethods.HidP_Input, UsagePageGenericDesktop, 0, cap.Usage,
                        out uint raw, _preparsed, report, reportLength);
            if (st != NativeMethods.HIDP_STATUS_SUCCESS) return 0f;
            return cap.Normalize(raw);
        }

        public RawPadState Poll()
        {
            if (!_connected) return RawPadState.Disconnected;
            return new RawPadState
            {
                Connected = true,
                LeftX = _lx,
                LeftY = _ly,
                RightX = _rx,
                RightY = _ry,
                LeftTrigger = _lt,
                RightTrigger = _rt,
                Hat = _hat,
                Buttons = _buttons,
            };
        }

        public void Dispose()
        {
            _run = false;
            _connected = false;
            if (_handle != null && !_handle.IsInvalid)
            {
                // 読み取りスレッドのReadFileを中断させてから閉じる
                try { NativeMethods.CancelIoEx(_handle, IntPtr.Zero); } catch { }
                _handle.Dispose();
            }
            _handle = null;
            if (_thread != null)
            {
                // Waits at most 500 ms; a thread still blocked after that keeps running as a
                // background thread.
                _thread.Join(500);
                _thread = null;
            }
            // Freed only after the thread has had its chance to exit, because Decode passes this
            // pointer to every HidP call.
            if (_preparsed != IntPtr.Zero)
            {
                NativeMethods.HidD_FreePreparsedData(_preparsed);
                _preparsed = IntPtr.Zero;
            }
        }
    }
}
