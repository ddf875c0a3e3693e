/*
 * Finds the adapter driver DLL on disk and owns at most one J2534Session built on it.
 * ResolveDllPath looks beside the executable, then in the working directory, then through
 * J2534Registry. Connect creates the session on first use and restarts it on later calls, and the
 * read methods all require a connected session and forward to it. StatusText gives a one-line
 * state for display without opening anything.
 */
using System.IO;

namespace LorleVo.Services.J2534;

/// <summary>Locates the Scanmatik 04.04 J2534 DLL and wraps a J2534Session on it.</summary>
public sealed class J2534Stub
{
    /// <summary>Scanmatik SM3 USB J2534 04.04 driver DLL.</summary>
    public const string DllFileName = "smj2534_0404_usb_sm3.dll";

    /// <summary>
    /// Created by the first Connect and kept after Disconnect, so a reconnect reuses the already
    /// loaded library.
    /// </summary>
    private J2534Session? _session;
    public J2534Session? Session => _session;

    /// <summary>
    /// Runs ResolveDllPath, with its file and registry checks, on every read.
    /// </summary>
    public bool DllPresent => ResolveDllPath() is not null;

    /// <summary>
    /// Search order: the base directory, then the current directory, then the registry's preferred
    /// entry, then any listed device whose DLL file name equals DllFileName. Only paths that exist
    /// at call time are returned, and null if none does.
    /// </summary>
    public string? ResolveDllPath()
    {
        var local = Path.Combine(AppContext.BaseDirectory, DllFileName);
        if (File.Exists(local)) return local;
        if (File.Exists(DllFileName)) return Path.GetFullPath(DllFileName);
        var preferred = J2534Registry.PreferredScanmatik(null);
        if (preferred is not null && File.Exists(preferred.Dll)) return preferred.Dll;
        foreach (var device in J2534Registry.ListDevices())
        {
            if (File.Exists(device.Dll) && Path.GetFileName(device.Dll).Equals(DllFileName, StringComparison.OrdinalIgnoreCase))
                return device.Dll;
        }
        return null;
    }

    public string StatusText
    {
        get
        {
            // The 64-bit warning takes precedence over every other state, including an open
            // session.
            if (Environment.Is64BitProcess)
                return "Process is 64-bit — SM3 J2534 will fail WinError 193. Publish win-x86.";
            var open = _session;
            if (open is { Connected: true })
                return "PassThru open  ·  " + _session!.DllPath;
            var path = ResolveDllPath();
            return path is null
                ? $"{DllFileName} not beside the exe and not in PassThruSupport.04.04. Adapter work stays stubbed."
                : $"{Path.GetFileName(path)} found. Connect opens ISO15765 at 500 kbit (Mode 01 / 03 / 04 / 07 only).";
        }
    }

    public string Connect(string? deviceName = null)
    {
        // An open session is closed first, so Start runs on a fresh device and channel. Only the
        // first Connect resolves the path; it throws FileNotFoundException when nothing is found,
        // and the session constructor can throw InvalidOperationException.
        if (_session?.IsOpen == true || _session?.Connected == true) Disconnect();
        if (_session is null)
        {
            var path = ResolveDllPath()
                ?? throw new FileNotFoundException($"{DllFileName} not found. Install Scanmatik J2534 or copy the 04.04 stub next to LorleVo.exe.");
            _session = new J2534Session(path);
        }
        return _session.Start(deviceName);
    }

    public void Disconnect()
    {
        // Exceptions from Close are swallowed, and the session object stays in place for the next
        // Connect.
        try { _session?.Close(); } catch { /* best-effort */ }
    }

    public IReadOnlyList<J2534Device> Devices() => J2534Registry.ListDevices();

    /// <summary>Live Mode 01 read; each PID is requested once, unanswered ones yield a null value.</summary>
    public IReadOnlyList<(int Pid, string Label, double? Value)> ReadPids(IEnumerable<(int Pid, string Label)> pids)
    {
        // Each distinct PID is sent once per call; repeats reuse the cached value, including a
        // cached null. Example: (0x0C, "RPM") and (0x0C, "Engine speed") send one request and
        // return two rows with the same value, in input order.
        if (_session is not { Connected: true }) throw new InvalidOperationException("Not connected.");
        var list = new List<(int, string, double?)>();
        var cache = new Dictionary<int, double?>();
        foreach (var (pid, label) in pids)
        {
            if (!cache.TryGetValue(pid, out var value))
            {
                var data = _session.RequestPid(pid);
                value = data is null ? null : J2534Session.DecodeMode01(pid, data);
                cache[pid] = value;
            }
            list.Add((pid, label, value));
        }
        return list;
    }

    public IReadOnlyList<string> ReadDtcs(byte mode = 0x03)
    {
        // The mode byte is passed through as given, so 07 can be read the same way as 03.
        if (_session is not { Connected: true }) throw new InvalidOperationException("Not connected.");
        return _session.GetDtcs(mode);
    }

    public bool ClearDtcs()
    {
        if (_session is not { Connected: true }) throw new InvalidOperationException("Not connected.");
        return _session.ClearDtcs();
    }

    /// <summary>Mode 22 request on the open session. Null if no reply.</summary>
    public byte[]? RequestDid(ushort did, uint timeoutMs = 400)
    {
        // The did and timeout are forwarded to the session unchanged, and the session's raw reply
        // is returned.
        if (_session is not { Connected: true }) throw new InvalidOperationException("Not connected.");
        return _session.RequestDid(did, timeoutMs);
    }

    public IReadOnlyCollection<int> ProbeSupported()
    {
        // Returns the PIDs whose support bits were set across the six queried banks; an ECU that
        // does not answer gives an empty set.
        if (_session is not { Connected: true }) throw new InvalidOperationException("Not connected.");
        return _session.SupportedPids();
    }
}
