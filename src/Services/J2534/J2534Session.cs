/*
 * Drives one SAE J2534 pass-thru adapter through its driver DLL to talk OBD-II over ISO 15765 CAN.
 * The constructor loads the library and binds the PassThru exports. Start must then run to open
 * the device, connect a 500 kbit channel, install flow-control filters for the request ids
 * 7E0–7E3, and clear and configure the channel. Every request method goes through Tx, which
 * prefixes the current TxId, writes one message and polls for one reply while holding the _io
 * lock, so writes and reads from different threads do not interleave. Close releases the channel
 * and device but keeps the library loaded, so Start can run again.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace LorleVo.Services.J2534;

/// <summary>J2534 open → connect → flow filters → settle → PID/DTC probes on an open channel.</summary>
public sealed class J2534Session : IDisposable
{
    /// <summary>
    /// Size of one PASSTHRU_MSG buffer: a 24-byte header (ProtocolID at 0, RxStatus at 4, TxFlags
    /// at 8, DataSize at 16) followed by 4128 data bytes starting at offset 24.
    /// </summary>
    private const int MsgBytes = 4152;

    private readonly nint _module;
    private readonly J2534Native.PassThruOpenFn _open;
    private readonly J2534Native.PassThruCloseFn _close;
    private readonly J2534Native.PassThruConnectFn _connect;
    private readonly J2534Native.PassThruDisconnectFn _disconnect;
    private readonly J2534Native.PassThruReadMsgsFn _read;
    private readonly J2534Native.PassThruWriteMsgsFn _write;
    private readonly J2534Native.PassThruStartMsgFilterFn _filter;
    private readonly J2534Native.PassThruGetLastErrorFn _lastError;
    private readonly J2534Native.PassThruIoctlFn _ioctl;
    /// <summary>
    /// Held by Start, Tx and Close, so calls into the driver on the one channel do not overlap.
    /// </summary>
    private readonly object _io = new();
    private uint _deviceId;
    private uint _channelId;
    /// <summary>
    /// Close sets this before it takes the lock. A Tx already polling inside the lock then stops at
    /// its next read attempt and frees the lock for Close.
    /// </summary>
    private bool _dead;
    /// <summary>
    /// Return code of the 7E0/7E8 filter, kept only so that it appears in OpenLog and in later
    /// failure texts.
    /// </summary>
    private int _filterRc;

    public string DllPath { get; }
    public bool IsOpen { get; private set; }
    public bool Connected { get; private set; }
    /// <summary>
    /// Request and reply CAN ids. Start resets them to 7E0/7E8, and Tx reads only TxId when it
    /// builds a frame.
    /// </summary>
    public uint TxId { get; private set; } = 0x7E0u;
    public uint RxId { get; private set; } = 0x7E8u;
    /// <summary>
    /// Describe the most recent Tx. The status is the driver return code, or -1 when a Mode 01
    /// frame was rejected before writing; the text is empty after an accepted reply.
    /// </summary>
    public int LastStatus { get; private set; }
    public string LastStatusText { get; private set; } = "";
    public string OpenLog { get; private set; } = "";

    /// <summary>
    /// Loads the driver and resolves the nine PassThru exports. Nothing is opened until Start.
    /// </summary>
    public J2534Session(string dllPath)
    {
        DllPath = dllPath;
        _module = J2534Native.LoadLibrary(dllPath);
        if (_module == nint.Zero)
        {
            var err = Marshal.GetLastWin32Error();
            // 193 (ERROR_BAD_EXE_FORMAT) is what a 32-bit driver gives in a 64-bit process.
            throw new InvalidOperationException(err == 193
                ? $"LoadLibrary {dllPath} failed with WinError 193: the driver is 32-bit and this process is 64-bit. Publish win-x86."
                : $"LoadLibrary {dllPath} failed with WinError {err}.");
        }
        _open = Export<J2534Native.PassThruOpenFn>("PassThruOpen");
        _close = Export<J2534Native.PassThruCloseFn>("PassThruClose");
        _connect = Export<J2534Native.PassThruConnectFn>("PassThruConnect");
        _disconnect = Export<J2534Native.PassThruDisconnectFn>("PassThruDisconnect");
        _read = Export<J2534Native.PassThruReadMsgsFn>("PassThruReadMsgs");
        _write = Export<J2534Native.PassThruWriteMsgsFn>("PassThruWriteMsgs");
        _filter = Export<J2534Native.PassThruStartMsgFilterFn>("PassThruStartMsgFilter");
        _lastError = Export<J2534Native.PassThruGetLastErrorFn>("PassThruGetLastError");
        _ioctl = Export<J2534Native.PassThruIoctlFn>("PassThruIoctl");
    }

    /// <summary>
    /// Binds one named export to a delegate. On a missing export it frees the library before
    /// throwing, so a failed constructor does not leave the DLL loaded.
    /// </summary>
    private T Export<T>(string name) where T : Delegate
    {
        var p = J2534Native.GetProcAddress(_module, name);
        if (p != nint.Zero) return Marshal.GetDelegateForFunctionPointer<T>(p);
        J2534Native.FreeLibrary(_module);
        throw new InvalidOperationException($"{DllPath} has no export {name}.");
    }

    /// <summary>
    /// Must run before any request, because Tx returns null until IsOpen is set here. The whole
    /// sequence holds _io, and failures throw InvalidOperationException with driver error text from
    /// Err. The device id and channel id come back through 4-byte unmanaged buffers that are zeroed
    /// first and freed in finally blocks even when a call throws.
    /// </summary>
    public string Start(string? deviceName = null)
    {
        lock (_io)
        {
            var rc = 8;
            var opened = false;
            var idPtr = Marshal.AllocHGlobal(4);
            // The open call is given a fixed ANSI device name.
            var namePtr = Marshal.StringToHGlobalAnsi("Scanmatik - SM3 USB");
            try
            {
                Marshal.WriteInt32(idPtr, 0);
                rc = _open(namePtr, idPtr);
                if (rc == J2534Native.StatusNoError)
                {
                    _deviceId = (uint)Marshal.ReadInt32(idPtr);
                    opened = true;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(namePtr);
                Marshal.FreeHGlobal(idPtr);
            }

            // The failure message appends Err(rc), which adds the driver's own last-error text.
            if (!opened)
                throw new InvalidOperationException(
                    $"PassThruOpen \"Scanmatik - SM3 USB\" failed in {Path.GetFileName(DllPath)}. Close Scanmatik/Techstream, then Connect.  ({Err(rc)})");
            IsOpen = true;

            var chPtr = Marshal.AllocHGlobal(4);
            try
            {
                Marshal.WriteInt32(chPtr, 0);
                // ISO 15765 at 500000 baud with no connect flags. ISO 15765 is also the ProtocolID
                // written into every message header by FillMsg.
                var rc2 = _connect(_deviceId, J2534Native.Iso15765, 0u, 500000u, chPtr);
                if (rc2 != J2534Native.StatusNoError) throw new InvalidOperationException(Err(rc2));
                _channelId = (uint)Marshal.ReadInt32(chPtr);
            }
            finally { Marshal.FreeHGlobal(chPtr); }

            // A zero channel id after a successful connect is treated as a failure too.
            if (_channelId == 0) throw new InvalidOperationException("J2534 connect returned no channel.");
            Connected = true;
            TxId = 0x7E0u;
            RxId = 0x7E8u;
            // Filters are installed before SettleChannel clears the queues, and both run before
            // Start returns, so the first request meets a filtered, empty channel.
            StartFlowFilters();
            SettleChannel();
            // OpenLog is appended to later Tx failure texts, so the first filter's return code
            // stays visible there.
            OpenLog = $"dll {Path.GetFileName(DllPath)}  open Scanmatik - SM3 USB  filter {_filterRc}";
        }
        return "J2534 open  ·  Scanmatik - SM3 USB";
    }

    /// <summary>
    /// Changes only the ids used by later requests. Filters are fixed by Start to the four pairs
    /// 7E0/7E8 through 7E3/7EB, so ids outside those pairs get no replies.
    /// </summary>
    public void SetSystem(uint tx, uint rx)
    {
        TxId = tx;
        RxId = rx;
    }

    /// <summary>
    /// Installs one flow-control filter per request/reply pair. The mask FF FF FF FF makes all four
    /// id bytes significant, the pattern is the reply id, and the flow-control message carries the
    /// request id, so the adapter can handle multi-frame replies from that ECU. The same three
    /// buffers are refilled for each pair and freed together at the end.
    /// </summary>
    private void StartFlowFilters()
    {
        // Flow-control filter pairs 7E0/7E8 through 7E3/7EB.
        ReadOnlySpan<(uint Tx, uint Rx)> pairs =
        [
            (0x7E0u, 0x7E8u),
            (0x7E1, 0x7E9),
            (0x7E2, 0x7EA),
            (0x7E3, 0x7EB),
        ];

        var mask = Marshal.AllocHGlobal(MsgBytes);
        var pattern = Marshal.AllocHGlobal(MsgBytes);
        var flowControl = Marshal.AllocHGlobal(MsgBytes);
        var fid = Marshal.AllocHGlobal(4);
        try
        {
            foreach (var (tx, rx) in pairs)
            {
                FillMsg(mask, J2534Native.Iso15765FramePad, [0xFF, 0xFF, 0xFF, 0xFF]);
                FillMsg(pattern, J2534Native.Iso15765FramePad, IdBytes(rx));
                FillMsg(flowControl, J2534Native.Iso15765FramePad, IdBytes(tx));
                // A flow-control filter with the same fid buffer for each pair. The returned filter
                // ids are discarded.
                var rc = _filter(_channelId, J2534Native.FlowControlFilter, mask, pattern, flowControl, fid);
                if (tx == 0x7E0u) _filterRc = rc;
                // Only the first pair (7E0/7E8) is fatal. Failures on the other three pairs are
                // ignored so that a single-ECU bus still connects.
                if (rc != J2534Native.StatusNoError && tx == 0x7E0u)
                    throw new InvalidOperationException($"filter {rc}  open Scanmatik - SM3 USB  ({Err(rc)})");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(mask);
            Marshal.FreeHGlobal(pattern);
            Marshal.FreeHGlobal(flowControl);
            Marshal.FreeHGlobal(fid);
        }
    }

    /// <summary>One Mode 01 PID request. Returns data after 41 xx.</summary>
    public byte[]? RequestPid(int pid, uint timeoutMs = 40)
    {
        // The request is service 01 plus the PID's low byte. With mode01 set, Tx requires a 6-byte
        // frame and allows at least 250 ms for the write.
        var raw = Tx([0x01, (byte)(pid & 0xFF)], timeoutMs, mode01: true);
        if (raw == null) return null;
        var body = ObdBody(raw);
        // The reply is searched in two windows, the body and the body without its first byte, and
        // in each for 41 and the PID at offset 0 or 1. Example: raw 00 00 07 E8 41 0C 1A F8 gives
        // body 41 0C 1A F8, so a request for 0C returns 1A F8; a reply for another PID returns
        // null.
        foreach (var window in new[] { body, body.Length > 1 ? body[1..] : [] })
        {
            if (window.Length >= 2 && window[0] == 0x41 && window[1] == (pid & 0xFF))
                return window[2..];
            if (window.Length >= 3 && window[1] == 0x41 && window[2] == (pid & 0xFF))
                return window[3..];
        }
        return null;
    }

    /// <summary>Mode 22 request for DID 08DE. Returns the raw reply.</summary>
    public byte[]? RequestDid(ushort did, uint timeoutMs = 400)
    {
        // The returned frame is Tx's whole reply, including any leading CAN id bytes. No
        // positive-response byte is checked.
        return Tx([0x22, 0x08, 0xDE], 400u);
    }

    /// <summary>Stored DTCs (reply byte 1 is the code count, then two bytes per code).</summary>
    public IReadOnlyList<string> GetDtcs(byte mode = 0x03)
    {
        // Replies shorter than 6 bytes count as no codes. The positive reply byte is mode + 0x40
        // (43 for mode 03, 47 for 07), and it is accepted at body offset 0 or 1.
        var raw = Tx([mode], timeoutMs: 400);
        if (raw == null || raw.Length < 6) return [];
        var body = ObdBody(raw);
        if (body.Length < 2 || body[0] != (byte)(mode + 0x40))
        {
            if (body.Length < 3 || body[1] != (byte)(mode + 0x40)) return [];
            body = body[1..];
        }

        // Decoding stops at the count byte or when fewer than two bytes remain, whichever comes
        // first. A count of 0 gives an empty list, and padding after the last code yields no extra
        // codes.
        var count = body.Length > 1 ? body[1] : 0;
        var bytes = body.Length > 2 ? body[2..] : [];
        var codes = new List<string>();
        for (var i = 0; i + 1 < bytes.Length && codes.Count < count; i += 2)
        {
            var a = bytes[i];
            var b = bytes[i + 1];
            // The top two bits of the first byte pick the letter, the next two bits the first
            // digit, and the low nibble the second digit; the second byte gives the last two hex
            // digits. Example: 44 8A gives letter index 1 = C, digit 0, nibble 4, so "C048A"; 00
            // 87 gives "P0087".
            var kind = "PCBU"[((a >> 6) & 0x03)];
            codes.Add($"{kind}{(a >> 4) & 0x03}{a & 0x0F:X}{b:X2}");
        }
        return codes;
    }

    public bool ClearDtcs()
    {
        // Service 04. Success means a positive 44 byte at body offset 0 or 1; no reply, or any
        // other byte there, returns false.
        var raw = Tx([0x04], timeoutMs: 500);
        if (raw == null) return false;
        var body = ObdBody(raw);
        return (body.Length >= 1 && body[0] == 0x44) || (body.Length >= 2 && body[1] == 0x44);
    }

    /// <summary>PID support bitmap probe for common Mode 01 PIDs (single query).</summary>
    public IReadOnlySet<int> SupportedPids()
    {
        // Queries the support PIDs 00, 20, 40, 60, 80 and A0 once each with a 150 ms timeout. A
        // bank with no reply or fewer than 4 data bytes is skipped and the scan goes on. In each
        // 32-bit mask the most significant bit means PID bank+1, so bits[0] = 0x80 in bank 0x20
        // adds PID 0x21.
        var supported = new HashSet<int>();
        foreach (var bank in new[] { 0x00, 0x20, 0x40, 0x60, 0x80, 0xA0 })
        {
            var bits = RequestPid(bank, timeoutMs: 150);
            if (bits is not { Length: >= 4 }) continue;
            var mask = (bits[0] << 24) | (bits[1] << 16) | (bits[2] << 8) | bits[3];
            for (var bit = 0; bit < 32; bit++)
                if ((mask & (1u << (31 - bit))) != 0) supported.Add(bank + 1 + bit);
        }
        return supported;
    }

    public static double? DecodeMode01(int pid, byte[] data)
    {
        // Returns null for an empty reply or for a PID with no formula here. Example: PID 0C with
        // data 1A F8 gives (26*256+248)/4 = 1726 rpm, and PID 05 with 5A gives 90 - 40 = 50 °C.
        if (data.Length == 0) return null;
        var a = data[0];
        // Single-byte PIDs ignore b. Two-byte formulas see b (and c) as 0 if the reply was short.
        var b = data.Length > 1 ? data[1] : 0;
        var c = data.Length > 2 ? data[2] : 0;
        return pid switch
        {
            0x0C => ((a * 256) + b) / 4.0,       // RPM
            0x0D => a,                           // km/h
            0x05 => a - 40,                      // °C
            0x0F => a - 40,                      // IAT
            0x04 => a * 100.0 / 255.0,           // load %
            0x10 => ((a * 256) + b) / 100.0,     // g/s
            0x0B => a,                           // kPa
            0x11 => a * 100.0 / 255.0,           // %
            0x33 => a,                           // baro
            0x1F => (a * 256) + b,               // run time s
            0x23 => ((a * 256) + b) * 10.0,      // fuel rail kPa
            0x3C or 0x3D => ((a * 256) + b) / 10.0 - 40,
            0x78 or 0x79 => ((b * 256) + c) / 10.0 - 40, // EGT: a is the sensor mask, sensor 1 in b–c
            0x22 => ((a * 256) + b) * 0.079,
            0x42 => ((a * 256) + b) / 1000.0,    // module V
            0x46 => a - 40,                      // ambient
            0x5C => a - 40,                      // oil
            0x06 or 0x07 or 0x08 or 0x09 or 0x2D => (a - 128) * 100.0 / 128.0, // trims
            0x0A => a * 3.0,                     // fuel pressure kPa (gauge)
            0x0E => (a / 2.0) - 64.0,            // timing
            0x21 or 0x31 => (a * 256) + b,
            0x2C or 0x2E or 0x2F or 0x45 or 0x47 or 0x49 or 0x4A or 0x4C or 0x5A or 0x5B => a * 100.0 / 255.0,
            0x3E or 0x3F => ((a * 256) + b) / 10.0 - 40,
            0x43 => ((a * 256) + b) * 100.0 / 255.0,
            0x44 => ((a * 256) + b) / 32768.0,
            0x5E => ((a * 256) + b) * 0.05,      // L/h
            0x03 => a,
            _ => null,
        };
    }

    // ────────────────────────── internals ──────────────────────────

    private static unsafe void FillMsg(nint p, uint txFlags, ReadOnlySpan<byte> data)
    {
        // Zeroes the whole buffer, then writes a complete outgoing message: protocol ISO 15765,
        // the given TxFlags, and the data at offset 24. Data longer than J2534Native.DataLength is
        // cut to that length, and DataSize records how much was copied.
        var span = new Span<byte>((void*)p, MsgBytes);
        span.Clear();
        Marshal.WriteInt32(p, 0, (int)J2534Native.Iso15765);
        Marshal.WriteInt32(p, 8, (int)txFlags);
        var dsize = Math.Min(data.Length, J2534Native.DataLength);
        Marshal.WriteInt32(p, 16, dsize);
        if (dsize > 0) data[..dsize].CopyTo(new Span<byte>((void*)(p + 24), dsize));
    }

    /// <summary>
    /// Builds a hex dump for status text of the DataSize field and at most the first 16 data bytes.
    /// A negative size is shown as 0.
    /// </summary>
    private static string FrameText(nint p)
    {
        var size = Marshal.ReadInt32(p, 16);
        if (size < 0) size = 0;
        var n = size > 16 ? 16 : size;
        if (n == 0) return "DataSize 0";
        var bytes = new byte[n];
        Marshal.Copy(p + 24, bytes, 0, n);
        return $"DataSize {size} " + string.Join(" ", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Copies a received message's data bytes after clamping DataSize to the range 0 to DataLength.
    /// </summary>
    private static byte[] CopyMsg(nint p)
    {
        var size = Marshal.ReadInt32(p, 16);
        if (size < 0) size = 0;
        if (size > J2534Native.DataLength) size = J2534Native.DataLength;
        var data = new byte[size];
        if (size > 0) Marshal.Copy(p + 24, data, 0, size);
        return data;
    }

    /// <summary>
    /// Sends one request and returns the data bytes of the first accepted reply, or null. The
    /// payload is prefixed with the four TxId bytes, so a 2-byte Mode 01 request gives DataSize 6,
    /// the only size the mode01 check lets through.
    /// </summary>
    private unsafe byte[]? Tx(byte[] payload, uint timeoutMs, bool mode01 = false)
    {
        if (_dead || !IsOpen) return null;
        var withId = IdBytes(TxId).Concat(payload).ToArray();
        var tx = Marshal.AllocHGlobal(MsgBytes);
        var rx = Marshal.AllocHGlobal(MsgBytes);
        var count = Marshal.AllocHGlobal(4);
        try
        {
            FillMsg(tx, J2534Native.Iso15765FramePad, withId);
            lock (_io)
            {
                // IsOpen and _dead are checked again inside the lock because Close may have run
                // while this call waited for it.
                if (_dead || !IsOpen) return null;
                var sentFrame = FrameText(tx);
                var txProtocol = (uint)Marshal.ReadInt32(tx, 0);
                var txFlags = (uint)Marshal.ReadInt32(tx, 8);
                var openTag = $"  ProtocolID {txProtocol}  TxFlags {txFlags:X}  {OpenLog}";
                if (mode01 && Marshal.ReadInt32(tx, 16) != 6)
                {
                    LastStatus = -1;
                    LastStatusText = "PassThruWriteMsgs not called " + sentFrame + openTag;
                    return null;
                }
                Marshal.WriteInt32(count, 1);
                // Mode 01 writes get at least 250 ms; other requests use timeoutMs as given.
                var writeTimeout = mode01 ? Math.Max(timeoutMs, 250U) : timeoutMs;
                var wrc = _write(_channelId, tx, count, writeTimeout);
                LastStatus = wrc;
                if (wrc != J2534Native.StatusNoError)
                {
                    LastStatusText = $"PassThruWriteMsgs rc={wrc} {sentFrame}{openTag}";
                    return null;
                }

                // Makes up to 8 reads of at least 20 ms each, so with RequestPid's 40 ms default a
                // silent ECU costs up to about 320 ms. A read is skipped if it returns an error
                // code, has zero DataSize, or has RxStatus bit 0x01 or 0x08 set. The buffer and
                // count are reset before each read because the driver writes the number of
                // messages read back into count.
                var each = Math.Max(timeoutMs, 20U);
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    if (_dead) return null;
                    new Span<byte>((void*)rx, MsgBytes).Clear();
                    Marshal.WriteInt32(count, 1);
                    var rrc = _read(_channelId, rx, count, each);
                    LastStatus = rrc;
                    var n = Marshal.ReadInt32(count);
                    var size = Marshal.ReadInt32(rx, 16);
                    var flags = Marshal.ReadInt32(rx, 4);
                    if (rrc == J2534Native.StatusNoError && n >= 1 && size > 0 && (flags & 0x09) == 0)
                    {
                        var raw = CopyMsg(rx);
                        if (raw.Length > 0)
                        {
                            LastStatusText = "";
                            return raw;
                        }
                    }
                }
                // Reached only after 8 reads without an accepted frame. The text keeps the last
                // read's code and frame beside what was sent.
                LastStatusText = $"PassThruReadMsgs rc={LastStatus} {FrameText(rx)}  sent {sentFrame}{openTag}";
            }
        }
        finally
        {
            Marshal.FreeHGlobal(tx);
            Marshal.FreeHGlobal(rx);
            Marshal.FreeHGlobal(count);
        }
        return null;
    }

    /// <summary>
    /// Drops the four CAN id bytes when a frame of at least 4 bytes starts with 00 00, as in 00 00
    /// 07 E8 43 …. Any other frame is returned unchanged.
    /// </summary>
    private static byte[] ObdBody(byte[] raw)
        => raw.Length >= 4 && raw[0] == 0 && raw[1] == 0 ? raw[4..] : raw;

    /// <summary>
    /// Gives the big-endian four-byte form of a CAN id, such as 00 00 07 E0 for 0x7E0, which is how
    /// ids lead the message data and filter patterns here.
    /// </summary>
    private static byte[] IdBytes(uint canId) =>
    [
        (byte)((canId >> 24) & 0xFF),
        (byte)((canId >> 16) & 0xFF),
        (byte)((canId >> 8) & 0xFF),
        (byte)(canId & 0xFF),
    ];

    /// <summary>
    /// Builds the error text from the return code and the driver's last-error string, read into a
    /// zeroed 256-byte buffer. Code 8, or driver text containing "FAILED TO LOAD", gets the hint to
    /// close other adapter software. If reading the driver text throws, only the code is reported,
    /// still with the hint for 8.
    /// </summary>
    private string Err(int code)
    {
        var buf = Marshal.AllocHGlobal(256);
        try
        {
            for (var i = 0; i < 256; i++) Marshal.WriteByte(buf, i, 0);
            _lastError(buf);
            var text = Marshal.PtrToStringAnsi(buf) ?? "";
            var detail = $"J2534 error {code} {text}".Trim();
            if (code == 8 || text.Contains("FAILED TO LOAD", StringComparison.OrdinalIgnoreCase))
                return "Close Scanmatik/Techstream, then Connect.  (" + detail + ")";
            return detail;
        }
        catch
        {
            return code == 8
                ? "Close Scanmatik/Techstream, then Connect.  (J2534 error 8)"
                : "J2534 error " + code;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    public void Dispose() => Close();

    /// <summary>
    /// Can be called more than once: the driver calls run only while IsOpen, and their exceptions
    /// are swallowed so IsOpen ends false either way. _dead is raised before waiting for the lock
    /// and lowered again in finally, so it does not block a later Start.
    /// </summary>
    public void Close()
    {
        _dead = true;
        Connected = false;
        lock (_io)
        {
            try
            {
                if (IsOpen)
                {
                    try { _disconnect(_channelId); } catch { /* best-effort */ }
                    try { _close(_deviceId); } catch { /* best-effort */ }
                }
            }
            finally
            {
                IsOpen = false;
                _dead = false;
            }
        }
    }

    /// <summary>
    /// Runs inside Start's lock. It clears the adapter's transmit and receive queues, then sets the
    /// loopback parameter to 0 through a one-entry list. The list holds a count at offset 0 and the
    /// parameter pointer at offset 4, and the 8-byte parameter holds its id and value. It then
    /// waits 200 ms before Start returns.
    /// </summary>
    private void SettleChannel()
    {
        // Clear stale TX/RX buffers, then apply one SET_CONFIG parameter.
        _ioctl(_channelId, J2534Native.IoctlClearTx, nint.Zero, nint.Zero);
        _ioctl(_channelId, J2534Native.IoctlClearRx, nint.Zero, nint.Zero);
        var para = Marshal.AllocHGlobal(8);
        var list = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt32(para, 0, (int)J2534Native.ParamLoopback);
            Marshal.WriteInt32(para, 4, 0);
            Marshal.WriteInt32(list, 0, 1);
            Marshal.WriteInt32(list, 4, para.ToInt32());
            _ioctl(_channelId, J2534Native.IoctlSetConfig, list, nint.Zero);
        }
        finally
        {
            Marshal.FreeHGlobal(para);
            Marshal.FreeHGlobal(list);
        }
        Thread.Sleep(200);
    }
}
