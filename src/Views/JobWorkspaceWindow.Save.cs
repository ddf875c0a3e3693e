using System.Globalization;
using System.Linq;
using System.Windows;
using LorleVo.Models;
using LorleVo.Services;

namespace LorleVo.Views;

/// <summary>
/// The job workspace: job fields, factory / modified / verify logs and ECU files, plotted
/// channels, a data grid of the log and the job card.
/// </summary>
public partial class JobWorkspaceWindow
{
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Several fields are written under two keys ("customer"/"customer_name", "odo"/"odometer",
        // "cal_id"/"calibration_id"), so readers of either key see the same value.
        _job.Set("customer", CustomerBox.Text.Trim());
        _job.Set("customer_name", CustomerBox.Text.Trim());
        if (PhoneBox != null) _job.Set("phone", PhoneBox.Text.Trim());
        if (EmailBox != null) _job.Set("email", EmailBox.Text.Trim());
        if (TyreBox != null) _job.Set("tyre_psi", TyreBox.Text.Trim());
        if (GearBox != null) _job.Set("gear_note", GearBox.Text.Trim());
        _job.Set("vehicle", VehicleBox.Text.Trim());
        _job.Set("rego", RegoBox.Text.Trim());
        _job.Set("odo", OdoBox.Text.Trim());
        _job.Set("odometer", OdoBox.Text.Trim());
        _job.Set("build_date", BuildDateBox.Text.Trim());
        _job.Set("vin", VinBox.Text.Trim());
        _job.Set("cal_id", CalBox.Text.Trim());
        _job.Set("calibration_id", CalBox.Text.Trim());
        _job.Set("work", WorkBox.Text.Trim());
        _job.Set("factory_path", PathFromBox(FactoryLogBox));
        _job.Set("tuned_path", PathFromBox(ModifiedLogBox));
        if (VerifyLogBox != null) _job.Set("mid_path", PathFromBox(VerifyLogBox));
        _job.Set("factory_ecu", PathFromBox(FactoryEcuBox));
        _job.Set("modified_ecu", PathFromBox(ModifiedEcuBox));
        if (IdTextBox != null) _job.Set("id_text", PathFromBox(IdTextBox));
        if (CustomerNotesBox != null) _job.Set("customer_notes", CustomerNotesBox.Text.Trim());
        _job.Set("notes", TunerNotesBox.Text.Trim());
        StorePcanFields();
        // Fault codes and job-card fields are gathered before the mass check. A mass rejection
        // therefore still leaves them changed in memory, but unsaved.
        _dtc.SaveManual(DtcSurface());
        // The status is set only when it is blank or the "—" placeholder, so an existing status is
        // never overwritten.
        if (string.IsNullOrWhiteSpace(_job.Status) || _job.Status == "—")
            _job.Set("status", "in progress");
        CollectJobCard();
        // Blank clears the mass. Otherwise the invariant culture is tried first, without group
        // separators, so "1450.5" reads as 1450.5 anywhere; the current culture is the fallback
        // for input such as "1450,5". If neither parses, the method returns before anything is
        // saved.
        if (string.IsNullOrWhiteSpace(MassBox.Text)) _job.SetMass(null);
        else if (double.TryParse(MassBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mv)
               || double.TryParse(MassBox.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out mv))
            _job.SetMass(mv);
        else { MessageBox.Show(Window.GetWindow(this), "Mass must be a number in kilograms, or blank.", "Job",
                   MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        _services.Jobs.Save(_job);
        // Runs only after a successful save, so no metadata is written for a job that failed
        // validation.
        WritePcanMeta();
        // Remember this job in the settings as the last one worked on.
        RememberLastJob();
    }

    private void RememberLastJob()
    {
        // Any failure while loading or saving the settings is swallowed, so the job save already
        // done is never undone and no error is shown.
        try
        {
            var cfg = _services.Settings.Load();
            cfg.LastJobId = _job.Id;
            _services.Settings.Save(cfg);
        }
        catch { /* best-effort */ }
    }

    // ------------------------------------------------------------------ plot tab

    /// <summary>Rebuild the channel picker from the catalogue's plottable channels and select
    /// boost.</summary>
    private void FillPlotCombo()
    {
        if (DataPlotChannel == null) return;
        DataPlotChannel.Items.Clear();
        foreach (var c in ChannelCatalog)
            if (c.Key is "boost" or "inj_vol" or "rail" or "egt" or "speed" or "rpm")
                DataPlotChannel.Items.Add(c);
        DataPlotChannel.DisplayMemberPath = "Label";
        var want = ChannelCatalog.FirstOrDefault(c => c.Key == "boost");
        // Falls back to the first listed channel when boost is absent. Items[0] throws if the
        // catalogue holds none of the six plottable keys.
        DataPlotChannel.SelectedItem = want != null && DataPlotChannel.Items.Contains(want)
            ? want : DataPlotChannel.Items.OfType<ChannelPick>().FirstOrDefault(c => c.Key == "boost")
                      ?? DataPlotChannel.Items[0];
    }

    // ------------------------------------------------------------------ small bits

    /// <summary>Size each auto-generated data column and wrap the engine load header.</summary>
    private void OnDataAutoCol(object sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
    {
        var k = (e.Column.Header?.ToString() ?? "");
        double w = PlayColumnWidth(k);
        e.Column.MinWidth = w;
        e.Column.Width = new System.Windows.Controls.DataGridLength(w,
            System.Windows.Controls.DataGridLengthUnitType.Pixel);
        // Only this header is swapped for a wrapping TextBlock, so it fits the computed width
        // without widening the column.
        if (k == "Engine load")
            e.Column.Header = new System.Windows.Controls.TextBlock
                { Text = "Engine load", TextWrapping = System.Windows.TextWrapping.Wrap };
    }

    /// <summary>The per-channel cell format: rpm/map/atm/egt/rail/fuel_press/egt_b1s2 as whole
    /// numbers with grouping, everything else one decimal.</summary>
    private static string FormatCell(string key, double v) =>
        key is "rpm" or "map" or "atm" or "egt" or "rail" or "fuel_press" or "egt_b1s2"
            ? v.ToString("N0", CultureInfo.GetCultureInfo("en-AU"))
            : v.ToString("0.0");

}
