/*
 * Builds the job workspace control and wires it up. It holds the per-job state the partial class
 * files share: the loaded logs and their stats, file stamps, Data-tab playback state, the PCAN
 * dirty flag and band constants. The constructor creates the live and DTC tabs, binds the job's
 * fields into the boxes, hooks load, unload and focus events, styles the plots and runs a first
 * analysis when logs are attached. Text and check changes anywhere in the control schedule a
 * debounced save. The rest fills the VIN from logs, offers a previous visit's factory ECU file and
 * handles the file pickers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorleVo.Models;
using LorleVo.Services;
using LorleVo.Services.Live;
using LorleVo.Services.Logs;
using LorleVo.Services.Overlay;

namespace LorleVo.Views
{
    public partial class JobWorkspaceWindow : UserControl
    {
        /// <summary>
        /// Services and the job record are fixed for the control's lifetime; every save writes into
        /// this one record.
        /// </summary>
        private readonly AppServices _services;
        private readonly JobRecord _job;

        /// <summary>
        /// The three comparison logs are loaded by TryAnalyse; _dataLog feeds the Data tab.
        /// </summary>
        private RoadRunLog? _factory, _modified, _verify, _dataLog;
        private PullStats? _factoryStats, _modifiedStats, _verifyStats;
        /// <summary>
        /// Last-write stamps of the three log files at the last analysis, used to skip re-parsing
        /// when nothing changed on disk.
        /// </summary>
        private DateTime _factoryStamp, _modifiedStamp, _verifyStamp;

        private int _dataIndex;
        private DataTable? _playTable;
        private int _playTick;
        private bool _playStep;
        private ScottPlot.Plottables.VerticalLine? _dataCursor;
        /// <summary>
        /// Set by PCAN edits, attach and remove; cleared only by WritePcanMeta.
        /// </summary>
        private bool _pcanDirty;

        private readonly LiveTab _live;
        private readonly DtcTab _dtc;

        private const string BandLight = "Light diesel 1500–4000";
        private const string BandHeavy = "Heavy diesel 1000–2500";
        private const string BandPetrol = "Petrol 2000–6500";
        private const string BandFull = "Full pull";
        private bool _bandReady;
        /// <summary>
        /// A VIN treated like an empty one: a log VIN may replace it and no return visit is offered
        /// for it.
        /// </summary>
        private const string PlaceholderVin = "JTEBV1LJX0B007511";

        public event Action? RequestClose;

        private Window OwnerWin => Window.GetWindow(this)!;

        // ---------- channel id helpers ----------
        private static string ChannelKey(object? o) => o switch {
            ChannelPick cp => cp.Key,
            ComboBoxItem cb => cb.Tag?.ToString() ?? cb.Content?.ToString() ?? "",
            _ => o?.ToString() ?? "",
        };
        /// <summary>
        /// The label prefers a ComboBoxItem's Content over its Tag; a plain key is looked up in the
        /// channel catalog and shown as itself when not found.
        /// </summary>
        private static string ChannelLabel(object? o) => o switch {
            ChannelPick cp => cp.Label,
            ComboBoxItem cb => cb.Content?.ToString() ?? cb.Tag?.ToString() ?? "",
            _ => ChannelCatalog.FirstOrDefault(c => c.Key == (o?.ToString() ?? ""))?.Label ?? o?.ToString() ?? "",
        };

        /// <summary>
        /// The mass text at the last successful analysis, compared by OnMassChanged.
        /// </summary>
        private string _massAnalysed = "";
        private int[] _dataRows = Array.Empty<int>();
        private List<SampleCell> _sampleRows = new();
        private string _sampleSig = "";
        private string _playSig = "";

        /// <summary>
        /// Drives Data-tab playback, one StepData call per 80 ms tick.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _play = new()
        {
            Interval = TimeSpan.FromMilliseconds(80),
        };
        /// <summary>
        /// Autosave debounce: the tick stops the timer before saving, so a burst of edits ends in
        /// one save 500 ms after the last.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autosave = new()
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        private string _pullQuality = "";
        /// <summary>
        /// The VIN a return visit was last offered for, so the hint appears once per VIN.
        /// </summary>
        private string _returnKey = "";

        public JobWorkspaceWindow(AppServices services, JobRecord? existing = null)
        {
            _services = services;
            _job = existing ?? JobRecord.NewBlank();
            // The tabs are created before InitializeComponent and bound right after it, once the
            // surfaces they fill exist.
            _live = new LiveTab(_services);
            _dtc = new DtcTab(_services);
            InitializeComponent();
            _play.Tick += (_, _) => StepData();
            _live.BindPids(LiveSurface());
            _live.RefreshInterfaces(LiveSurface());
            // Deferred to the dispatcher so road selection and the DTC lists run after
            // construction finishes; they run again on Loaded.
            Dispatcher.BeginInvoke(new Action(() => { _live.SelectRoad(LiveSurface()); _dtc.BindHistory(DtcSurface()); _dtc.BindManual(DtcSurface()); }));
            _autosave.Tick += (_, _) => { _autosave.Stop(); PersistJob(); };
            // Registered with handledEventsToo, so text and check changes still schedule a save
            // when an inner control marks the event handled.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ScheduleAutosave()), true);
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => ScheduleAutosave()), true);
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => ScheduleAutosave()), true);
            ApplyWorkshop();
            // Each step has its own try so one failure doesn't skip the rest; if the live tab's
            // disconnect throws, the J2534 service is disconnected directly.
            Unloaded += (_, _) => {
                try { LeaveJob(); } catch { }
                try { _play.Stop(); } catch { }
                try { _live.Disconnect(LiveSurface()); } catch { try { _services.J2534.Disconnect(); } catch { } }
            };
            Bind();
            _dtc.BindHistory(DtcSurface());
            _dtc.BindManual(DtcSurface());
            Loaded += (_, _) => {
                _live.SelectRoad(LiveSurface());
                _live.SetConnected(LiveSurface(), _services.J2534.Session?.Connected == true);
                ApplyWorkshop();
            };
            ResolveMissingLogs();
            OverlayCharts.Style(PlotPower, "Wheel kW (estimate)");
            OverlayCharts.Style(PlotBoost, "Boost (psi gauge)");
            OverlayCharts.Style(PlotInj, "Injection volume");
            OverlayCharts.Style(PlotEgt, "EGT B1S1");
            if (PlotData != null) OverlayCharts.Style(PlotData, "boost vs RPM");
            foreach (var p in new[] { PlotPower, PlotBoost, PlotInj, PlotEgt, PlotData })
                if (p != null)
                    p.PreviewMouseWheel += (_, e) => e.Handled = true;
            LiveStatus.Text = _services.J2534.StatusText;
            // The Activated hook reruns the log check each time the owning window regains focus,
            // so logs changed on disk while another program was in front are picked up. It is
            // attached on each Loaded event and detached on Unloaded, so there is one at a time.
            EventHandler onActivated = (_, _) => RefreshIfLogsChanged();
            Window? activatedWin = null;
            // This second Loaded handler re-resolves and re-analyses on every load, then attaches
            // the focus hook to the current owner window.
            Loaded += (_, _) => { ResolveMissingLogs(); TryAnalyse(); OfferReturnFactory(false); RefreshBench(); activatedWin = OwnerWin; if (activatedWin != null) activatedWin.Activated += onActivated; };
            Unloaded += (_, _) => { if (activatedWin != null) activatedWin.Activated -= onActivated; };
            FillOverlayBand();
            // Analyses at once when the job or the boxes name a log, so the read-out is current
            // before the control is shown.
            if (!string.IsNullOrWhiteSpace(_job.FactoryLog) || !string.IsNullOrWhiteSpace(_job.ModifiedLog)
                || !string.IsNullOrWhiteSpace(PathFromBox(FactoryLogBox)) || !string.IsNullOrWhiteSpace(PathFromBox(ModifiedLogBox)))
                TryAnalyse();
        }

        /// <summary>
        /// Stores the full path in Tag, shows only the file name, and refreshes the ECU dates,
        /// since the box may be an ECU box; a null or whitespace path clears the display.
        /// </summary>
        private void SetPathBox(TextBox? box, string? path)
        {
            if (box == null)
            {
                return;
            }

            var p = path ?? "";
            box.Tag = p;
            box.Text = string.IsNullOrWhiteSpace(p) ? "" : Path.GetFileName(p);
            box.ToolTip = string.IsNullOrWhiteSpace(p) ? null : p;
            RefreshEcuDates();
        }

        /// <summary>
        /// The last-write date of each attached ECU file, beside its box; blank when none is on disk.
        /// </summary>
        private void RefreshEcuDates()
        {
            // Dates use the local file time as day/month/year with hours and minutes; a missing
            // file gives an empty string.
            static string Dated(string path) => File.Exists(path) ? File.GetLastWriteTime(path).ToString("dd/MM/yyyy HH:mm") : "";
            if (FactoryEcuDate != null) FactoryEcuDate.Text = Dated(PathFromBox(FactoryEcuBox));
            if (ModifiedEcuDate != null) ModifiedEcuDate.Text = Dated(PathFromBox(ModifiedEcuBox));
        }

        private static string PathFromBox(TextBox? box)
        {
            if (box == null)
            {
                return "";
            }

            // Tag holds the full path set by SetPathBox; a box typed into without a Tag falls back
            // to its trimmed text.
            if (box.Tag is string s && s.Length > 0)
            {
                return s;
            }

            return box.Text?.Trim() ?? "";
        }
        /// <summary>
        /// Copies the job record into the controls before the control is loaded, so handlers that
        /// check IsLoaded ignore these fills.
        /// </summary>
        private void Bind()
        {
            StatusLine.Text = _job.DisplayTitle;
            CustomerBox.Text = _job.CustomerName;
            if (PhoneBox != null) PhoneBox.Text = _job.Phone;
            if (EmailBox != null) EmailBox.Text = _job.Email;
            VehicleBox.Text = _job.Vehicle;
            RegoBox.Text = _job.Rego;
            OdoBox.Text = _job.Odo;
            BuildDateBox.Text = _job.BuildDate;
            // The VIN is shown upper-cased whatever case the job stored.
            VinBox.Text = _job.Vin.ToUpperInvariant();
            CalBox.Text = _job.CalibrationId;
            MassBox.Text = _job.MassText;
            if (TyreBox != null)
            {
                TyreBox.Text = _job.TyrePsi;
            }

            if (GearBox != null)
            {
                GearBox.Text = _job.GearNote;
            }

            WorkBox.Text = _job.Work;
            SetPathBox(FactoryLogBox, _job.FactoryLog);
            SetPathBox(ModifiedLogBox, _job.ModifiedLog);
            if (VerifyLogBox != null)
            {
                SetPathBox(VerifyLogBox, _job.VerifyLog);
            }
            // A job with a verify log reopens with the verify kind selected.
            if (ExtraLogBox != null && !string.IsNullOrWhiteSpace(_job.VerifyLog)) ExtraLogBox.SelectedIndex = 1;
            SetPathBox(FactoryEcuBox, _job.FactoryEcu);
            SetPathBox(ModifiedEcuBox, _job.ModifiedEcu);
            if (IdTextBox != null) SetPathBox(IdTextBox, _job.IdText);
            BindPcanSlots();
            if (CustomerNotesBox != null) CustomerNotesBox.Text = _job.CustomerNotes;
            TunerNotesBox.Text = _job.Notes;
            ShowEcuWritten();
            RefreshBench();
            ShowBusHint();
            WoBox.Text = _job.WorkOrder;
            var s = _services.Settings.Load();
            // The technician falls back to the Settings technician when the job has none or its
            // value is blank.
            TechBox.Text = _job.GetString("tech") ?? s.Technician ?? "";
            if (string.IsNullOrWhiteSpace(TechBox.Text)) TechBox.Text = s.Technician;
            if (QcBox != null) QcBox.Text = _job.GetString("qc") ?? "";
            PrepByBox.Text = _job.GetString("prep_by") ?? "";
            PrepDateBox.Text = _job.GetString("prep_date") ?? "";
            PrepTimeBox.Text = _job.GetString("prep_time") ?? "";
            RegenDoneBox.Text = _job.GetString("regen_done") ?? "No";
            RegenStartBox.Text = _job.GetString("regen_start") ?? "";
            RegenEndBox.Text = _job.GetString("regen_end") ?? "";
            PmBeforeBox.Text = _job.GetString("pm_before") ?? "";
            PmAfterBox.Text = _job.GetString("pm_after") ?? "";
            EgtS1Box.Text = _job.GetString("egt_s1") ?? "";
            EgtS2Box.Text = _job.GetString("egt_s2") ?? "";
            DpfDpBox.Text = _job.GetString("dpf_dp") ?? "";
            RejuBox.Text = _job.GetString("reju") ?? "";
            RegenToolBox.Text = _job.GetString("regen_tool") ?? "Techstream + SM3";
            SignLiveBox.Text = _job.GetString("sign_live") ?? "Correct / Not correct";
            SignFnBox.Text = _job.GetString("sign_fn") ?? "Pass / Fail";
            SignRoadBox.Text = _job.GetString("sign_road") ?? "No faults / Faults present";
            SignFinalBox.Text = _job.GetString("sign_final") ?? "ALL OK / Further work required";
            // A job without a card date gets today's date in day/month/year form.
            JcDateBox.Text = _job.GetString("jc_date", "date") ?? DateTime.Now.ToString("dd/MM/yyyy");
            ToolBox.Text = _job.GetString("tool") ?? (string.IsNullOrWhiteSpace(s.DiagnosticTool) ? "Scanmatik SM3 + Techstream" : s.DiagnosticTool);
            OmitDpfBox.IsChecked = _job.GetString("dpf_omit") is "1" or "true" or "True";
            PrepDtcBox.IsChecked = Flag("prep_dtc");
            PrepSootBox.IsChecked = Flag("prep_soot");
            PrepHistBox.IsChecked = Flag("prep_hist");
            PrepAshBox.IsChecked = Flag("prep_ash");
            FileChgBox.IsChecked = Flag("file_chg");
            FileReadBox.IsChecked = Flag("file_read");
            FileFmtBox.IsChecked = Flag("file_fmt");
            FileChkBox.IsChecked = Flag("file_chk");
            FileWriteBox.IsChecked = Flag("file_write");
            FileCommBox.IsChecked = Flag("file_comm");
            FileLiveBox.IsChecked = Flag("file_live");
            RtWorkBox.IsChecked = Flag("rt_work");
            RtFaultsBox.IsChecked = Flag("rt_faults");
            RtDriveBox.IsChecked = Flag("rt_drive");
            RtScanBox.IsChecked = Flag("rt_scan");
            if (QcBox != null) QcBox.Text = _job.GetString("qc") ?? "";
            PrepByBox.Text = _job.GetString("prep_by") ?? "";
            PrepDateBox.Text = _job.GetString("prep_date") ?? "";
            PrepTimeBox.Text = _job.GetString("prep_time") ?? "";
            RegenDoneBox.Text = _job.GetString("regen_done") ?? "No";
            RegenStartBox.Text = _job.GetString("regen_start") ?? "";
            RegenEndBox.Text = _job.GetString("regen_end") ?? "";
            PmBeforeBox.Text = _job.GetString("pm_before") ?? "";
            PmAfterBox.Text = _job.GetString("pm_after") ?? "";
            EgtS1Box.Text = _job.GetString("egt_s1") ?? "";
            EgtS2Box.Text = _job.GetString("egt_s2") ?? "";
            DpfDpBox.Text = _job.GetString("dpf_dp") ?? "";
            RejuBox.Text = _job.GetString("reju") ?? "";
            RegenToolBox.Text = _job.GetString("regen_tool") ?? "Techstream + SM3";
            SignLiveBox.Text = _job.GetString("sign_live") ?? "Correct / Not correct";
            SignFnBox.Text = _job.GetString("sign_fn") ?? "Pass / Fail";
            SignRoadBox.Text = _job.GetString("sign_road") ?? "No faults / Faults present";
            SignFinalBox.Text = _job.GetString("sign_final") ?? "ALL OK / Further work required";
            // The stored stats summary is shown until the next analysis replaces it.
            PeaksLine.Text = _job.StatsSummary();
            FillPlotCombo();
            FillOverlayBand();
            RefreshPreviousVisits();
        }

        private void ApplyLogVin()
        {
            // The factory log's VIN is used first, then the modified log's.
            var fromLog = ReadLogVin(PathFromBox(FactoryLogBox)) ?? ReadLogVin(PathFromBox(ModifiedLogBox));
            if (VinHint != null)
            {
                // The hint is cleared on each call and set again below only when the VINs
                // disagree.
                VinHint.Text = "";
            }

            if (string.IsNullOrWhiteSpace(fromLog))
            {
                return;
            }

            var cur = (VinBox.Text ?? "").Trim().ToUpperInvariant();
            // An empty or placeholder VIN is replaced by the log's, and the bus hint and
            // return-visit offer follow the new VIN.
            if (cur.Length == 0 || cur == PlaceholderVin)
            {
                VinBox.Text = fromLog;
                ShowBusHint();
                OfferReturnFactory(false);
                return;
            }

            if (!string.Equals(cur, fromLog, StringComparison.OrdinalIgnoreCase) && VinHint != null)
            {
                VinHint.Text = "Log file VIN is " + fromLog + ".";
            }
        }

        /// <summary>
        /// A return visit: the newest other job for this VIN whose factory ECU file is still on
        /// disk. Without ask it is offered once per VIN in VinHint; with ask (a click on that hint)
        /// it asks, then attaches the file. Nothing is offered while this job has its own.
        /// </summary>
        private void OfferReturnFactory(bool ask)
        {
            var vin = VehicleLookup.CleanVin(VinBox.Text);
            // Skipped when there is no usable VIN or a factory ECU file is already attached.
            if (vin.Length == 0 || vin == PlaceholderVin || PathFromBox(FactoryEcuBox).Length > 0) return;
            if (!ask)
            {
                // Without ask, a VIN already offered is not offered again; a click on the hint
                // always goes through.
                if (_returnKey == vin) return;
                _returnKey = vin;
            }
            var earlier = _services.Jobs.List().FirstOrDefault(j => j.Id != _job.Id
                && VehicleLookup.CleanVin(j.Vin) == vin && File.Exists(j.FactoryEcu));
            if (earlier == null) return;
            if (!ask)
            {
                if (VinHint != null) VinHint.Text = "Return visit: the job of " + earlier.UpdatedLabel + " has this car's factory ECU file. Click here to attach it.";
                return;
            }
            if (MessageBox.Show(OwnerWin, "Attach the factory ECU file from the job of " + earlier.UpdatedLabel + "?\n\n" + earlier.FactoryEcu,
                    "Return visit", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SetPathBox(FactoryEcuBox, earlier.FactoryEcu);
            PersistJob();
        }

        private void OnReturnFactory(object sender, System.Windows.Input.MouseButtonEventArgs e) => OfferReturnFactory(true);

        /// <summary>
        /// Live, DTCs and the PCAN traces all use the car's diagnostic CAN, which the J2534 session
        /// opens as ISO 15765 at 500 kbit; the hint names it for the VIN on the job.
        /// </summary>
        private void ShowBusHint()
        {
            if (BusHint == null) return;
            var vin = VehicleLookup.CleanVin(VinBox.Text);
            BusHint.Text = vin.Length == 0 ? "" : vin + ": diagnostic CAN on OBD pins 6 and 14, ISO 15765 at 500 kbit. Live and DTCs open it; record PCAN traces on it.";
        }

        /// <summary>
        /// AutoGrab lookup by the VIN, else the rego, with the key, region and state from Settings.
        /// The title fills a blank vehicle box and shows in VinHint, as do errors.
        /// </summary>
        private async void OnVehicleLookup(object sender, RoutedEventArgs e)
        {
            try
            {
                var s = _services.Settings.Load();
                var info = await AutoGrabClient.LookupAsync(VinBox.Text, RegoBox.Text, s.AutograbKey, s.AutograbRegion, s.AutograbState);
                if (string.IsNullOrWhiteSpace(VehicleBox.Text)) VehicleBox.Text = info.Title;
                VinHint.Text = info.Title;
            }
            catch (Exception ex)
            {
                VinHint.Text = ex.Message;
            }
        }

        private static string? ReadLogVin(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                // Only the first 12 lines are read. A line that is exactly 17 letters or digits
                // after trimming and upper-casing is taken as the VIN. Read errors give null.
                foreach (var raw in File.ReadLines(path).Take(12))
                {
                    var line = (raw ?? "").Trim().ToUpperInvariant();
                    if (line.Length != 17)
                    {
                        continue;
                    }

                    if (line.All(char.IsLetterOrDigit))
                    {
                        return line;
                    }
                }
            }
            catch { return null; }

            return null;
        }

        private void OnBrowseFactory(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog keeps the old path, and the log is still re-analysed.
            SetPathBox(FactoryLogBox, Browse(PathFromBox(FactoryLogBox)));
            TryAnalyse();
        }

        private void OnBrowseModified(object sender, RoutedEventArgs e)
        {
            SetPathBox(ModifiedLogBox, Browse(PathFromBox(ModifiedLogBox)));
            TryAnalyse();
        }

        private void OnBrowseVerify(object sender, RoutedEventArgs e)
        {
            if (ExtraLogBox != null)
            {
                // The verify kind is selected first so UseVerify is true for the analysis that
                // follows.
                ExtraLogBox.SelectedIndex = 1;
            }
            SetPathBox(VerifyLogBox, Browse(PathFromBox(VerifyLogBox)));
            TryAnalyse();
        }

        private void OnExtraLogKind(object sender, SelectionChangedEventArgs e)
        {
            if (VerifyLogPanel == null || ExtraLogBox == null)
            {
                return;
            }
            // Index 1 is the verify kind; any other selection hides the verify row and its arm
            // button.
            var verifyKind = ExtraLogBox.SelectedIndex == 1;
            VerifyLogPanel.Visibility = verifyKind ? Visibility.Visible : Visibility.Collapsed;
            if (ArmVerifyBtn != null)
            {
                ArmVerifyBtn.Visibility = verifyKind ? Visibility.Visible : Visibility.Collapsed;
            }
            // Before load the selection is only laid out; the first analysis comes from the Loaded
            // handler.
            if (IsLoaded)
            {
                TryAnalyse();
            }
        }

        private bool UseVerify => ExtraLogBox?.SelectedIndex == 1;

        private void OnBrowseFactoryEcu(object sender, RoutedEventArgs e)
        {
            // ECU and ID files are only attached, not analysed; SetPathBox refreshes the ECU
            // dates.
            SetPathBox(FactoryEcuBox, BrowseFile(PathFromBox(FactoryEcuBox), "Factory ECU file", "ECU|*.bin;*.hex;*.txt;*.ecu|All|*.*"));
        }

        private void OnBrowseModifiedEcu(object sender, RoutedEventArgs e)
        {
            SetPathBox(ModifiedEcuBox, BrowseFile(PathFromBox(ModifiedEcuBox), "Modified ECU file", "ECU|*.bin;*.hex;*.txt;*.ecu|All|*.*"));
        }

        private void OnBrowseIdText(object sender, RoutedEventArgs e)
        {
            SetPathBox(IdTextBox, BrowseFile(PathFromBox(IdTextBox), "ID text file", "Text|*.txt;*.csv|All|*.*"));
        }

        private string BrowseFile(string? current, string title, string filter)
        {
            var d = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = filter, FileName = current ?? "" };
            // A cancelled dialog returns the current path, or an empty string when there was none.
            return d.ShowDialog(OwnerWin) == true ? d.FileName : current ?? "";
        }
    }
}
