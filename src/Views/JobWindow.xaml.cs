using System;
using System.Globalization;
using System.Windows;
using LorleVo.Models;
using LorleVo.Services;

namespace LorleVo.Views;

/// <summary>
/// New or edit job: customer + vehicle (same fields as Python Desk).
/// </summary>
public partial class JobWindow : Window
{
    private readonly AppServices _services;
    private readonly JobRecord _job;

    /// <summary>
    /// Without an existing record a blank job is created; Save then writes it as a new job.
    /// </summary>
    public JobWindow(AppServices services, JobRecord? existing = null)
    {
        _services = services;
        _job = existing ?? JobRecord.NewBlank();
        InitializeComponent();
        CustomerBox.Text = _job.CustomerName ?? "";
        PhoneBox.Text = _job.Phone ?? "";
        YearBox.Text = _job.Year ?? "";
        MakeBox.Text = _job.Make ?? "";
        ModelBox.Text = _job.Model ?? "";
        RegoBox.Text = _job.Rego ?? "";
        VinBox.Text = _job.Vin ?? "";
        EngineBox.Text = _job.Engine ?? "";
        CalBox.Text = _job.CalibrationId ?? "";
        // Invariant culture keeps the decimal point stable, so the value parses back in OnSave on
        // any locale.
        MassBox.Text = _job.MassKg?.ToString(CultureInfo.InvariantCulture) ?? "";
        NotesBox.Text = _job.Notes ?? "";
        Title = string.IsNullOrWhiteSpace(_job.DisplayTitle)
            ? "New job — ElreMex Desk"
            : $"{_job.DisplayTitle} — ElreMex Desk";
    }

    /// <summary>
    /// Fields are written by their shared JSON key names and trimmed, so stray spaces never reach
    /// the stored job.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        _job.Set("customer_name", CustomerBox.Text.Trim());
        _job.Set("phone", PhoneBox.Text.Trim());
        _job.Set("year", YearBox.Text.Trim());
        _job.Set("make", MakeBox.Text.Trim());
        _job.Set("model", ModelBox.Text.Trim());
        _job.Set("rego", RegoBox.Text.Trim());
        _job.Set("vin", VinBox.Text.Trim());
        _job.Set("engine", EngineBox.Text.Trim());
        _job.Set("calibration_id", CalBox.Text.Trim());
        _job.Set("notes", NotesBox.Text.Trim());
        // Blank mass clears it. Otherwise invariant parsing without group separators is tried
        // first, then the user's culture, so both "1450.5" and a local "1450,5" are accepted. An
        // unparsable value stops before anything is saved or the dialog closes.
        if (string.IsNullOrWhiteSpace(MassBox.Text))
            _job.SetMass(null);
        else if (double.TryParse(MassBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var kg)
                 || double.TryParse(MassBox.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out kg))
            _job.SetMass(kg);
        else
        {
            MessageBox.Show(this, "Mass must be a number in kilograms, or blank.",
                "Job", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _services.Jobs.Save(_job);
        // Setting DialogResult closes the dialog and reports success to ShowDialog.
        DialogResult = true;
    }
}
