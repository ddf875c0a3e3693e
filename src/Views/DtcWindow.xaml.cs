/*
 * Reads stored and pending trouble codes when the window loads or on request and shows each as a
 * tagged row. After a confirmation it can clear stored codes, then re-reads so the list shows the
 * result.
 */
using System;
using System.Linq;
using System.Windows;
using LorleVo.Services.J2534;

namespace LorleVo.Views;

public partial class DtcWindow : Window
{
    private readonly J2534Stub _j2534;

    public DtcWindow(J2534Stub j2534)
    {
        _j2534 = j2534;
        InitializeComponent();
        // The first read waits until the window has loaded instead of running in the constructor.
        Loaded += (_, _) => ReadNow();
    }

    private void OnRead(object sender, RoutedEventArgs e) => ReadNow();

    private void ReadNow()
    {
        try
        {
            // Modes 03 and 07 are the OBD-II requests for stored and pending codes. Both reads
            // share one try block, so if either fails only an error row is shown and no partial
            // list.
            var stored = _j2534.ReadDtcs(0x03);
            var pending = _j2534.ReadDtcs(0x07);
            var rows = stored.Select(c => new DtcRow("Stored", c))
                         .Concat(pending.Select(c => new DtcRow("Pending", c)))
                         .ToList();
            // This placeholder keeps the list from looking blank when both reads come back empty.
            if (rows.Count == 0)
                rows.Add(new DtcRow("—", "No stored or pending DTCs"));
            DtcList.ItemsSource = rows;
            StatusLine.Text = $"Stored {stored.Count} · pending {pending.Count}. Mode 03 / 07 only.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = ex.Message;
            DtcList.ItemsSource = new[] { new DtcRow("Error", ex.Message) };
        }
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Clear stored DTCs on this ECU? Mode 04 only.",
                "Clear DTCs",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            var ok = _j2534.ClearDtcs();
            // The clear counts as failed unless the call returns true, but the list is re-read
            // either way.
            StatusLine.Text = ok ? "Mode 04 accepted. Re-reading…" : "Mode 04 did not return 44.";
            ReadNow();
        }
        catch (Exception ex)
        {
            StatusLine.Text = ex.Message;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private sealed record DtcRow(string Kind, string Code);
}
