/*
 * Gathers the job card's form controls into the job's key-value data and hands controls and
 * callbacks to the live-data and DTC controllers. It also keeps the manual DTC grid and the saved
 * job in step, and exports the job as a PDF card or a zip pack. Each live or DTC button handler
 * builds a fresh LiveSurface or DtcSurface and passes it to _live or _dtc. Several of those
 * handlers do nothing unless the WorkshopLive setting is on. Manual DTC edits, adds and removals
 * go through the dispatcher, so PersistJob runs after the grid has finished its own work. Both
 * pack handlers call OnSave before writing, and WriteJobPack stages files in a temporary folder,
 * zips it and then tries to delete the folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorleVo.Models;
using LorleVo.Services;
using LorleVo.Services.Logs;
using LorleVo.Services.Overlay;
using LorleVo.Services.Reports;
using LorleVo.Services.Live;
using LorleVo.Services.Dtc;
using Microsoft.Win32;

namespace LorleVo.Views;

/// <summary>The job workspace: job card, live data and DTCs, job packs and the overlay graphs.</summary>
public partial class JobWorkspaceWindow : UserControl
    {
        /// <summary>
        /// Copies the job card controls into _job as trimmed strings, with checkboxes stored as the
        /// literal text "true" or "false". Controls guarded by a null check are skipped when
        /// absent, so this method leaves any earlier value under those keys untouched.
        /// </summary>
        private void CollectJobCard()
        {
            _job.Set("wo", WoBox.Text.Trim());
            _job.Set("tech", TechBox.Text.Trim());
            if (QcBox != null) _job.Set("qc", QcBox.Text.Trim());
            _job.Set("jc_date", JcDateBox.Text.Trim());
            _job.Set("tool", ToolBox.Text.Trim());
            // An unchecked box and an indeterminate (null) box both store "false", because only
            // IsChecked == true yields "true".
            _job.Set("dpf_omit", OmitDpfBox.IsChecked == true ? "true" : "false");
            _job.Set("prep_dtc", PrepDtcBox.IsChecked == true ? "true" : "false");
            _job.Set("prep_soot", PrepSootBox.IsChecked == true ? "true" : "false");
            _job.Set("prep_hist", PrepHistBox.IsChecked == true ? "true" : "false");
            _job.Set("prep_ash", PrepAshBox.IsChecked == true ? "true" : "false");
            // FileChgBox uses the null-conditional operator, so a missing box still writes
            // "false", whereas the boxes guarded by an if write nothing at all.
            _job.Set("file_chg", FileChgBox?.IsChecked == true ? "true" : "false");
            _job.Set("file_read", FileReadBox.IsChecked == true ? "true" : "false");
            _job.Set("file_fmt", FileFmtBox.IsChecked == true ? "true" : "false");
            _job.Set("file_chk", FileChkBox.IsChecked == true ? "true" : "false");
            _job.Set("file_write", FileWriteBox.IsChecked == true ? "true" : "false");
            _job.Set("file_comm", FileCommBox.IsChecked == true ? "true" : "false");
            _job.Set("file_live", FileLiveBox.IsChecked == true ? "true" : "false");
            _job.Set("rt_work", RtWorkBox.IsChecked == true ? "true" : "false");
            _job.Set("rt_faults", RtFaultsBox.IsChecked == true ? "true" : "false");
            _job.Set("rt_drive", RtDriveBox.IsChecked == true ? "true" : "false");
            _job.Set("rt_scan", RtScanBox.IsChecked == true ? "true" : "false");
            if (QcBox != null) _job.Set("qc", QcBox.Text.Trim());
            if (SignLiveBox != null) _job.Set("sign_live", SignLiveBox.Text.Trim());
            if (SignFnBox != null) _job.Set("sign_fn", SignFnBox.Text.Trim());
            if (SignRoadBox != null) _job.Set("sign_road", SignRoadBox.Text.Trim());
            if (SignFinalBox != null) _job.Set("sign_final", SignFinalBox.Text.Trim());
            if (RegenDoneBox != null) _job.Set("regen_done", RegenDoneBox.Text.Trim());
            if (RegenToolBox != null) _job.Set("regen_tool", RegenToolBox.Text.Trim());
            if (PmBeforeBox != null) _job.Set("pm_before", PmBeforeBox.Text.Trim());
            if (PmAfterBox != null) _job.Set("pm_after", PmAfterBox.Text.Trim());
            if (EgtS1Box != null) _job.Set("egt_s1", EgtS1Box.Text.Trim());
            if (EgtS2Box != null) _job.Set("egt_s2", EgtS2Box.Text.Trim());
            if (RegenStartBox != null) _job.Set("regen_start", RegenStartBox.Text.Trim());
            if (RegenEndBox != null) _job.Set("regen_end", RegenEndBox.Text.Trim());
            if (DpfDpBox != null) _job.Set("dpf_dp", DpfDpBox.Text.Trim());
            if (RejuBox != null) _job.Set("reju", RejuBox.Text.Trim());
            if (PrepByBox != null) _job.Set("prep_by", PrepByBox.Text.Trim());
            if (PrepDateBox != null) _job.Set("prep_date", PrepDateBox.Text.Trim());
            if (PrepTimeBox != null) _job.Set("prep_time", PrepTimeBox.Text.Trim());
            // The card date is written under both "jc_date" and "date", so the two keys hold the
            // same trimmed text.
            _job.Set("date", JcDateBox.Text.Trim());
        }

        /// <summary>
        /// Fields and card values are gathered before the file name is built, so the rego and job
        /// data match what is on screen. A cancelled dialog returns without writing, and any
        /// exception from gathering or writing is shown as a warning instead of escaping the
        /// handler.
        /// </summary>
        private void OnJobCardPdf(object sender, RoutedEventArgs e)
        {
            try
            {
                CollectFields();
                CollectJobCard();
                // Example: a rego of "ABC123" gives "Job_Card-ABC123.pdf", and an empty rego falls
                // back to the job id.
                var file = "Job_Card-" + (_job.Rego.Length > 0 ? _job.Rego : _job.Id) + ".pdf";
                var path = AskPdfPath("Save job card", file);
                if (path == null) return;
                DeskJobCard.Write(_job, path);
                MessageBox.Show(Window.GetWindow(this), "Saved to:\n" + path, "Job card", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Job card", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Replaces the whole "stats" object, holding the factory and tuned peaks side by side,
        /// rather than merging into any earlier one.
        /// </summary>
        private void StoreStats(PullStats fs, PullStats ms)
        {
            _job.Data["stats"] = new JsonObject { ["factory"] = PullPeaksJson(fs), ["tuned"] = PullPeaksJson(ms) };
        }
        /// <summary>
        /// A new bundle is built on each call, so the live controller always gets the current
        /// controls and job. PcanList is left null. SetPath and Analyse let the controller fill a
        /// log path box and rerun analysis without reaching into this window.
        /// </summary>
        private LiveSurface LiveSurface()
        {
            return new LiveSurface
            {
                InterfaceBox = LiveInterfaceBox, Status = LiveStatus, PidList = LivePidList, PcanList = null,
                ValueList = LiveValueList, ConnectBtn = LiveConnectBtn, DtcConnectBtn = DtcConnectBtn,
                Frames = LiveFramesLine, HzBox = LiveHzBox, Owner = OwnerWin,
                FactoryLog = FactoryLogBox, ModifiedLog = ModifiedLogBox, VerifyLog = VerifyLogBox, ExtraLog = ExtraLogBox,
                Job = _job, SetPath = (box, p) => SetPathBox(box, p), Analyse = () => TryAnalyse()
            };
        }
        /// <summary>
        /// Follows the same pattern for the DTC controller. SaveJob lets it persist the job through
        /// the jobs service.
        /// </summary>
        private DtcSurface DtcSurface()
        {
            return new DtcSurface
            {
                Current = LiveDtcList, History = DtcHistoryList, Manual = ManualDtcList, DtcStatus = LiveDtcStatus,
                LiveStatus = LiveStatus, Owner = OwnerWin, Job = _job,
                SaveJob = () => _services.Jobs.Save(_job)
            };
        }
        /// <summary>
        /// On a committed edit of the Code column, the typed text is normalised through DtcCatalog,
        /// and a null result leaves the row as typed. Every cell edit end, including cancelled ones
        /// and other columns, still queues a save.
        /// </summary>
        private void OnManualDtcEdited(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit && e.Column.Header as string == "Code"
                && e.Row.Item is ManualDtcRow row)
            {
                // The text is read from the editor because at CellEditEnding the binding has not
                // yet pushed it into the row. It falls back to row.Code when the editor is not a
                // TextBox.
                var typed = e.EditingElement is TextBox box ? box.Text : row.Code;
                var norm = DtcCatalog.Normalise(typed);
                if (norm != null)
                {
                    // Writes the normalised form back into the editor so that the value the grid
                    // commits matches row.Code.
                    if (e.EditingElement is TextBox t && !string.Equals(t.Text, norm, StringComparison.Ordinal)) t.Text = norm;
                    var changed = !string.Equals(row.Code, norm, StringComparison.Ordinal);
                    if (changed) row.Code = norm;
                    // The description is refreshed when the code changed, or filled in when it is
                    // blank. A hand-written description on an unchanged code therefore survives.
                    if (changed || string.IsNullOrWhiteSpace(row.Description)) row.Description = DtcCatalog.Describe(norm);
                }
            }
            QueueManualDtcSave();
        }

        private void OnDtcSearch(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The code comes from whichever manual or live DTC row the clicked element is bound
            // to; any other sender gives an empty string.
            string raw = sender is FrameworkElement fe && fe.DataContext is ManualDtcRow m ? m.Code
                : sender is FrameworkElement fe2 && fe2.DataContext is LiveDtcRow l ? l.Code : "";
            var code = DtcCatalog.Normalise(raw);
            // The browser opens only when Normalise accepts the code.
            if (code == null) return;
            var query = DtcCatalog.SearchQuery(code, _job.Vehicle, _job.Engine);
            // Opens a web search in the default browser through the shell. The query is escaped so
            // spaces and symbols survive in the URL.
            Process.Start(new ProcessStartInfo("https://www.google.com/search?q=" + Uri.EscapeDataString(query)) { UseShellExecute = true });
        }

        private void OnManualDtcRow(object sender, DataGridRowEditEndingEventArgs e)
        {
            // A row commit also queues a save, so the stored job follows the grid.
            QueueManualDtcSave();
        }

        private void OnManualDtcDelete(object sender, DataGridRowEventArgs e)
        {
            // Deleting a row also queues a save.
            QueueManualDtcSave();
        }

        /// <summary>
        /// Creates the backing collection on first use, because RemoveManualDtc only acts on an
        /// ObservableCollection&lt;ManualDtcRow&gt; source. Adding a row does not persist anything
        /// by itself; the save comes when the row's edit ends.
        /// </summary>
        private void OnManualDtcAdd(object sender, RoutedEventArgs e)
        {
            var list = ManualDtcList.ItemsSource as ObservableCollection<ManualDtcRow>;
            if (list == null)
            {
                list = new ObservableCollection<ManualDtcRow>();
                ManualDtcList.ItemsSource = list;
            }

            var row = new ManualDtcRow();
            list.Add(row);
            // Deferred so the grid has built the new row's container before scrolling to it and
            // starting an edit in the first column. An InvalidOperationException from BeginEdit is
            // swallowed so the row is still added.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (ManualDtcList.Columns.Count == 0) return;
                ManualDtcList.ScrollIntoView(row);
                ManualDtcList.CurrentCell = new DataGridCellInfo(row, ManualDtcList.Columns[0]);
                try
                {
                    ManualDtcList.BeginEdit();
                }
                catch (InvalidOperationException)
                {
                }
            }));
        }

        private void OnManualDtcRemove(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var item = fe?.DataContext;
            if (item is not ManualDtcRow row)
                return;
            // Marks the click handled so the grid does not also act on it, then removes the row on
            // a later dispatcher pass.
            e.Handled = true;
            Dispatcher.BeginInvoke((Action)(() => RemoveManualDtc(row)));
        }

        private void RemoveManualDtc(ManualDtcRow row)
        {
            // Returns quietly when the source is not the expected collection or the row is already
            // gone, so a second click on the same row removes nothing.
            if (ManualDtcList.ItemsSource is not ObservableCollection<ManualDtcRow> list)
                return;
            if (!list.Contains(row))
                return;
            try
            {
                // Any open edit is cancelled first, because removing an item from a collection
                // while the grid holds an edit transaction on it throws. A refusal to cancel is
                // ignored.
                ManualDtcList.CancelEdit();
            }
            catch (InvalidOperationException)
            {
            }
            list.Remove(row);
            // The removal is persisted at once rather than queued.
            PersistJob();
        }

        private void QueueManualDtcSave()
        {
            // Defer until the editor has finished committing so we never persist a half-open cell.
            Dispatcher.BeginInvoke((Action)PersistJob);
        }

        /// <summary>
        /// Reads WorkshopLive once and applies it to the controls. When it is on, the live, PCAN
        /// and DTC controls are enabled and the preview lines are collapsed; when it is off, the
        /// controls are disabled and the preview lines are shown. The null checks let this run
        /// before those controls exist.
        /// </summary>
        public void ApplyWorkshop()
        {
            var tuner = _services.Settings.Load().WorkshopLive;
            if (LiveWorkshop != null) LiveWorkshop.IsEnabled = tuner;
            if (LivePreviewLine != null) LivePreviewLine.Visibility = tuner ? Visibility.Collapsed : Visibility.Visible;
            if (PcanWorkshop != null) PcanWorkshop.IsEnabled = tuner;
            if (PcanPreviewLine != null) PcanPreviewLine.Visibility = tuner ? Visibility.Collapsed : Visibility.Visible;
            if (DtcConnectBtn != null) DtcConnectBtn.IsEnabled = tuner;
            if (DtcReadBtn != null) DtcReadBtn.IsEnabled = tuner;
            if (DtcClearBtn != null) DtcClearBtn.IsEnabled = tuner;
        }

        // ============================ Live / Shop ===============================

        private void OnLiveToggle(object sender, RoutedEventArgs e)
        {
            // The setting is checked again at click time, so toggling does nothing while it is
            // off, whatever state the button is in.
            if (!_services.Settings.Load().WorkshopLive)
                return;
            _live.Toggle(LiveSurface());
        }

        private void OnLiveRoad(object sender, RoutedEventArgs e)
        {
            _live.SelectRoad(LiveSurface());
        }

        private void OnArmFactory(object sender, RoutedEventArgs e)
        {
            // The string passed to Arm is the only difference between the factory, modified and
            // verify handlers.
            _live.Arm(LiveSurface(), "factory");
        }

        private void OnArmModified(object sender, RoutedEventArgs e)
        {
            _live.Arm(LiveSurface(), "modified");
        }

        private void OnArmVerify(object sender, RoutedEventArgs e)
        {
            _live.Arm(LiveSurface(), "verify");
        }

        private void OnCancelPull(object sender, RoutedEventArgs e)
        {
            _live.Cancel(LiveSurface());
        }

        private void OnSnap15(object sender, RoutedEventArgs e)
        {
            // The number passed to Start, 15, 30 or 60, is the only difference between the three
            // snapshot handlers.
            _live.Start(LiveSurface(), 15);
        }

        private void OnSnap30(object sender, RoutedEventArgs e)
        {
            _live.Start(LiveSurface(), 30);
        }

        private void OnSnap60(object sender, RoutedEventArgs e)
        {
            _live.Start(LiveSurface(), 60);
        }

        private void OnStopSnapshot(object sender, RoutedEventArgs e)
        {
            // Passes true to Stop, unlike any other call here.
            _live.Stop(LiveSurface(), true);
        }

        private void OnProbePids(object sender, RoutedEventArgs e)
        {
            // The clicked button is passed along, or null when the sender is not a Button.
            _live.ProbePids(LiveSurface(), sender as Button);
        }

        private void OnProbeRailDid(object sender, RoutedEventArgs e)
        {
            _live.ProbeRailDid(LiveSurface(), sender as Button);
        }

        // ============================ DTCs (shop) ===============================

        private void OnLiveReadDtcs(object sender, RoutedEventArgs e)
        {
            // Reading and clearing DTCs both need WorkshopLive, checked again at click time.
            if (!_services.Settings.Load().WorkshopLive)
                return;
            _dtc.Read(DtcSurface(), sender as Button);
        }

        private void OnLiveClearDtcs(object sender, RoutedEventArgs e)
        {
            if (!_services.Settings.Load().WorkshopLive)
                return;
            _dtc.Clear(DtcSurface(), sender as Button);
        }

        private void OnImportPack(object sender, RoutedEventArgs e)
        {
            OnImportJobPack(sender, e);
        }

        /// <summary>
        /// Saves first, then stamps the status, the completion time (to the minute) and the
        /// ecu_written date (day only) from the local clock. It saves again so these stamps are
        /// stored, then raises RequestClose when it has a subscriber.
        /// </summary>
        private void OnCompleteJob(object sender, RoutedEventArgs e)
        {
            OnSave(sender, e);
            _job.Set("status", "completed");
            _job.Set("completed", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            _job.Set("ecu_written", DateTime.Now.ToString("yyyy-MM-dd"));
            ShowEcuWritten();
            _services.Jobs.Save(_job);
            LiveStatus.Text = "Job marked completed.";
            RequestClose?.Invoke();
        }

        /// <summary>The date Complete job stored as ecu_written, shown by the ECU files.</summary>
        private void ShowEcuWritten()
        {
            var written = _job.GetString("ecu_written");
            // A blank value clears the line instead of showing a bare "ECU written " prefix.
            if (EcuWrittenLine != null) EcuWrittenLine.Text = string.IsNullOrWhiteSpace(written) ? "" : "ECU written " + written;
        }

        private void OnImportJobPack(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "ElreMex JobPack",
                Filter = "JobPack zip|*.zip|All|*.*"
            };
            // Pre-selects the bundled sample pack when the app folder's samples directory holds
            // it.
            var sample = Path.Combine(AppContext.BaseDirectory, "samples", "JobPack_1IEN526.zip");
            if (File.Exists(sample))
                dlg.FileName = sample;
            if (dlg.ShowDialog(OwnerWin) != true)
                return;
            try
            {
                // Each imported key overwrites the matching key in the current job, and keys the
                // pack lacks are kept. Afterwards the form, the DTC history and manual lists, and
                // the log paths are rebound, and analysis is rerun.
                var imported = _services.Jobs.ImportPack(dlg.FileName);
                foreach (var kv in imported.Data)
                    _job.Data[kv.Key] = kv.Value?.DeepClone();
                Bind();
                _dtc.BindHistory(DtcSurface());
                _dtc.BindManual(DtcSurface());
                SetPathBox(FactoryLogBox, imported.FactoryLog);
                SetPathBox(ModifiedLogBox, imported.ModifiedLog);
                TryAnalyse();
                MessageBox.Show(OwnerWin, "Imported " + imported.DisplayTitle, "JobPack");
            }
            catch (Exception ex)
            {
                MessageBox.Show(OwnerWin, ex.Message, "JobPack", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Save the current job as a zip and mail it to support — job, logs, ECU files, graphs, reports and the last crash.</summary>
        private void OnHelpPack(object sender, RoutedEventArgs e)
        {
            // Saves the job, then builds a timestamped name such as
            // HelpPack_<rego>_yyyyMMdd_HHmmss.zip and writes the pack with the crash file. If
            // WriteJobPack fails it has already shown the error, so this method just stops. If the
            // mail fails, the zip stays on disk and the user is told.
            OnSave(sender, e);
            var rego = _job.Rego.Length > 0 ? _job.Rego : _job.Id;
            var dlg = new SaveFileDialog
            {
                Title = "Save help pack for ElreMex",
                Filter = "Job pack|*.zip",
                FileName = "HelpPack_" + rego + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip"
            };
            if (dlg.ShowDialog(OwnerWin) != true) return;
            if (!WriteJobPack(dlg.FileName, includeCrash: true)) return;
            try
            {
                SupportMail.Send(dlg.FileName, "ElreMex Desk 3.0.0 job pack", "Complete job pack for assessment, including the last crash when one has been recorded.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(OwnerWin, "The zip was saved, but mail did not open.\n" + ex.Message, "Help", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // HasLast is read again here, after the pack is written.
            var crashLine = CrashLog.HasLast ? "The last crash is inside the zip." : "No crash has been recorded on this PC yet. The zip says so.";
            MessageBox.Show(OwnerWin,
                "Help pack saved:\n" + dlg.FileName + "\n\n" + crashLine
                + "\n\nA mail window should open to support@desk.example.\nAttach that zip if it is not already on the message.",
                "Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Example: a rego of "AB 12/C" with customer "fleet yard" gives
        /// "AB_12_C_Fleet_&lt;yyyyMMdd&gt;.zip", and with no customer it gives
        /// "AB_12_C_&lt;yyyyMMdd&gt;.zip".
        /// </summary>
        private string JobPackFileName()
        {
            var rego = FileToken(_job.Rego.Length > 0 ? _job.Rego : _job.Id);
            // When both the rego and the id sanitise to nothing, the name starts with "Job".
            if (rego.Length == 0) rego = "Job";
            var customer = NameToken(_job.CustomerName);
            var date = DateTime.Now.ToString("yyyyMMdd");
            var name = customer.Length == 0 ? rego + "_" + date : rego + "_" + customer + "_" + date;
            return name + ".zip";
        }

        /// <summary>
        /// Replaces characters that are invalid in file names with underscores, does the same for
        /// spaces, and trims underscores from both ends. A null input becomes "". Example: " x/y "
        /// trims to "x/y", which becomes "x_y".
        /// </summary>
        private static string FileToken(string? raw)
        {
            var s = (raw ?? "").Trim();
            foreach (var bad in Path.GetInvalidFileNameChars()) s = s.Replace(bad, '_');
            return s.Replace(' ', '_').Trim('_');
        }

        // The customer's first name for the file, capitalised.
        private static string NameToken(string? raw)
        {
            // Underscores are turned back into spaces so the split sees separate words, and a null
            // separator splits on any whitespace.
            var words = FileToken(raw).Replace('_', ' ')
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var first = words.FirstOrDefault() ?? "";
            if (first.Length == 0) return "";
            // A one-letter name is upper-cased. Longer names get a capital first letter and a
            // lower-case rest, so "fLEET" becomes "Fleet".
            return first.Length == 1 ? first.ToUpperInvariant()
                : char.ToUpperInvariant(first[0]) + first[1..].ToLowerInvariant();
        }

        /// <summary>
        /// Writes no crash file, and the confirmation appears only when writing succeeds.
        /// </summary>
        private void OnSaveJobPack(object sender, RoutedEventArgs e)
        {
            OnSave(sender, e);
            var dlg = new SaveFileDialog
            {
                Title = "Save Job Pack",
                Filter = "Job pack|*.zip",
                FileName = JobPackFileName()
            };
            if (dlg.ShowDialog(OwnerWin) != true)
                return;
            if (WriteJobPack(dlg.FileName, includeCrash: false))
                MessageBox.Show(OwnerWin, "Job pack saved:\n" + dlg.FileName, "Save Job Pack");
        }

        /// <summary>Write this job — card, PIDs/fields, PCAN, logs, ECU files, graphs, checks, optionally last crash —
        /// as a zip. Shared by Save Job Pack (shop) and help (assessment).</summary>
        private bool WriteJobPack(string zipPath, bool includeCrash)
        {
            // The staging folder uses the first 8 hex digits of a new GUID so separate packs do
            // not share a folder. The finally block deletes it whether the zip was made or not,
            // and ignores any error from the delete.
            var staging = Path.Combine(Path.GetTempPath(), "LorleVo-pack-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                // Subfolders are created up front so every later copy has a target directory.
                Directory.CreateDirectory(Path.Combine(staging, "logs"));
                Directory.CreateDirectory(Path.Combine(staging, "ecu"));
                Directory.CreateDirectory(Path.Combine(staging, "overlay"));
                Directory.CreateDirectory(Path.Combine(staging, "faults"));
                // job.json holds the whole Data object, indented.
                File.WriteAllText(Path.Combine(staging, "job.json"), _job.Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                CopyFileIfPresent(PathFromBox(FactoryLogBox), Path.Combine(staging, "logs", "factory.csv"));
                CopyFileIfPresent(PathFromBox(ModifiedLogBox), Path.Combine(staging, "logs", "modified.csv"));
                // The verify log is stored as mid.csv.
                CopyFileIfPresent(PathFromBox(VerifyLogBox), Path.Combine(staging, "logs", "mid.csv"));
                // ECU files are renamed factory and modified but keep the extension of the file
                // chosen in each box.
                CopyFileIfPresent(PathFromBox(FactoryEcuBox), Path.Combine(staging, "ecu", "factory" + Path.GetExtension(PathFromBox(FactoryEcuBox))));
                CopyFileIfPresent(PathFromBox(ModifiedEcuBox), Path.Combine(staging, "ecu", "modified" + Path.GetExtension(PathFromBox(ModifiedEcuBox))));
                if (IdTextBox != null) CopyFileIfPresent(PathFromBox(IdTextBox), Path.Combine(staging, "id.txt"));
                CopyPcanIntoPack(staging);
                // Graphs as PNGs so they attach anywhere.
                try
                {
                    // Each graph is exported at 900x500. Export errors are swallowed so a graph
                    // that cannot render does not stop the pack, and PNGs written before a failure
                    // stay in it.
                    PlotPower.Plot.SavePng(Path.Combine(staging, "overlay", "power.png"), 900, 500);
                    PlotBoost.Plot.SavePng(Path.Combine(staging, "overlay", "boost.png"), 900, 500);
                    PlotInj.Plot.SavePng(Path.Combine(staging, "overlay", "injection.png"), 900, 500);
                    PlotEgt.Plot.SavePng(Path.Combine(staging, "overlay", "egt.png"), 900, 500);
                }
                catch { }
                // Also packs any overlay image saved beside the job file as "<job file
                // name>-overlay.png".
                var folder = Path.GetDirectoryName(_job.FilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    var saved = Path.Combine(folder, Path.GetFileNameWithoutExtension(_job.FilePath) + "-overlay.png");
                    if (File.Exists(saved)) File.Copy(saved, Path.Combine(staging, "overlay", Path.GetFileName(saved)), overwrite: true);
                }
                var reports = Path.Combine(staging, "reports");
                Directory.CreateDirectory(reports);
                // The overlay is taken once so both reports use the same data. Each PDF is
                // best-effort, and a failure only leaves that file out.
                var overlayNow = CurrentOverlay();
                try { DeskReports.WriteCustomer(_job, overlayNow, Path.Combine(reports, "Customer_Report.pdf")); } catch { }
                try { DeskReports.WriteCalibration(_job, overlayNow, Path.Combine(reports, "Calibration_Report.pdf")); } catch { }
                try { DeskJobCard.Write(_job, Path.Combine(reports, "Job_Card.pdf")); } catch { }
                // Each check becomes one tab-separated line of level, title and detail, reviewed
                // against the current factory and modified logs.
                var lines = LogChecks.Review(_factory, _modified, ActiveCheckProfile, null).Select(c => c.DisplayLevel + "\t" + c.Title + "\t" + c.Detail);
                File.WriteAllLines(Path.Combine(staging, "faults", "checks.txt"), lines);
                if (includeCrash)
                {
                    var support = Path.Combine(staging, "support");
                    Directory.CreateDirectory(support);
                    if (CrashLog.HasLast)
                        File.Copy(CrashLog.LastPath, Path.Combine(support, "last-crash.txt"), overwrite: true);
                    else
                        File.WriteAllText(Path.Combine(support, "last-crash.txt"), "No crash has been recorded on this PC yet.");
                }
                // An existing zip is deleted first because CreateFromDirectory throws when the
                // destination file exists.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                System.IO.Compression.ZipFile.CreateFromDirectory(staging, zipPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while staging or zipping is shown to the user and reported as false,
                // so callers skip their own follow-up.
                MessageBox.Show(OwnerWin, ex.Message, "Job pack", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally { try { Directory.Delete(staging, true); } catch { } }
        }
    }
