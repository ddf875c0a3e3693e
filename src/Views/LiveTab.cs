/*
 * Runs the Live tab: the connect toggle opens the J2534 session and starts a poll loop, the probes
 * ask the ECU which Mode 01 PIDs it answers or read the rail DID, and a timed snapshot gathers the
 * polled rows into a CSV. LiveSurface carries the controls and workspace callbacks into each call.
 * LiveTab keeps the run counter, the supported-PID set, the snapshot rows and the armed slot from
 * one call to the next. Connect must come before Start. Poll adds one row per tick while rows
 * exist and calls Stop once the snapshot length passes. When a slot is armed, Stop passes the
 * saved file to SetPath and then Analyse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LorleVo.Models;
using LorleVo.Services.J2534;
using LorleVo.Services.Live;

namespace LorleVo.Views;

/// <summary>The Live tab's controls and the workspace hooks, built fresh for every call.</summary>
public sealed class LiveSurface
{
    public ComboBox InterfaceBox { get; init; } = null!;
    public TextBlock Status { get; init; } = null!;
    /// <summary>Multiple selection: the picked channels are the ones polled and recorded.</summary>
    public ListBox PidList { get; init; } = null!;
    public ItemsControl? PcanList { get; init; }
    public ItemsControl ValueList { get; init; } = null!;
    public Button ConnectBtn { get; init; } = null!;
    public Button? DtcConnectBtn { get; init; }
    public TextBlock Frames { get; init; } = null!;
    /// <summary>Items are rates in Hz, e.g. "1", "2", "5", "10".</summary>
    public ComboBox HzBox { get; init; } = null!;
    public Window Owner { get; init; } = null!;
    public TextBox FactoryLog { get; init; } = null!;
    public TextBox ModifiedLog { get; init; } = null!;
    public TextBox? VerifyLog { get; init; }
    /// <summary>Index 1 is the verify entry.</summary>
    public ComboBox? ExtraLog { get; init; }
    public JobRecord Job { get; init; } = null!;
    /// <summary>
    /// Stop calls this with the log box that matches the armed slot, which is null for verify when
    /// VerifyLog is absent, and then with the CSV path.
    /// </summary>
    public Action<TextBox?, string> SetPath { get; init; } = null!;
    public Action Analyse { get; init; } = null!;
}

/// <summary>
/// Live Mode 01 polling, PID and rail DID probes, and the 15/30/60 s snapshot that an armed slot
/// saves as a road pull. Every adapter call runs off the UI thread under J2534Gate.
/// </summary>
public sealed class LiveTab
{
    private readonly AppServices _services;

    /// <summary>Labels are the ones RoadRunLog maps; a null PID is not Mode 01.</summary>
    private readonly List<LiveChannel> _channels =
    [
        new("Engine speed", "0C"),
        new("Vehicle speed", "0D"),
        new("Gauge boost", null), // MAP − atmosphere, psi
        new("Injection volume", null),
        new("Target boost", null),
        new("Rail pressure", "23"),
        new("EGT B1S1", "78"),
        new("EGT B1S2", "79"),
        new("Coolant temp", "05"),
        new("Intake air temp", "0F"),
        new("PM ratio", null),
        new("MAP", "0B"),
        new("Atmosphere", "33"),
        new("Engine load", "04"),
        new("MAF", "10"),
    ];

    /// <summary>PIDs the ECU answered in the last probe; null until probed.</summary>
    private IReadOnlyCollection<int>? _supported;
    /// <summary>Bumped to end the running poll loop.</summary>
    private int _run;
    /// <summary>
    /// Counts the completed poll ticks since the latest Poll began; it is reset there and shown in
    /// Frames.
    /// </summary>
    private int _frames;
    /// <summary>The snapshot being recorded, or null.</summary>
    private List<(double Time, Dictionary<string, double?> Values)>? _rows;
    /// <summary>
    /// Poll takes each row's time as the seconds since this moment and stops the snapshot when that
    /// time reaches _snapSeconds.
    /// </summary>
    private DateTime _snapStart;
    private int _snapSeconds;
    /// <summary>"factory", "modified" or "verify" while armed.</summary>
    private string? _armed;

    public LiveTab(AppServices services) => _services = services;

    /// <summary>
    /// Runs one adapter job on the thread pool inside J2534Gate; the caller's await resumes on
    /// the UI thread's dispatcher.
    /// </summary>
    internal static Task<T> OnAdapter<T>(Func<T> work) => Task.Run(async () =>
    {
        // The wait happens on the pool thread, so the UI never blocks while another adapter call
        // holds the gate. The finally releases the gate even when work throws, and the exception
        // then reaches the caller's await.
        await J2534Gate.Lock.WaitAsync();
        try { return work(); }
        finally { J2534Gate.Lock.Release(); }
    });

    public void BindPids(LiveSurface s)
    {
        // ItemsSource is the shared _channels list, so SelectedItems holds the same LiveChannel
        // objects that Poll and SelectRoad read and update.
        s.PidList.SelectionMode = SelectionMode.Multiple;
        s.PidList.ItemsSource = _channels;
    }

    public void RefreshInterfaces(LiveSurface s)
    {
        var devices = _services.J2534.Devices();
        s.InterfaceBox.ItemsSource = devices;
        s.InterfaceBox.DisplayMemberPath = nameof(J2534Device.Name);
        // Falls back to the first device, or to null when the list is empty, in which case Toggle
        // passes a null name to Connect.
        s.InterfaceBox.SelectedItem = J2534Registry.PreferredScanmatik(devices) ?? devices.FirstOrDefault();
        s.Status.Text = _services.J2534.StatusText;
    }

    /// <summary>Picks the road-pull channels: gauge boost and every Mode 01 PID the ECU answers.</summary>
    public void SelectRoad(LiveSurface s)
    {
        s.PidList.SelectedItems.Clear();
        // Until ProbePids sets _supported, Answers is true for every channel, so every readable
        // channel is picked. The && means Pid is only parsed for channels that CanRead.
        foreach (var c in _channels.Where(c => c.Label == "Gauge boost" || (c.CanRead && Answers(c))))
            s.PidList.SelectedItems.Add(c);
    }

    public void SetConnected(LiveSurface s, bool connected)
    {
        s.ConnectBtn.Content = connected ? "Disconnect" : "Connect";
        // Mirrors the label so the DTC button reads the same as the Live button.
        if (s.DtcConnectBtn != null) s.DtcConnectBtn.Content = s.ConnectBtn.Content;
    }

    public async void Toggle(LiveSurface s)
    {
        if (_services.J2534.Session?.Connected == true)
        {
            Disconnect(s);
            return;
        }
        var name = (s.InterfaceBox.SelectedItem as J2534Device)?.Name;
        // Disabled until the attempt ends, so a second click cannot start a second connect. On
        // failure SetConnected is skipped and the label stays "Connect".
        s.ConnectBtn.IsEnabled = false;
        s.Status.Text = "Connecting…";
        try
        {
            s.Status.Text = await OnAdapter(() => _services.J2534.Connect(name));
            SetConnected(s, true);
            // Poll is not awaited: it starts the loop and returns, and the loop runs until _run
            // changes.
            Poll(s);
        }
        catch (Exception ex) { s.Status.Text = ex.Message; }
        finally { s.ConnectBtn.IsEnabled = true; }
    }

    public async void Disconnect(LiveSurface s)
    {
        // The bump makes the running Poll's captured run stale, so it leaves at its next check.
        // Clearing _rows drops an unfinished snapshot unsaved, but _armed stays set.
        _run++;
        _rows = null;
        // J2534Stub.Disconnect swallows its own errors.
        await OnAdapter(() => { _services.J2534.Disconnect(); return true; });
        SetConnected(s, false);
        s.Status.Text = _services.J2534.StatusText;
    }

    public void Arm(LiveSurface s, string slot)
    {
        // Nothing checks the slot here. Stop maps "factory" and "modified" to their log boxes and
        // sends every other value to VerifyLog.
        _armed = slot;
        s.Status.Text = $"Armed {slot}: the next snapshot is saved and loaded as the {slot} road pull.";
    }

    public void Cancel(LiveSurface s)
    {
        // The poll loop keeps running. With _rows null it simply stops recording.
        _armed = null;
        _rows = null;
        s.Status.Text = "Pull cancelled. Nothing armed.";
    }

    public void Start(LiveSurface s, int seconds)
    {
        if (_services.J2534.Session?.Connected != true)
        {
            s.Status.Text = "Connect first, then start the snapshot.";
            return;
        }
        // A non-null list is what makes Poll record. Calling Start during a snapshot replaces the
        // rows and restarts the clock.
        _rows = new();
        _snapStart = DateTime.Now;
        _snapSeconds = seconds;
        s.Status.Text = $"Recording {seconds} s" + (_armed is null ? "." : $" for the {_armed} pull.");
    }

    /// <summary>
    /// Ends the snapshot. Saved, it is written as a CSV beside the job (the desk folder for an
    /// unsaved job), and an armed slot loads it as that pull.
    /// </summary>
    public void Stop(LiveSurface s, bool save)
    {
        var rows = _rows;
        // The field is cleared first, so Poll adds no further rows even if the write below fails.
        _rows = null;
        // When save is false, or the list is empty, the slot stays armed for the next snapshot.
        if (!save || rows is not { Count: > 0 })
        {
            s.Status.Text = rows is null ? "No snapshot running." : "Snapshot discarded.";
            return;
        }
        try
        {
            var dir = string.IsNullOrWhiteSpace(s.Job.FilePath) ? _services.Paths.LocalDeskRoot : Path.GetDirectoryName(s.Job.FilePath)!;
            Directory.CreateDirectory(dir);
            // The name is the armed slot, or "snapshot", followed by the local time to the second.
            var path = Path.Combine(dir, $"Live_{_armed ?? "snapshot"}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            WriteCsv(path, rows);
            var slot = _armed;
            // The slot is cleared only after the write succeeds. If it throws, the catch shows the
            // message and the slot stays armed.
            _armed = null;
            s.Status.Text = "Snapshot saved: " + path;
            if (slot is null) return;
            // Index 1 is selected before SetPath so that the verify box is in use when it receives
            // the path.
            if (slot == "verify" && s.ExtraLog != null) s.ExtraLog.SelectedIndex = 1;
            s.SetPath(slot switch { "factory" => s.FactoryLog, "modified" => s.ModifiedLog, _ => s.VerifyLog }, path);
            // Runs after SetPath, so the new pull is already in place when the analysis reads the
            // log paths.
            s.Analyse();
        }
        catch (Exception ex) { s.Status.Text = ex.Message; }
    }

    public async void ProbePids(LiveSurface s, Button? btn)
    {
        if (btn != null) btn.IsEnabled = false;
        try
        {
            var answered = await OnAdapter(() => _services.J2534.ProbeSupported());
            // An empty answer leaves _supported as it was, either null or the previous probe's
            // set.
            if (answered.Count == 0)
            {
                s.Status.Text = "No Mode 01 support bitmap came back. " + _services.J2534.Session?.LastStatusText;
                return;
            }
            _supported = answered;
            var readable = _channels.Where(c => c.CanRead).ToList();
            // Unanswered channels show "not answered". Answered ones keep whatever text they last
            // showed.
            foreach (var c in readable.Where(c => !Answers(c))) c.ValueText = "not answered";
            s.Status.Text = $"ECU answers {readable.Count(Answers)} of {readable.Count} Mode 01 channels."
                + (readable.All(Answers) ? "" : " Not answered: " + string.Join(", ", readable.Where(c => !Answers(c)).Select(c => c.Label)));
            // Replaces the user's current picks with the road set filtered by the new answers.
            SelectRoad(s);
        }
        catch (Exception ex) { s.Status.Text = ex.Message; }
        finally { if (btn != null) btn.IsEnabled = true; }
    }

    public async void ProbeRailDid(LiveSurface s, Button? btn)
    {
        if (btn != null) btn.IsEnabled = false;
        try
        {
            var raw = await OnAdapter(() => _services.J2534.RequestDid(0x08DE));
            // A reply is shown as spaced hex bytes, for example "62 08 DE …"; null means the ECU
            // did not answer.
            s.Status.Text = raw is null
                ? "Rail DID 08DE: no reply. " + _services.J2534.Session?.LastStatusText
                : "Rail DID 08DE: " + string.Join(" ", raw.Select(b => b.ToString("X2")));
        }
        catch (Exception ex) { s.Status.Text = ex.Message; }
        finally { if (btn != null) btn.IsEnabled = true; }
    }

    /// <summary>Polls the picked channels at the Hz box's rate until Disconnect or an error.</summary>
    private async void Poll(LiveSurface s)
    {
        // Capturing the new value also ends any earlier loop, so only the newest Poll keeps
        // running.
        var run = ++_run;
        _frames = 0;
        while (run == _run)
        {
            var tick = DateTime.Now;
            // The selection is read on every tick, so picking or dropping a channel takes effect
            // on the next frame.
            var picked = s.PidList.SelectedItems.Cast<LiveChannel>().ToList();
            var boost = picked.Any(c => c.Label == "Gauge boost");
            var pids = picked.Where(c => c.CanRead).Select(c => (Pid(c), c.Label)).ToList();
            // Gauge boost needs both raw pressures. If MAP or Atmosphere is also picked, it is
            // requested twice and the later reply wins in values.
            if (boost) pids.AddRange([(0x0B, "MAP"), (0x33, "Atmosphere")]);
            IReadOnlyList<(int Pid, string Label, double? Value)> read;
            try { read = await OnAdapter(() => _services.J2534.ReadPids(pids)); }
            catch (Exception ex)
            {
                if (run == _run) s.Status.Text = ex.Message;
                break;
            }
            // Disconnect ran during the read, so the loop leaves without touching the UI.
            if (run != _run) break;

            var values = new Dictionary<string, double?>();
            foreach (var (_, label, value) in read) values[label] = value;
            // This converts kPa to psi. For example, MAP 200 and Atmosphere 100 give 100 / 6.895 ≈
            // 14.5 psi. A null on either side gives null.
            if (boost) values["Gauge boost"] = (values["MAP"] - values["Atmosphere"]) / 6.895;
            var row = new Dictionary<string, double?>();
            // Only picked channels go into the row, so MAP and Atmosphere fetched for boost are
            // recorded only if they were picked themselves.
            foreach (var c in picked.Where(c => values.ContainsKey(c.Label)))
            {
                row[c.Label] = values[c.Label];
                c.ValueText = values[c.Label]?.ToString("0.#", CultureInfo.InvariantCulture) ?? "no reply";
            }
            s.ValueList.ItemsSource = picked.Select(c => $"{c.Display}  {c.ValueText}").ToList();
            var hz = Hz(s);
            s.Frames.Text = $"{++_frames} frames at {hz:0.#} Hz";
            if (_rows != null)
            {
                var t = (DateTime.Now - _snapStart).TotalSeconds;
                _rows.Add((t, row));
                s.Frames.Text += $"  ·  snapshot {t:0} / {_snapSeconds} s";
                // The row that crosses the length is kept. At 5 Hz a 15 s snapshot holds about 76
                // rows before Stop saves it.
                if (t >= _snapSeconds) Stop(s, true);
            }
            // This subtracts the tick's own duration from the period. At 5 Hz the period is 200
            // ms, so a read that took 150 ms leaves a 50 ms delay. A slower read skips the delay
            // and starts the next tick at once.
            var wait = TimeSpan.FromSeconds(1 / hz) - (DateTime.Now - tick);
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
        }
    }

    /// <summary>Time in seconds, then one column per recorded channel under its label.</summary>
    private void WriteCsv(string path, List<(double Time, Dictionary<string, double?> Values)> rows)
    {
        // Columns follow the _channels order and include only labels that appear in at least one
        // row. A row that lacks a label gets an empty field.
        var cols = _channels.Select(c => c.Label).Where(l => rows.Any(r => r.Values.ContainsKey(l))).ToList();
        var sb = new StringBuilder("Time," + string.Join(",", cols)).AppendLine();
        foreach (var (time, values) in rows)
            sb.AppendLine(time.ToString("0.000", CultureInfo.InvariantCulture) + "," + string.Join(",",
                cols.Select(c => values.GetValueOrDefault(c)?.ToString("0.###", CultureInfo.InvariantCulture) ?? "")));
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// This is true for every channel before any successful probe, so nothing is filtered out until
    /// the ECU has answered.
    /// </summary>
    private bool Answers(LiveChannel c) => _supported is null || _supported.Contains(Pid(c));

    /// <summary>
    /// Parses the hex text. For example, "0C" gives 12 and "33" gives 51.
    /// </summary>
    private static int Pid(LiveChannel c) => Convert.ToInt32(c.PidHex, 16);

    /// <summary>The Hz box's leading number; 5 when it holds none.</summary>
    private static double Hz(LiveSurface s) =>
        double.TryParse(new string(s.HzBox.Text.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var hz) && hz > 0 ? hz : 5;
}
