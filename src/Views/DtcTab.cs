using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using LorleVo.Models;
using LorleVo.Services.Dtc;

namespace LorleVo.Views;

/// <summary>The DTCs tab's controls and the workspace hooks, built fresh for every call.</summary>
public sealed class DtcSurface
{
    public ItemsControl Current { get; init; } = null!;
    public ItemsControl History { get; init; } = null!;
    public DataGrid Manual { get; init; } = null!;
    public TextBlock DtcStatus { get; init; } = null!;
    public TextBlock LiveStatus { get; init; } = null!;
    public Window Owner { get; init; } = null!;
    public JobRecord Job { get; init; } = null!;
    public Action SaveJob { get; init; } = null!;
}

/// <summary>A code read from the ECU, or one entry of the job's DTC history.</summary>
public sealed record LiveDtcRow(string Code, string Kind, string Description);

/// <summary>A code typed in by hand; the grid edits it in place.</summary>
public sealed class ManualDtcRow : INotifyPropertyChanged
{
    private string _code = "";
    private string _description = "";

    public string Code
    {
        get => _code;
        set { _code = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code))); }
    }

    public string Description
    {
        get => _description;
        set { _description = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Reads and clears ECU codes (Mode 03 / 07 / 04) and keeps them on the job: every read in
/// "dtcs" with its kind and time, cleared ones stamped, hand-typed ones in "manual_dtcs".
/// </summary>
public sealed class DtcTab
{
    private readonly AppServices _services;
    /// <summary>Codes of the last read, stamped as cleared by a successful Clear.</summary>
    private List<string> _lastRead = new();

    public DtcTab(AppServices services) => _services = services;

    public void BindHistory(DtcSurface s)
    {
        s.History.ItemsSource = History(s.Job).OfType<JsonObject>().Select(d =>
        {
            var code = d["code"]?.ToString() ?? "";
            var cleared = d["cleared"]?.ToString();
            return new LiveDtcRow(code, $"{d["kind"]} {d["time"]}" + (cleared is null ? "" : $" · cleared {cleared}"),
                DtcCatalog.Describe(code));
        }).ToList();
    }

    public void BindManual(DtcSurface s)
    {
        var rows = new ObservableCollection<ManualDtcRow>();
        if (s.Job.Data["manual_dtcs"] is JsonArray arr)
            foreach (var d in arr.OfType<JsonObject>())
                rows.Add(new ManualDtcRow { Code = d["code"]?.ToString() ?? "", Description = d["description"]?.ToString() ?? "" });
        s.Manual.ItemsSource = rows;
    }

    /// <summary>Writes the grid into "manual_dtcs"; the caller saves the job.</summary>
    public void SaveManual(DtcSurface s)
    {
        if (s.Manual.ItemsSource is not IEnumerable<ManualDtcRow> rows) return;
        var arr = new JsonArray();
        foreach (var r in rows.Where(r => !string.IsNullOrWhiteSpace(r.Code) || !string.IsNullOrWhiteSpace(r.Description)))
            arr.Add(new JsonObject { ["code"] = r.Code.Trim(), ["description"] = r.Description.Trim() });
        s.Job.Data["manual_dtcs"] = arr;
    }

    /// <summary>Lists stored (03) then pending (07) codes and adds each to the job's history.</summary>
    public async void Read(DtcSurface s, Button? btn)
    {
        if (btn != null) btn.IsEnabled = false;
        s.DtcStatus.Text = "Reading…";
        try
        {
            var (stored, pending) = await LiveTab.OnAdapter(() => (_services.J2534.ReadDtcs(0x03), _services.J2534.ReadDtcs(0x07)));
            var rows = stored.Select(c => new LiveDtcRow(c, "Stored", DtcCatalog.Describe(c)))
                .Concat(pending.Select(c => new LiveDtcRow(c, "Pending", DtcCatalog.Describe(c))))
                .ToList();
            s.Current.ItemsSource = rows;
            _lastRead = rows.Select(r => r.Code).ToList();
            var history = History(s.Job);
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            foreach (var r in rows)
                history.Add(new JsonObject { ["code"] = r.Code, ["kind"] = r.Kind, ["time"] = time });
            s.SaveJob();
            BindHistory(s);
            s.DtcStatus.Text = $"Stored {stored.Count} · pending {pending.Count}. Mode 03 / 07 only.";
        }
        catch (Exception ex)
        {
            s.DtcStatus.Text = ex.Message;
            s.LiveStatus.Text = _services.J2534.StatusText;
        }
        finally { if (btn != null) btn.IsEnabled = true; }
    }

    /// <summary>Asks, clears (Mode 04), stamps the codes last read as cleared, then reads again.</summary>
    public async void Clear(DtcSurface s, Button? btn)
    {
        if (MessageBox.Show(s.Owner, "Clear stored DTCs on this ECU? Mode 04 only.", "Clear DTCs",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (btn != null) btn.IsEnabled = false;
        try
        {
            var ok = await LiveTab.OnAdapter(() => _services.J2534.ClearDtcs());
            s.DtcStatus.Text = ok ? "Mode 04 accepted. Re-reading…" : "Mode 04 did not return 44.";
            if (ok)
            {
                var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                foreach (var d in History(s.Job).OfType<JsonObject>())
                    if (d["cleared"] is null && _lastRead.Contains(d["code"]?.ToString() ?? ""))
                        d["cleared"] = time;
                s.SaveJob();
                BindHistory(s);
            }
        }
        catch (Exception ex)
        {
            s.DtcStatus.Text = ex.Message;
            s.LiveStatus.Text = _services.J2534.StatusText;
            return;
        }
        finally { if (btn != null) btn.IsEnabled = true; }
        Read(s, btn);
    }

    private static JsonArray History(JobRecord job)
    {
        if (job.Data["dtcs"] is not JsonArray arr) job.Data["dtcs"] = arr = new JsonArray();
        return arr;
    }
}
