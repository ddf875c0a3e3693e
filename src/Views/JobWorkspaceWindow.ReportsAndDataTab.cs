/*
 * Handles the job workspace's report export, the saving of form fields into the job, the close
 * paths, the checks grid, and the Data tab that steps through a road log. PrintPdf and PersistJob
 * both run CollectFields first, so each report or save uses the text currently on screen. On the
 * Data tab, LoadDataTab picks the log into _dataLog and lists its channels. RebuildDataRows then
 * fills _dataRows with the log rows to show, and _dataIndex is a position inside _dataRows.
 * ShowDataSample, UpdatePlayTable and MoveDataCursor all read that shared position. OnDataPlot
 * must create _dataCursor before MoveDataCursor can place it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ScottPlot;
using ScottPlot.Plottables;
using LorleVo.Services;
using LorleVo.Services.Logs;
using LorleVo.Services.Overlay;
using LorleVo.Services.Reports;
namespace LorleVo.Views;

public partial class JobWorkspaceWindow : UserControl
{
  /// <summary>
  /// Exports one PDF: the customer sheet when customer is true, otherwise the calibration sheet. A
  /// cancelled save dialog or a declined tyre-pressure prompt returns with nothing written. Any
  /// exception, including one from the writer, is reported by its base exception's message.
  /// </summary>
  private void PrintPdf(bool customer)
  {
    try
    {
      CollectFields();
      if (customer && !ConfirmCustomerSheet("Print the customer report anyway?"))
        return;
      OverlaySession overlay = CurrentOverlay();
      // The registration names the file, and the job id is used when the registration is empty;
      // for example, customer with rego "ABC123" gives "Customer_Report-ABC123.pdf".
      string fileName = customer ? "Customer_Report-" + (_job.Rego.Length > 0 ? _job.Rego : _job.Id) + ".pdf" : "Calibration_Report-" + (_job.Rego.Length > 0 ? _job.Rego : _job.Id) + ".pdf";
      string? path = AskPdfPath(customer ? "Save customer report" : "Save calibration report", fileName);
      if (path == null)
        return;
      if (customer)
        DeskReports.WriteCustomer(_job, overlay, path);
      else
        DeskReports.WriteCalibration(_job, overlay, path);
      // The job is saved only after the writer returns; a throw from the writer jumps to the
      // catch, so nothing is persisted.
      PersistJob();
      MessageBox.Show(Window.GetWindow(this), "Saved to:\n" + path, customer ? "Customer report" : "Calibration report", MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }
    catch (Exception ex)
    {
      MessageBox.Show(Window.GetWindow(this), ex.GetBaseException().Message, "PDF", MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }
  }

  private void OnCustomerReport(object sender, RoutedEventArgs e) => this.PrintPdf(true);

  private void OnCalibrationReport(object sender, RoutedEventArgs e) => this.PrintPdf(false);

  /// <summary>The chosen save path for a PDF, or null when the dialog is cancelled.</summary>
  private string? AskPdfPath(string title, string fileName)
  {
    Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { Title = title, Filter = "PDF|*.pdf", FileName = fileName };
    // ShowDialog returns a nullable bool, and only an explicit true yields a path; false and null
    // both mean cancelled.
    return dialog.ShowDialog(this.OwnerWin) == true ? dialog.FileName : null;
  }

  /// <summary>
  /// Tyre pressure is printed on the customer sheet, so a blank one asks first; true means go on.
  /// </summary>
  private bool ConfirmCustomerSheet(string question)
  {
    // A whitespace-only pressure counts as blank, so the prompt appears.
    if (!string.IsNullOrWhiteSpace(this._job.TyrePsi))
      return true;
    return MessageBox.Show(this.OwnerWin, "Tyre pressure is empty, and the customer sheet prints it.\n\n" + question, "Customer report", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
  }

  /// <summary>
  /// Copies the form into the job. Customer, odometer and calibration id are each written under two
  /// keys, so a reader of either key gets the same text. Boxes that may be absent are null-checked,
  /// and when one is missing its stored value is left as it was. The log and ECU boxes go through
  /// PathFromBox rather than a plain Trim.
  /// </summary>
  private void CollectFields()
  {
    this.StoreBand();
    this._job.Set("customer", this.CustomerBox.Text.Trim());
    this._job.Set("customer_name", this.CustomerBox.Text.Trim());
    if (this.PhoneBox != null)
      this._job.Set("phone", this.PhoneBox.Text.Trim());
    if (this.EmailBox != null)
      this._job.Set("email", this.EmailBox.Text.Trim());
    if (this.TyreBox != null)
      this._job.Set("tyre_psi", this.TyreBox.Text.Trim());
    if (this.GearBox != null)
      this._job.Set("gear_note", this.GearBox.Text.Trim());
    this._job.Set("vehicle", this.VehicleBox.Text.Trim());
    this._job.Set("rego", this.RegoBox.Text.Trim());
    this._job.Set("odo", this.OdoBox.Text.Trim());
    this._job.Set("odometer", this.OdoBox.Text.Trim());
    this._job.Set("build_date", this.BuildDateBox.Text.Trim());
    this._job.Set("vin", this.VinBox.Text.Trim());
    this._job.Set("cal_id", this.CalBox.Text.Trim());
    this._job.Set("calibration_id", this.CalBox.Text.Trim());
    this._job.Set("work", this.WorkBox.Text.Trim());
    this._job.Set("factory_path", PathFromBox(this.FactoryLogBox));
    this._job.Set("tuned_path", PathFromBox(this.ModifiedLogBox));
    if (this.VerifyLogBox != null)
      this._job.Set("mid_path", PathFromBox(this.VerifyLogBox));
    this._job.Set("factory_ecu", PathFromBox(this.FactoryEcuBox));
    this._job.Set("modified_ecu", PathFromBox(this.ModifiedEcuBox));
    if (this.IdTextBox != null)
      this._job.Set("id_text", PathFromBox(this.IdTextBox));
    if (this.CustomerNotesBox != null)
      this._job.Set("customer_notes", this.CustomerNotesBox.Text.Trim());
    this._job.Set("notes", this.TunerNotesBox.Text.Trim());
    // The PCAN fields and the manual DTC grid are saved last, after the job keys above.
    this.StorePcanFields();
    this._dtc.SaveManual(this.DtcSurface());
  }

  private void ScheduleAutosave()
  {
    // Calls made before the control has loaded are ignored.
    if (!this.IsLoaded)
      return;
    // Stopping before starting restarts _autosave, so each call begins its wait again.
    this._autosave.Stop();
    this._autosave.Start();
  }

  private void LeaveJob()
  {
    // Autosave is stopped first so it cannot run again once the job is being left.
    this._autosave.Stop();
    try
    {
      // Pending edits in the manual DTC grid are committed, cell then row, so typed values reach
      // the items before PersistJob reads them. A failed commit is ignored so the save still runs.
      this.ManualDtcList.CommitEdit(DataGridEditingUnit.Cell, true);
      this.ManualDtcList.CommitEdit(DataGridEditingUnit.Row, true);
    }
    catch
    {
    }
    this.PersistJob();
  }

  private void PersistJob()
  {
    try
    {
      // Any exception in this block, except one from CollectJobCard, which is swallowed, ends in
      // the "not saved" message.
      this.CollectFields();
      try
      {
        this.CollectJobCard();
      }
      catch
      {
      }
      // A blank mass clears the stored mass to null.
      if (string.IsNullOrWhiteSpace(this.MassBox.Text))
      {
        this._job.SetMass(null);
      }
      else
      {
        double mass;
        // The invariant culture, without group separators, is tried first, so its reading wins.
        // The current culture is used only when that parse fails. An unparsable entry leaves the
        // stored mass unchanged.
        if (double.TryParse(this.MassBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out mass) || double.TryParse(this.MassBox.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out mass))
          this._job.SetMass(mass);
      }
      // A blank status, or the em-dash placeholder, is stored as "in progress".
      if (string.IsNullOrWhiteSpace(this._job.Status) || this._job.Status == "—")
        this._job.Set("status", "in progress");
      this._services.Jobs.Save(this._job);
      this.WritePcanMeta();
    }
    catch (Exception ex)
    {
      MessageBox.Show(Window.GetWindow(this), "The job was not saved:\n" + ex.Message, "Save job", MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }
  }

  private bool Flag(string key)
  {
    string? value = this._job.GetString(key);
    // Only "1", "true" and "True" count as set; "TRUE", "yes" or a missing key give false.
    return value == "1" || value == "true" || value == "True";
  }

  private void OnOpenPullMenu(object sender, RoutedEventArgs e)
  {
    // Opens the button's own context menu below it, on an ordinary click; a button without a menu
    // does nothing.
    if (!(sender is Button button) || button.ContextMenu == null)
      return;
    button.ContextMenu.PlacementTarget = button;
    button.ContextMenu.Placement = PlacementMode.Bottom;
    button.ContextMenu.IsOpen = true;
  }

  private void OnCloseJob(object sender, RoutedEventArgs e)
  {
    this.LeaveJob();
    this.RequestClose?.Invoke();
  }

  private void OnWorkspaceClosed(object sender, EventArgs e)
  {
    // Teardown runs in a fixed order: playback stops, then the live connection closes. Each step
    // swallows its own errors so the next step still runs.
    try
    {
      this._play.Stop();
    }
    catch
    {
    }
    try
    {
      this._live.Disconnect(this.LiveSurface());
    }
    catch
    {
      // When the live disconnect throws, the J2534 service is disconnected directly instead; a
      // second failure is ignored.
      try
      {
        this._services.J2534.Disconnect();
      }
      catch
      {
      }
    }
  }

  private void OnDeskClose(object sender, RoutedEventArgs e)
  {
    // Saves, tears down playback and the connection, then asks the host to close; OnBackToDesk
    // runs the same three steps, while OnCloseJob skips the teardown.
    this.LeaveJob();
    this.OnWorkspaceClosed(sender, e);
    this.RequestClose?.Invoke();
  }

  private void OnCheckRow(object sender, DataGridRowEventArgs e)
  {
    if (!(e.Row.Item is CheckRow check))
      return;
    // Only the exact spellings listed are coloured, so "Warn" or "Ok" fall to transparent; red
    // marks alerts, amber warnings and green ok.
    e.Row.Background = check.Level switch
    {
      "alert" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(106, 40, 40)),
      "ALERT" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(106, 40, 40)),
      "warn" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 72, 24)),
      "WARN" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 72, 24)),
      "WARNING" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 72, 24)),
      "ok" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 62, 44)),
      "OK" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 62, 44)),
      _ => System.Windows.Media.Brushes.Transparent
    };
  }

  /// <summary>
  /// The Ignore tick in a checks row: the row's key joins or leaves the job's ignored checks, and
  /// the panels are run again.
  /// </summary>
  private void OnIgnoreCheck(object sender, RoutedEventArgs e)
  {
    // A row with no key cannot be stored as ignored, so the tick is dropped.
    if (!(sender is CheckBox box) || !(box.DataContext is CheckRow row) || row.Key == null)
      return;
    row.Ignored = box.IsChecked == true;
    // The ignored set is read, changed and written back whole. Adding a key already present, or
    // removing an absent one, leaves the set unchanged.
    HashSet<string> ignored = this._job.IgnoredChecks();
    if (row.Ignored)
      ignored.Add(row.Key);
    else
      ignored.Remove(row.Key);
    this._job.SetIgnoredChecks(ignored);
    // The panels run again before the save, so the ignored state is on screen even if the save
    // fails.
    this.RefreshPanels();
    this.PersistJob();
  }

  private void OnBackToDesk(object sender, RoutedEventArgs e)
  {
    this.LeaveJob();
    this.OnWorkspaceClosed(sender, e);
    this.RequestClose?.Invoke();
  }

  private void SelectDataChannels(params string[] keys)
  {
    if (this.DataChannels == null)
      return;
    HashSet<string> want = new HashSet<string>(keys);
    try
    {
      // Extended mode lets several channels be selected at once.
      this.DataChannels.SelectionMode = SelectionMode.Extended;
      this.DataChannels.SelectedItems.Clear();
      foreach (object item in this.DataChannels.Items)
      {
        // Keys with no listed channel are skipped.
        if (item is ChannelPick pick && want.Contains(pick.Key))
          this.DataChannels.SelectedItems.Add(pick);
      }
    }
    catch
    {
      // When multi-select fails, only the first listed channel whose key matches is selected.
      this.DataChannels.SelectedItem = this.DataChannels.Items.OfType<ChannelPick>().FirstOrDefault(p => want.Contains(p.Key));
    }
  }

  private void OnDataChannelsChanged(object sender, SelectionChangedEventArgs e)
  {
    // Selection changes before a log is loaded are ignored.
    if (this._dataLog == null)
      return;
    this.ShowDataSample();
  }

  private void OnDataLogChanged(object sender, SelectionChangedEventArgs e)
  {
    // Log-box changes during initial loading are ignored.
    if (!this.IsLoaded)
      return;
    this.LoadDataTab();
  }

  private void OnDataLoad(object sender, RoutedEventArgs e) => this.LoadDataTab();

  /// <summary>The log in DataLogBox slot i: 0 factory, 1 modified, 2 verify.</summary>
  private RoadRunLog? LogAt(int i) => i switch
  {
    0 => this._factory,
    1 => this._modified,
    2 => this._verify,
    _ => null
  };

  private void LoadDataTab()
  {
    if (this.DataLogBox == null || this.DataChannels == null)
      return;
    // No selection is read as slot 0, the factory log.
    int i = this.DataLogBox.SelectedIndex < 0 ? 0 : this.DataLogBox.SelectedIndex;
    if (this.LogAt(i) == null)
    {
      // An empty slot falls back to the first loaded log, in the order modified, verify, factory.
      // For example, slot 0 with no factory log but a modified log moves the box to 1 and returns
      // at once. With no logs at all, fallback is -1 and the empty-state text below is shown.
      int fallback = this._modified != null ? 1 : (this._verify != null ? 2 : (this._factory != null ? 0 : -1));
      if (fallback >= 0 && fallback != i)
      {
        this.DataLogBox.SelectedIndex = fallback;
        return;
      }
    }
    // The log is read from the box's current index, not from i.
    this._dataLog = this.LogAt(this.DataLogBox.SelectedIndex);
    this.DataChannels.Items.Clear();
    if (this._dataLog == null)
    {
      this.DataPosLine.Text = this.DataLogBox.SelectedIndex switch
      {
        1 => "No modified log on this job.",
        2 => "Choose Verify pull under Extra log, then attach a file.",
        _ => "No factory log on this job."
      };
      // The signatures and cached rows are cleared so the next loaded log rebuilds both grids from
      // scratch.
      this._sampleSig = "";
      this._playSig = "";
      this._playTable = null;
      this._dataRows = Array.Empty<int>();
      this._sampleRows.Clear();
      if (this.DataSampleGrid != null)
        this.DataSampleGrid.ItemsSource = null;
      this.DataTable.ItemsSource = null;
    }
    else
    {
      // Only catalog channels that the log actually carries are listed, in catalog order.
      foreach (ChannelPick c in ChannelCatalog)
      {
        if (this._dataLog[c.Key] != null)
          this.DataChannels.Items.Add(c);
      }
      if (this.DataChannels.Items.Count > 0)
      {
        // Road-pull channels start ticked and selected; every other listed channel starts off.
        foreach (ChannelPick pick in this.DataChannels.Items.OfType<ChannelPick>())
          pick.IsOn = RoadPullChannels.Contains(pick.Key);
        this.SelectDataChannels(RoadPullChannels);
      }
      this.RebuildDataRows();
      // The slider runs over positions in _dataRows; an empty row list gives a maximum of 0.
      this.DataSlider.Maximum = Math.Max(0, this._dataRows.Length - 1);
      this._dataIndex = 0;
      this.DataSlider.Value = 0.0;
      this.ShowDataSample();
      // Boost is the default plot channel when none has been chosen.
      if (this.DataPlotChannel != null && this.DataPlotChannel.SelectedIndex < 0)
        this.DataPlotChannel.SelectedItem = ChannelCatalog.FirstOrDefault(c => c.Key == "boost");
      this.OnDataPlot(this, new RoutedEventArgs());
    }
  }

  private void OnDataPlay(object sender, RoutedEventArgs e)
  {
    if (this._dataLog == null)
      this.LoadDataTab();
    if (this._dataLog == null || this._dataRows.Length == 0)
      return;
    // At or past the last row, playback rewinds to the first row. _playStep is true only while the
    // slider value is set here.
    if (this._dataIndex >= this._dataRows.Length - 1)
    {
      this._dataIndex = 0;
      this._playStep = true;
      this.DataSlider.Value = 0.0;
      this._playStep = false;
    }
    this._play.Start();
  }

  private void OnDataStop(object sender, RoutedEventArgs e) => this._play.Stop();

  private void OnDataSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
  {
    this._dataIndex = (int) Math.Round(this.DataSlider.Value);
    this.ShowDataSample();
  }

  private void StepData()
  {
    // Playback stops when there is no log or no row to show.
    if (this._dataLog == null || this._dataRows.Length == 0)
    {
      this._play.Stop();
    }
    else
    {
      ++this._dataIndex;
      // On passing the end, the index is held on the last row and playback stops, so that row is
      // still shown once.
      if (this._dataIndex >= this._dataRows.Length)
      {
        this._dataIndex = this._dataRows.Length - 1;
        this._play.Stop();
      }
      // _playTick counts steps; ShowDataSample reads its parity to skip every other table refresh.
      ++this._playTick;
      this._playStep = true;
      this.DataSlider.Value = this._dataIndex;
      this._playStep = false;
    }
  }

  private void ShowDataSample()
  {
    if (this._dataLog == null || this.DataChannels == null)
      return;
    if (this._dataRows.Length == 0)
    {
      this.DataPosLine.Text = "Sample 0 / 0";
    }
    else
    {
      // The index is clamped because a slider seek or a rebuilt row list can leave it out of
      // range.
      int position = Math.Clamp(this._dataIndex, 0, this._dataRows.Length - 1);
      int row = this._dataRows[position];
      if (this.CurrentBand().Clip)
      {
        CheckProfiles.RpmWindow w = this.ClipBand();
        // With clipping on, the header also shows the rpm window; for example, position 0 of 120
        // rows in 2000–4000 gives "Sample 1 / 120  ·  2000–4000 rpm".
        this.DataPosLine.Text = "Sample " + (position + 1).ToString() + " / " + this._dataRows.Length.ToString() + "  ·  " + w.Low.ToString(CultureInfo.InvariantCulture) + "–" + w.High.ToString(CultureInfo.InvariantCulture) + " rpm";
      }
      else
        this.DataPosLine.Text = $"Sample {position + 1} / {this._dataRows.Length}";
      List<string> keys = this.SampleKeys();
      // The newline-joined key list acts as a signature: the sample grid is rebuilt only when the
      // keys change or the grid's source was replaced, and otherwise its cells are updated in
      // place.
      string sig = string.Join("\n", keys);
      if (this.DataSampleGrid != null)
      {
        if (sig != this._sampleSig || this.DataSampleGrid.ItemsSource != this._sampleRows)
        {
          this._sampleSig = sig;
          this._sampleRows = keys.Select(key => new SampleCell(ChannelLabel(key), "—")).ToList();
          this.DataSampleGrid.ItemsSource = this._sampleRows;
        }
      }
      for (int k = 0; k < keys.Count && k < this._sampleRows.Count; ++k)
        this._sampleRows[k].Value = SampleText(this._dataLog, keys[k], row);
      this.MoveDataCursor();
      // During playback, odd ticks with unchanged keys skip the table refresh, so the 15-row table
      // redraws on every second step.
      if (this._playStep && this._playTick % 2 == 1 && sig == this._playSig)
        return;
      this.UpdatePlayTable(keys, sig, position);
    }
  }

  /// <summary>
  /// Returns the keys to show: the selected channels, or the first eight listed when none is
  /// selected. Rpm and speed move to the front and duplicates are dropped; for example, selected
  /// boost, rpm, iat gives rpm, boost, iat.
  /// </summary>
  private List<string> SampleKeys()
  {
    List<string> source;
    try
    {
      source = this.DataChannels.SelectedItems.Cast<object>().Select(ChannelKey).Where(k => k.Length > 0).ToList();
    }
    catch
    {
      // The fallback reads the single selected item when SelectedItems cannot be enumerated.
      string key = ChannelKey(this.DataChannels.SelectedItem);
      if (key == null || key.Length <= 0)
        source = new List<string>();
      else
        source = new List<string>() { key };
    }
    if (source.Count == 0)
      source = this.DataChannels.Items.Cast<object>().Select(ChannelKey).Take(8).ToList();
    List<string> keys = new List<string>();
    foreach (string key in new[] { "rpm", "speed" })
    {
      if (source.Contains(key))
        keys.Add(key);
    }
    foreach (string key in source)
    {
      if (!keys.Contains(key))
        keys.Add(key);
    }
    return keys;
  }

  /// <summary>
  /// Keeps a 15-row window of the log around position i. Columns are rebuilt only when the key
  /// signature changes, and rows are added or removed to match min(15, count).
  /// </summary>
  private void UpdatePlayTable(List<string> keys, string sig, int i)
  {
    if (this._dataLog == null)
      return;
    if (this._playTable == null || sig != this._playSig)
    {
      this._playSig = sig;
      this._playTable = new System.Data.DataTable();
      this._playTable.Columns.Add("Sample");
      foreach (string key in keys)
        this._playTable.Columns.Add(ChannelLabel(key));
      this.BindPlayColumns(keys);
      this.DataTable.ItemsSource = this._playTable.DefaultView;
    }
    int count = this._dataRows.Length;
    int rows = Math.Min(15, count);
    if (this._playTable.Rows.Count != rows)
    {
      while (this._playTable.Rows.Count < rows)
        this._playTable.Rows.Add(this._playTable.NewRow());
      while (this._playTable.Rows.Count > rows)
        this._playTable.Rows.RemoveAt(this._playTable.Rows.Count - 1);
    }
    if (rows == 0)
      return;
    // The window starts seven rows before i, clamped to the ends. With 100 rows: i 50 gives rows
    // 43–57, i 3 gives 0–14, and i 98 gives 85–99.
    int first = Math.Max(0, Math.Min(i - 7, count - rows));
    // This is the last row index in the window. It stays inside _dataRows because first is at most
    // count - rows.
    int last = first + rows - 1;
    for (int position = first; position <= last; ++position)
    {
      int row = this._dataRows[position];
      DataRow dataRow = this._playTable.Rows[position - first];
      // The Sample column holds the log row index, not the position in _dataRows, so clipped rows
      // show gaps.
      dataRow[0] = row.ToString();
      for (int k = 0; k < keys.Count; ++k)
        dataRow[k + 1] = Cell(this._dataLog, keys[k], row);
    }
  }

  private void RebuildDataRows()
  {
    // A missing or empty log leaves no rows.
    if (this._dataLog == null || this._dataLog.Count == 0)
    {
      this._dataRows = Array.Empty<int>();
    }
    else
    {
      // Without clipping, every row of the log is shown, in order.
      if (!this.CurrentBand().Clip)
      {
        int[] dataRows = new int[this._dataLog.Count];
        for (int index = 0; index < dataRows.Length; ++index)
          dataRows[index] = index;
        this._dataRows = dataRows;
      }
      else
      {
        double?[]? rpms = this._dataLog["rpm"];
        CheckProfiles.RpmWindow rpmWindow = this.ClipBand();
        List<int> rows = new List<int>();
        for (int index = 0; index < this._dataLog.Count; ++index)
        {
          // A row whose rpm is missing, or lies past the end of the rpm array, is left out when
          // clipping. For example, rpm 1800, 2500, null, 3900 in a 2000–4000 window keeps rows 1
          // and 3.
          double? rpm = rpms == null || index >= rpms.Length ? null : rpms[index];
          if (rpm.HasValue && rpmWindow.Contains(rpm.Value))
            rows.Add(index);
        }
        this._dataRows = rows.ToArray();
      }
    }
  }

  private void BindPlayColumns(List<string> keys)
  {
    // Columns are built by hand, and the source is detached first so clearing the columns does not
    // rebind the old table.
    this.DataTable.AutoGenerateColumns = false;
    this.DataTable.ItemsSource = null;
    this.DataTable.FrozenColumnCount = 0;
    this.DataTable.Columns.Clear();
    this.AddPlayColumn("Sample");
    foreach (string key in keys)
      this.AddPlayColumn(ChannelLabel(key));
    // The Sample column is frozen, plus rpm and speed when present; SampleKeys puts those two
    // first, so rpm, speed, boost freezes three columns.
    int frozen = 1;
    if (keys.Contains("rpm"))
      ++frozen;
    if (keys.Contains("speed"))
      ++frozen;
    this.DataTable.FrozenColumnCount = Math.Min(frozen, this.DataTable.Columns.Count);
  }

  private void AddPlayColumn(string name)
  {
    double width = this.PlayColumnWidth(name);
    // The binding path "[name]" indexes each DataRowView by column name. Each column's minimum and
    // starting width are the measured header width, so headers never wrap or trim.
    this.DataTable.Columns.Add(new DataGridTextColumn()
    {
      Header = new TextBlock()
      {
        Text = name,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.None
      },
      Binding = new System.Windows.Data.Binding("[" + name + "]"),
      MinWidth = width,
      Width = new DataGridLength(width),
      IsReadOnly = true
    });
  }

  /// <summary>
  /// Measures the header in 13-point semibold Segoe UI at the control's DPI, then adds 36 for
  /// padding and rounds up. DPI 1.0 is used when the lookup throws.
  /// </summary>
  private double PlayColumnWidth(string name)
  {
    double pixelsPerDip = 1.0;
    try
    {
      pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    }
    catch
    {
      pixelsPerDip = 1.0;
    }
    return Math.Ceiling(new System.Windows.Media.FormattedText(name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 13.0, System.Windows.Media.Brushes.White, pixelsPerDip).Width + 36.0);
  }

  private static string SampleText(RoadRunLog log, string key, int i)
  {
    double?[] values = log[key];
    // A missing channel, or a row past its array, shows an em dash.
    double? value = values == null || i >= values.Length ? null : values[i];
    if (!value.HasValue)
      return "—";
    string unit;
    // A unit is appended by channel; keys not listed get no unit.
    switch (key)
    {
      case "rpm":
        unit = " rpm";
        break;
      case "speed":
        unit = " km/h";
        break;
      case "boost":
        unit = " psi";
        break;
      case "map":
      case "atm":
      case "rail":
        unit = " kPa";
        break;
      case "egt":
      case "iat":
      case "coolant":
        unit = " °C";
        break;
      default:
        unit = "";
        break;
    }
    return FormatCell(key, value.Value) + unit;
  }

  private static string Cell(RoadRunLog log, string key, int i)
  {
    double?[] values = log[key];
    // Missing values show an em dash, as in SampleText.
    if (values == null || i >= values.Length || !values[i].HasValue)
      return "—";
    double value = values[i].Value;
    switch (key)
    {
      case "rpm":
      case "map":
      case "atm":
      case "egt":
      case "rail":
      case "fuel_press":
      case "egt_b1s2":
        // Whole-number channels use en-AU grouping with no decimals, so 3456.7 becomes "3,457".
        // Other channels use one decimal in the current culture.
        return value.ToString("N0", CultureInfo.GetCultureInfo("en-AU"));
      default:
        return value.ToString("0.0");
    }
  }

  /// <summary>
  /// Redraws the plot without an event source.
  /// </summary>
  private void DrawDataPlot() => this.OnDataPlot(this, new RoutedEventArgs());

  /// <summary>
  /// Plots one channel against rpm. With no channel chosen, boost is plotted. Fewer than two points
  /// leaves no series and a null cursor, so MoveDataCursor does nothing.
  /// </summary>
  private void OnDataPlot(object sender, RoutedEventArgs e)
  {
    if (this._dataLog == null || this.PlotData == null)
      return;
    string key = ChannelKey(this.DataPlotChannel.SelectedItem);
    if (string.IsNullOrWhiteSpace(key))
      key = "boost";
    ChannelPick? pick = ChannelCatalog.FirstOrDefault(c => c.Key == key);
    string title = pick?.Label ?? key;
    OverlayCharts.Style(this.PlotData, title + " vs RPM");
    bool clip = this.CurrentBand().Clip;
    int fromIndex;
    int toIndex;
    // Without clipping, only the pull that DetectPull finds is plotted; with clipping, the whole
    // log is taken and then filtered to the rpm window.
    if (!clip)
    {
      (fromIndex, toIndex) = RoadLoad.DetectPull(this._dataLog);
    }
    else
    {
      toIndex = this._dataLog.Count - 1;
      fromIndex = 0;
    }
    List<(double, double)> points = RoadLoad.VsRpm(this._dataLog, key, fromIndex, toIndex);
    // When VsRpm gives fewer than two points, the raw pairs over the same range are used instead.
    if (points.Count < 2)
      points = RoadLoad.RawVsRpm(this._dataLog, key, fromIndex, toIndex);
    if (clip)
    {
      CheckProfiles.RpmWindow w = this.ClipBand();
      points = points.Where(pt => w.Contains(pt.Item1)).ToList();
    }
    if (points.Count < 2)
    {
      this._dataCursor = null;
    }
    else
    {
      Scatter plottable = this.PlotData.Plot.Add.Scatter(points.Select(pt => pt.Item1).ToArray(), points.Select(pt => pt.Item2).ToArray());
      plottable.Color = ScottPlot.Color.FromHex("#2A6FBF");
      plottable.MarkerSize = 0.0f;
      plottable.LineWidth = 1.6f;
      // The cursor line starts hidden at 0 until MoveDataCursor places it.
      this._dataCursor = this.PlotData.Plot.Add.VerticalLine(0.0);
      this._dataCursor.IsVisible = false;
      this._dataCursor.LineStyle.Width = 1.6f;
      this._dataCursor.LineStyle.Color = ScottPlot.Color.FromHex("#F2C14E");
      Plot plot = this.PlotData.Plot;
      plot.Axes.AutoScale();
      this.ApplyDataPlotX(plot);
      this.MoveDataCursor();
    }
  }

  private void ApplyDataPlotX(Plot plot)
  {
    // With clipping, the x axis runs from the window's low end to ClipDisplayHi, computed across
    // all three logs so each one gets the same scale.
    if (this.CurrentBand().Clip)
    {
      CheckProfiles.RpmWindow scale = this.ClipBand();
      int hi = OverlayCharts.ClipDisplayHi(scale, new RoadRunLog[3]
      {
        this._factory,
        this._modified,
        this._verify
      });
      OverlayCharts.ApplyRpmScale(plot, true, scale, hi);
      plot.Axes.SetLimitsX(scale.Low, hi);
    }
    else
    {
      double?[] values = this._dataLog?["rpm"];
      double? min = null;
      double? max = null;
      if (values != null)
      {
        foreach (double? rpm in values)
        {
          if (rpm.HasValue)
          {
            min = !min.HasValue ? rpm : Math.Min(min.Value, rpm.Value);
            max = !max.HasValue ? rpm : Math.Max(max.Value, rpm.Value);
          }
        }
      }
      if (!min.HasValue || !max.HasValue)
      {
        // With no rpm values at all, no x limits are set, so the earlier autoscale stands.
        OverlayCharts.ApplyRpmScale(plot, false, new CheckProfiles.RpmWindow(), 0);
      }
      else
      {
        // Without clipping, the axis spans the log's rpm range with a pad of 2% or 25 rpm,
        // whichever is larger. For example, 1500–4500 gives a span of 3000, a pad of 60, and
        // limits 1440–4560.
        double span = Math.Max(1.0, max.Value - min.Value);
        double pad = Math.Max(25.0, span * 0.02);
        OverlayCharts.ApplyRpmScale(plot, false, new CheckProfiles.RpmWindow(), 0);
        plot.Axes.SetLimitsX(min.Value - pad, max.Value + pad);
      }
    }
  }

  private void MoveDataCursor()
  {
    if (this._dataCursor == null || this._dataLog == null || this.PlotData == null || this._dataRows.Length == 0)
      return;
    // The cursor sits at the rpm of the current row; a row without rpm hides it.
    int row = this._dataRows[Math.Clamp(this._dataIndex, 0, this._dataRows.Length - 1)];
    double?[]? rpm = this._dataLog["rpm"];
    if (rpm != null && row < rpm.Length && rpm[row].HasValue)
    {
      this._dataCursor.IsVisible = true;
      this._dataCursor.X = rpm[row].Value;
    }
    else
      this._dataCursor.IsVisible = false;
    // Refresh redraws the plot so the cursor change is shown.
    this.PlotData.Refresh();
  }
}
