/*
 * Manages the job's attached logs and the comparison overlay drawn from them. TryAnalyse is the
 * hub: it loads the factory, modified and optional verify logs, finds and summarises each pull,
 * redraws the charts, updates the peaks read-out, check counts and pull-quality banner, then
 * remembers file stamps and the analysed mass so later triggers can skip repeat work. The four
 * PCAN trace slots keep copies under the job folder's pcan subfolder. A dirty flag, set by edits
 * and attach/remove, gates StorePcanFields and WritePcanMeta. The selected overlay band sets both
 * the chart clip window and the profile the checks use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ScottPlot.WPF;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using LorleVo.Services;
using LorleVo.Services.Logs;
using LorleVo.Services.Overlay;
using LorleVo.Services.Reports;

namespace LorleVo.Views
{
    public partial class JobWorkspaceWindow : System.Windows.Controls.UserControl
    {
        void BindPcanSlots()
        {
            // A null slot box means the XAML tree isn't built yet, so nothing here can be filled.
            if (PcanKoeoBox == null) return;
            // Each slot resolves to a stored path if one still exists, else to any file in the
            // pcan folder named after the slot.
            SetPathBox(PcanKoeoBox, ExistingPcan("pcan_koeo", "koeo"));
            SetPathBox(PcanIdleBox, ExistingPcan("pcan_idle", "idle"));
            SetPathBox(PcanPullFactoryBox, ExistingPcan("pcan_pull_factory", "pull_factory"));
            SetPathBox(PcanPullModifiedBox, ExistingPcan("pcan_pull_modified", "pull_modified"));

            var bitrate = _job.GetString("pcan_bitrate");
            var channel = _job.GetString("pcan_channel");
            // The job's own values win; meta.json in the pcan folder is read only when either one
            // is blank, and a missing or unreadable file leaves the defaults below to apply.
            if (string.IsNullOrWhiteSpace(bitrate) || string.IsNullOrWhiteSpace(channel))
            {
                var folder = JobFolder(create: false);
                if (folder != null)
                {
                    var meta = Path.Combine(folder, "pcan", "meta.json");
                    if (File.Exists(meta))
                    {
                        try
                        {
                            if (JsonNode.Parse(File.ReadAllText(meta)) is JsonObject m)
                            {
                                bitrate ??= m["bitrate_kbit"]?.ToString();
                                channel ??= m["channel"]?.ToString();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            if (PcanBitrateBox != null)
                PcanBitrateBox.Text = string.IsNullOrWhiteSpace(bitrate) ? "500" : bitrate;
            if (PcanChannelBox != null)
                PcanChannelBox.Text = string.IsNullOrWhiteSpace(channel) ? "1" : channel;
        }

        void OnPcanMetaChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Bind fills these boxes before the control is loaded; ignoring those changes keeps a
            // freshly opened job from being marked dirty.
            if (!IsLoaded) return;
            _pcanDirty = true;
        }

        void OnAttachPcan(object sender, RoutedEventArgs e)
        {
            // The button's Tag names the slot ("koeo", "idle", "pull_factory" or "pull_modified");
            // any other tag maps to no box and is ignored.
            if (sender is not System.Windows.Controls.Button b || b.Tag is not string slot) return;
            var target = PcanBox(slot);
            if (target == null) return;

            var d = new OpenFileDialog
            {
                Title = "Attach PCAN trace",
                Filter = "PCAN trace|*.trc;*.asc;*.csv;*.blf"
            };
            if (d.ShowDialog(OwnerWin) != true) return;

            // An unsaved job has no file path, so JobFolder would return null; saving first gives
            // the copy somewhere to go.
            if (string.IsNullOrWhiteSpace(_job.FilePath))
                PersistJob();
            var dir = PcanDirectory(create: true);
            if (dir == null) return;

            var ext = Path.GetExtension(d.FileName);
            // A blank extension or any casing of .trc becomes ".trc", so a trace chosen as
            // "RUN.TRC" lands as "idle.trc" in the idle slot.
            if (string.IsNullOrWhiteSpace(ext) || ext.Equals(".trc", StringComparison.OrdinalIgnoreCase))
                ext = ".trc";

            var dest = Path.Combine(dir, slot + ext);
            // When the chosen file already is the slot's own copy, deleting and copying would
            // remove the source, so both steps are skipped.
            if (!string.Equals(Path.GetFullPath(d.FileName), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                // Every earlier copy for the slot goes first, whatever its extension; otherwise
                // "koeo.trc" would linger beside a new "koeo.asc" and the stem lookup in
                // ExistingPcan could return either one.
                DeleteSlotCopy(dir, slot);
                File.Copy(d.FileName, dest, overwrite: true);
            }

            SetPathBox(target, dest);
            _pcanDirty = true;
            PersistJob();
        }

        void OnRemovePcan(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button b || b.Tag is not string slot) return;
            var target = PcanBox(slot);
            if (target == null) return;

            // Without a job folder there are no copies to delete, but the slot is still cleared
            // and saved.
            var dir = PcanDirectory(create: false);
            if (dir != null)
                DeleteSlotCopy(dir, slot);

            SetPathBox(target, "");
            _pcanDirty = true;
            PersistJob();
        }

        System.Windows.Controls.TextBox PcanBox(string slot)
        {
            // Maps a slot tag to its text box; an unknown tag gives null, which the attach and
            // remove handlers treat as nothing to do.
            return slot switch
            {
                "koeo" => PcanKoeoBox,
                "idle" => PcanIdleBox,
                "pull_factory" => PcanPullFactoryBox,
                "pull_modified" => PcanPullModifiedBox,
                _ => null
            };
        }

        void StorePcanFields()
        {
            // Only runs after an edit, and must come before WritePcanMeta, which clears the dirty
            // flag this check relies on.
            if (!_pcanDirty || PcanKoeoBox == null) return;
            _job.Set("pcan_koeo", PathFromBox(PcanKoeoBox));
            _job.Set("pcan_idle", PathFromBox(PcanIdleBox));
            _job.Set("pcan_pull_factory", PathFromBox(PcanPullFactoryBox));
            _job.Set("pcan_pull_modified", PathFromBox(PcanPullModifiedBox));

            var br = PcanBitrateBox?.Text?.Trim();
            var ch = PcanChannelBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(br)) br = "500";
            if (string.IsNullOrWhiteSpace(ch)) ch = "1";
            // A numeric entry is stored as an integer and anything else as its raw text; for
            // example "250" becomes 250 while "250k" stays the string "250k". Blank entries store
            // the defaults 500 and 1.
            if (int.TryParse(br, NumberStyles.Integer, CultureInfo.InvariantCulture, out var brv))
                _job.Data["pcan_bitrate"] = brv;
            else
                _job.Set("pcan_bitrate", br);
            if (int.TryParse(ch, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cv))
                _job.Data["pcan_channel"] = cv;
            else
                _job.Set("pcan_channel", ch);
        }

        void WritePcanMeta()
        {
            // Skips the write when nothing changed; otherwise creates the pcan folder even if no
            // trace is attached, so the bitrate and channel are kept.
            if (!_pcanDirty) return;
            var dir = PcanDirectory(create: true);
            if (dir == null) return;

            var br = PcanBitrateBox?.Text?.Trim();
            var ch = PcanChannelBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(br)) br = "500";
            if (string.IsNullOrWhiteSpace(ch)) ch = "1";

            var meta = new JsonObject();
            // The same integer-or-text rule as StorePcanFields, so the job and meta.json hold
            // matching values.
            if (int.TryParse(br, NumberStyles.Integer, CultureInfo.InvariantCulture, out var brv))
                meta["bitrate_kbit"] = brv;
            else
                meta["bitrate_kbit"] = br;
            if (int.TryParse(ch, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cv))
                meta["channel"] = cv;
            else
                meta["channel"] = ch;

            File.WriteAllText(Path.Combine(dir, "meta.json"),
                meta.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Clearing the flag here ends one save cycle; the next edit or attach starts another.
            _pcanDirty = false;
        }

        /// <summary>
        /// Copies each attached trace and meta.json into a pcan folder under the given temporary
        /// directory, keeping the file names; the folder is created only when at least one file is
        /// copied.
        /// </summary>
        private void CopyPcanIntoPack(string tmp)
        {
            var destDir = Path.Combine(tmp, "pcan");
            CopySlot(PcanKoeoBox);
            CopySlot(PcanIdleBox);
            CopySlot(PcanPullFactoryBox);
            CopySlot(PcanPullModifiedBox);

            var folder = JobFolder(create: false);
            var metaSrc = folder != null ? Path.Combine(folder, "pcan", "meta.json") : null;
            if (metaSrc != null && File.Exists(metaSrc))
            {
                Directory.CreateDirectory(destDir);
                File.Copy(metaSrc, Path.Combine(destDir, "meta.json"), overwrite: true);
            }

            void CopySlot(System.Windows.Controls.TextBox box)
            {
                // PathOf prefers the full path kept in Tag over the file name shown in Text.
                var src = PathOf(box);
                if (string.IsNullOrWhiteSpace(src) || !File.Exists(src)) return;
                Directory.CreateDirectory(destDir);
                File.Copy(src, Path.Combine(destDir, Path.GetFileName(src)), overwrite: true);
            }
        }

        /// <summary>
        /// Finds a slot's trace in three steps: the stored path as it stands, then the stored path
        /// taken as relative to the job folder, then the first file in the pcan folder whose name
        /// without extension matches the stem, case-insensitively. Returns an empty string when
        /// nothing is found.
        /// </summary>
        private string ExistingPcan(string key, string stem)
        {
            var stored = _job.GetString(key);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                if (File.Exists(stored)) return stored;
                var folder = JobFolder(create: false);
                if (folder != null)
                {
                    // Both slash kinds are turned into the platform separator, so a stored
                    // "pcan/idle.trc" resolves as folder\pcan\idle.trc on Windows.
                    var combined = Path.Combine(folder, stored.Replace('/', Path.DirectorySeparatorChar)
                        .Replace('\\', Path.DirectorySeparatorChar));
                    if (File.Exists(combined)) return combined;
                }
            }

            var dir = PcanDirectory(create: false);
            if (dir == null || !Directory.Exists(dir)) return "";
            return Directory.EnumerateFiles(dir).FirstOrDefault(f =>
                       string.Equals(Path.GetFileNameWithoutExtension(f), stem,
                           StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        /// <summary>
        /// Where a job's side files live: for a file named job.json it is that file's own
        /// directory, otherwise a folder beside the file named after it, so C:\Jobs\A123.json gives
        /// C:\Jobs\A123. Null while the job has no file path; create makes the folder.
        /// </summary>
        private string? JobFolder(bool create)
        {
            if (string.IsNullOrWhiteSpace(_job.FilePath)) return null;
            var path = string.Equals(Path.GetFileName(_job.FilePath), "job.json",
                StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(_job.FilePath)!
                : Path.Combine(Path.GetDirectoryName(_job.FilePath)!,
                    Path.GetFileNameWithoutExtension(_job.FilePath));
            if (create) Directory.CreateDirectory(path);
            return path;
        }

        private string? PcanDirectory(bool create)
        {
            // Passing create through also creates the job folder, so the pcan folder can be made
            // under it.
            var job = JobFolder(create);
            if (job == null) return null;
            var dir = Path.Combine(job, "pcan");
            if (create) Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Deletes every file in dir whose name without extension equals stem, case-insensitively;
        /// a file that cannot be deleted is left and the loop continues.
        /// </summary>
        private static void DeleteSlotCopy(string dir, string stem)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                if (!string.Equals(Path.GetFileNameWithoutExtension(f), stem,
                        StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(f); } catch { }
            }
        }

        private static string PathOf(System.Windows.Controls.TextBox box)
        {
            if (box == null) return "";
            // Tag holds the full path and Text only the file name, so Tag is read first; the
            // trimmed Text is the fallback for an untagged box.
            return box.Tag is string s && s.Length > 0 ? s : (box.Text ?? "").Trim();
        }

        private static void ShowPath(System.Windows.Controls.TextBox box, string full)
        {
            if (box == null) return;
            var v = full ?? "";
            // Keeps the full path in Tag and the tooltip while showing only the file name, which
            // is the layout PathOf reads back.
            box.Tag = v;
            box.Text = v.Length == 0 ? "" : Path.GetFileName(v);
            box.ToolTip = v.Length == 0 ? null : v;
        }

        void OnOpenSaveMenu(object sender, RoutedEventArgs e)
            => OpenButtonMenu(sender, System.Windows.Controls.Primitives.PlacementMode.Top);

        void OnOpenRecordMenu(object sender, RoutedEventArgs e)
            => OpenButtonMenu(sender, System.Windows.Controls.Primitives.PlacementMode.Bottom);

        /// <summary>
        /// Opens the button's context menu anchored to the button itself: the save menu above it
        /// and the record menu below it.
        /// </summary>
        static void OpenButtonMenu(object sender, System.Windows.Controls.Primitives.PlacementMode placement)
        {
            if (sender is not System.Windows.Controls.Button b || b.ContextMenu == null) return;
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = placement;
            b.ContextMenu.IsOpen = true;
        }

        void OnSaveMenu(object sender, RoutedEventArgs e) => OnOpenSaveMenu(sender, e);

        private string Browse(string current)
        {
            var d = new OpenFileDialog
            {
                Title = "Techstream / road-run log",
                Filter = "Logs|*.csv;*.txt;*.xlsx|All|*.*",
                FileName = current
            };
            // A cancelled dialog returns the current path unchanged, so callers can set and
            // re-analyse without checking the result.
            return d.ShowDialog(OwnerWin) == true ? d.FileName : current;
        }

        void OnRealLogs(object sender, RoutedEventArgs e)
        {
            // Loads a pair of fixed-name sample logs from the sample folder and fills blank job
            // fields with sample values, then analyses.
            var exe = FindSampleFolder();
            var factory = Path.Combine(exe, "Factory Engine and ECT_DATALIST1.csv");
            var modified = Path.Combine(exe, "MOD2 Engine and ECT_DATALIST1.csv");
            if (!File.Exists(factory) || !File.Exists(modified))
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Place the two XYZ123 Engine and ECT CSVs in the samples folder.", "Logs");
                return;
            }
            SetPathBox(FactoryLogBox, factory);
            SetPathBox(ModifiedLogBox, modified);
            if (string.IsNullOrWhiteSpace(CustomerBox.Text)) CustomerBox.Text = "Jordan Sample";
            if (string.IsNullOrWhiteSpace(VehicleBox.Text)) VehicleBox.Text = "Toyota VDJ79 1VD-FTV 4.5 V8";
            if (string.IsNullOrWhiteSpace(RegoBox.Text)) RegoBox.Text = "XYZ123";
            if (string.IsNullOrWhiteSpace(VinBox.Text)) VinBox.Text = "JTEXAMPLE00000001";
            if (string.IsNullOrWhiteSpace(CalBox.Text)) CalBox.Text = "89665-60C30";
            // The mass is also replaced when it holds 3300, the value OnSample fills in, so
            // switching from the generated sample gets this pair's mass.
            if (string.IsNullOrWhiteSpace(MassBox.Text) || MassBox.Text.Trim() == "3300" || MassBox.Text.Trim() == "3300.0")
                MassBox.Text = "3000";
            if (string.IsNullOrWhiteSpace(OdoBox.Text)) OdoBox.Text = "52,337";
            if (string.IsNullOrWhiteSpace(BuildDateBox.Text)) BuildDateBox.Text = "05/2023";
            if (string.IsNullOrWhiteSpace(WorkBox.Text)) WorkBox.Text = "Modified + DPF/EGR Exhaust Solution";
            if (string.IsNullOrWhiteSpace(TunerNotesBox.Text))
                TunerNotesBox.Text = "- 4th gear wide-open-throttle road pull.\n- Factory baseline against Modified calibration and exhaust.";
            TryAnalyse();
        }

        /// <summary>
        /// Tries the app's samples folder, then one five directories above the base directory, then
        /// one under the roaming application data folder; the first that exists wins. If none
        /// exists, the base-directory path is returned anyway, so callers still get a path and find
        /// its files missing.
        /// </summary>
        private static string FindSampleFolder()
        {
            foreach (var relative in new[]
                     {
                         Path.Combine(AppContext.BaseDirectory, "samples"),
                         Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "samples"),
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                             "ElreMex Desk", "samples")
                     })
            {
                var full = Path.GetFullPath(relative);
                if (Directory.Exists(full)) return full;
            }
            return Path.Combine(AppContext.BaseDirectory, "samples");
        }

        void OnSample(object sender, RoutedEventArgs e)
        {
            var root = Path.Combine(_services.Paths.LocalDeskRoot, "samples");
            // WritePair writes the generated sample logs into the local samples folder before
            // their paths are set.
            SampleLogs.WritePair(root);
            SetPathBox(FactoryLogBox, Path.Combine(root, "Factory_Road_Run-SAMPLE.csv"));
            SetPathBox(ModifiedLogBox, Path.Combine(root, "Modified_Road_Run-SAMPLE.csv"));
            if (string.IsNullOrWhiteSpace(MassBox.Text)) MassBox.Text = "3300";
            TryAnalyse();
        }

        void OnAnalyse(object sender, RoutedEventArgs e) => TryAnalyse();

        void OnMassChanged(object sender, RoutedEventArgs e)
        {
            // _massAnalysed is set by a successful TryAnalyse, so leaving the mass box with an
            // unchanged value does no work.
            if (MassBox.Text.Trim() == _massAnalysed) return;
            // Re-analysis only pays when there is something to analyse: a log already loaded or a
            // log file on disk; the verify file counts only while the verify kind is selected.
            var hadLogs = _factory != null || _modified != null || _verify != null ||
                          File.Exists(PathFromBox(FactoryLogBox)) ||
                          File.Exists(PathFromBox(ModifiedLogBox)) ||
                          (UseVerify && File.Exists(PathFromBox(VerifyLogBox)));
            if (hadLogs)
                TryAnalyse();
        }

        /// <summary>Checks and action read from the selected overlay band.</summary>
        private string ActiveCheckProfile => CurrentBand().Profile;

        private void RefreshIfLogsChanged()
        {
            // A log whose write stamp matches the one saved after the last analysis is taken as
            // unchanged; a file appearing or vanishing also counts as a change, because a missing
            // file stamps as the default value.
            if (Stamp(PathFromBox(FactoryLogBox)) == _factoryStamp &&
                Stamp(PathFromBox(ModifiedLogBox)) == _modifiedStamp &&
                Stamp(PathFromBox(VerifyLogBox)) == _verifyStamp) return;
            TryAnalyse();
        }

        private void RememberLogStamps()
        {
            _factoryStamp = Stamp(PathFromBox(FactoryLogBox));
            _modifiedStamp = Stamp(PathFromBox(ModifiedLogBox));
            _verifyStamp = Stamp(PathFromBox(VerifyLogBox));
        }

        private static DateTime Stamp(string path)
        {
            try
            {
                // Missing, blank or unreadable paths all give the default DateTime, so they
                // compare equal to each other.
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                    ? File.GetLastWriteTimeUtc(path)
                    : default;
            }
            catch
            {
                return default;
            }
        }

        private void TryAnalyse()
        {
            try
            {
                // Runs before loading, so a VIN found in a log updates the VIN box before the
                // checks and save below.
                ApplyLogVin();

                // A path that doesn't exist clears that log instead of keeping the one loaded
                // before.
                _factory = File.Exists(PathFromBox(FactoryLogBox)) ? RoadRunLog.Load(PathFromBox(FactoryLogBox)) : null;
                _modified = File.Exists(PathFromBox(ModifiedLogBox)) ? RoadRunLog.Load(PathFromBox(ModifiedLogBox)) : null;
                _verify = UseVerify && File.Exists(PathFromBox(VerifyLogBox))
                    ? RoadRunLog.Load(PathFromBox(VerifyLogBox))
                    : null;
                // With no logs at all, stats, banner and charts are reset and the stamps recorded,
                // but nothing is saved and the analysed mass is not updated.
                if (_factory == null && _modified == null && _verify == null)
                {
                    _factoryStats = null;
                    _modifiedStats = null;
                    _verifyStats = null;
                    ShowPullQuality("", 0, 0);
                    PeaksLine.Text = "Attach a factory and/or modified Techstream log, then Analyse overlay.";
                    DrawCharts();
                    RefreshPanels();
                    RememberLogStamps();
                    return;
                }

                double mass = 0;
                // The current culture is tried first, without group separators; a zero or
                // negative result is retried with the invariant culture. For example, "3300.5" on
                // a comma-decimal system is retried the invariant way. A mass that still isn't
                // positive stays 0 and produces the prompt below.
                double.TryParse(MassBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out mass);
                if (mass <= 0) double.TryParse(MassBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out mass);

                var profile = new VehicleProfile { MassKg = mass };
                PullStats? factoryStats = null;
                PullStats? modifiedStats = null;
                PullStats? verifyStats = null;
                if (_factory != null)
                {
                    // Each log is estimated at the same mass, then its pull is detected and
                    // summarised under its label.
                    RoadLoad.Estimate(_factory, profile);
                    var (fs, fe) = RoadLoad.DetectPull(_factory);
                    factoryStats = RoadLoad.Summarise(_factory, fs, fe, "Factory");
                }
                if (_modified != null)
                {
                    RoadLoad.Estimate(_modified, profile);
                    var (ms, me) = RoadLoad.DetectPull(_modified);
                    modifiedStats = RoadLoad.Summarise(_modified, ms, me, "Modified");
                }
                // Verify pass is stored with the rest of the job and charted as
                // an additive third series, but it never feeds the delta — the
                // delta stays factory-vs-modified so nothing downstream changes.
                if (_verify != null)
                {
                    RoadLoad.Estimate(_verify, profile);
                    var (vs, ve) = RoadLoad.DetectPull(_verify);
                    verifyStats = RoadLoad.Summarise(_verify, vs, ve, "Verify");
                }

                // Charts read the loaded logs rather than the stats fields, so they can be drawn
                // before those fields are set.
                DrawCharts();
                _factoryStats = factoryStats;
                _modifiedStats = modifiedStats;
                _verifyStats = verifyStats;
                // Only the factory and modified stats are saved to the job.
                StoreStats(factoryStats, modifiedStats);

                var parts = new List<string>();
                if (mass <= 0) parts.Add("Enter vehicle mass for a power estimate.");
                if (factoryStats != null)
                    parts.Add($"Factory: {Fmt(factoryStats.PeakPowerKw)} kW  ·  {factoryStats.PeakTqNm:0} Nm  ·  {Fmt(factoryStats.PeakBoostPsi)} psi  ·  {factoryStats.RpmStart:0}–{factoryStats.RpmEnd:0} rpm");
                if (modifiedStats != null)
                    parts.Add($"Modified: {Fmt(modifiedStats.PeakPowerKw)} kW  ·  {modifiedStats.PeakTqNm:0} Nm  ·  {Fmt(modifiedStats.PeakBoostPsi)} psi  ·  {modifiedStats.RpmStart:0}–{modifiedStats.RpmEnd:0} rpm");
                if (verifyStats != null)
                    parts.Add($"Verify: {Fmt(verifyStats.PeakPowerKw)} kW  ·  {verifyStats.PeakTqNm:0} Nm  ·  {Fmt(verifyStats.PeakBoostPsi)} psi  ·  {verifyStats.RpmStart:0}–{verifyStats.RpmEnd:0} rpm");

                // Suppressed rows never count — the number must agree with the list.
                var checks = ReviewedChecks();
                // Only "alert" and "warn" levels are counted; any other level adds to neither
                // count.
                var alerts = checks.Count(c => c.Level == "alert" && !c.Ignored);
                var warns = checks.Count(c => c.Level == "warn" && !c.Ignored);
                parts.Add($"Checks: {alerts} alert, {warns} caution");

                // Flat VN actual while the target moves.
                if (VnActualFlat(_factory) || VnActualFlat(_modified) || VnActualFlat(_verify))
                    parts.Add("VN actual is flat 0 while target moves.");

                PeaksLine.Text = string.Join(Environment.NewLine, parts);

                // The pull-quality banner describes the modified pull, falling back to factory.
                var pullSource = _modified ?? _factory!;
                // With only a verify log, source and stats are both null and DescribePull returns
                // an empty string, which hides the banner.
                var pullStats = modifiedStats ?? factoryStats;
                ShowPullQuality(DescribePull(pullSource, pullStats), alerts, warns);

                // Each tab reads its own data, so the panels refresh off the
                // parse itself rather than waiting for someone to open the tab.
                RefreshPanels();

                // Data tab failures are appended to the read-out.
                try { LoadDataTab(); }
                catch (Exception dataEx)
                {
                    PeaksLine.Text = (PeaksLine.Text + "  " + dataEx.Message).Trim();
                }

                try { DrawDataPlot(); } catch { }
                // Stamps and the analysed mass are recorded only on success; after a failure the
                // next window activation will try again.
                RememberLogStamps();

                _massAnalysed = MassBox.Text.Trim();
                // Saves the job after each successful analysis.
                PersistJob();
            }
            catch (Exception ex)
            {
                // A failure from any step above, including the log load, replaces the read-out
                // with the message; charts and stats keep whatever they last held.
                PeaksLine.Text = "Log parse failed: " + ex.Message;
            }
        }

        /// <summary>
        /// LogChecks.Review of factory against modified with the band's profile and the shop's
        /// saved profiles; a row whose key is on the job's ignored list comes back Ignored.
        /// </summary>
        private List<CheckRow> ReviewedChecks()
        {
            var ignored = _job.IgnoredChecks();
            var rows = LogChecks.Review(_factory, _modified, ActiveCheckProfile, _services.Settings.Load().ShopCheckProfiles);
            foreach (var row in rows) row.Ignored = row.Key != null && ignored.Contains(row.Key);
            return rows;
        }

        /// <summary>True when VN actual reads 0 throughout while VN target moves.</summary>
        private static bool VnActualFlat(RoadRunLog? log)
        {
            // OfType drops entries that aren't doubles, such as missing samples. For example, a
            // target ranging 20 to 45 against an all-zero actual gives true, while a target that
            // moves by 1 or less gives false.
            var actual = log?["vn_actual"]?.OfType<double>().ToList();
            var target = log?["vn_target"]?.OfType<double>().ToList();
            return actual is { Count: > 0 } && target is { Count: > 0 } && actual.All(v => v == 0) && target.Max() - target.Min() > 1;
        }

        /// <summary>
        /// The pull's label, rpm span and time over the detected pull, then RoadLoad's throttle,
        /// gear and sample-rate note; "" without a pull.
        /// </summary>
        private static string DescribePull(RoadRunLog? log, PullStats? stats)
        {
            if (log == null || stats == null) return "";
            // The pull is detected again here so the quality note covers the same rows the stats
            // were built from.
            var (i0, i1) = RoadLoad.DetectPull(log);
            var quality = RoadLoad.PullQuality(log, i0, i1);
            return $"{stats.Label} pull {stats.RpmStart:0}–{stats.RpmEnd:0} rpm"
                + (stats.DurationSec is double s ? $" in {s:0.0} s" : "")
                + (quality.Length > 0 ? "  ·  " + quality : "");
        }

        /// <summary>
        /// The pull-quality banner under the peaks line, tinted as the checks rows are: alert red,
        /// caution amber, otherwise green. It is hidden when there is no pull to describe.
        /// </summary>
        private void ShowPullQuality(string text, int alerts, int warns)
        {
            // The text is kept even when the banner control is absent.
            _pullQuality = text;
            if (PullQualityLine == null) return;
            PullQualityLine.Text = text;
            PullQualityLine.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            PullQualityLine.Background = new System.Windows.Media.SolidColorBrush(alerts > 0 ? System.Windows.Media.Color.FromRgb(106, 40, 40)
                : warns > 0 ? System.Windows.Media.Color.FromRgb(90, 72, 24) : System.Windows.Media.Color.FromRgb(28, 62, 44));
        }

        // The band IS the overlay: it clips the charts and sets the profile
        // that drives checks/action.
        private OverlayBand CurrentBand()
        {
            // With no selection or an unknown label, the first band in OverlayBands is used.
            var label = OverlayBandBox?.SelectedItem as string;
            foreach (var band in OverlayBands)
                if (string.Equals(band.Label, label, StringComparison.Ordinal)) return band;
            return OverlayBands[0];
        }

        private void FillOverlayBand()
        {
            if (OverlayBandBox == null) return;
            // Lowering _bandReady makes OnOverlayBand ignore the selection set here, so loading a
            // job doesn't write the band back or save it.
            _bandReady = false;
            // Items are added only once; Bind and the constructor both call this.
            if (OverlayBandBox.Items.Count == 0)
                foreach (var b in OverlayBands) OverlayBandBox.Items.Add(b.Label);
            OverlayBandBox.SelectedItem = StoredBandLabel();
            _bandReady = true;
        }

        private string StoredBandLabel()
        {
            var stored = _job.GetString("overlay_band");
            if (OverlayBands.Any(b => string.Equals(b.Label, stored, StringComparison.Ordinal)))
                return stored;
            // Older jobs carry check_profile instead.
            var profile = _job.GetString("check_profile");
            // A stored check_profile matching the heavy-diesel profile maps to the heavy band, one
            // starting with the petrol profile name maps to the petrol band, and anything else,
            // including none, to the light band.
            if (string.Equals(profile, CheckProfiles.HeavyDiesel, StringComparison.OrdinalIgnoreCase)) return BandHeavy;
            if (profile != null && profile.StartsWith(CheckProfiles.Petrol, StringComparison.OrdinalIgnoreCase)) return BandPetrol;
            return BandLight;
        }

        private void StoreBand()
        {
            var band = CurrentBand();
            _job.Set("overlay_band", band.Label);
            // A band that doesn't clip still stores the light-diesel profile as check_profile.
            _job.Set("check_profile", band.Clip ? band.Profile : CheckProfiles.LightDiesel);
        }

        void OnOverlayBand(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores selections made while FillOverlayBand is loading the stored band.
            if (!_bandReady) return;
            // The band is stored first so RefreshPanels and the clip read the new profile, and the
            // job is saved last.
            StoreBand();
            RefreshPanels();
            ApplyBandClip();
            PersistJob();
        }

        /// <summary>Reclip the charts, and rebuild the Data tab view once it is loaded.</summary>
        private void ApplyBandClip()
        {
            var band = CurrentBand();
            OverlayCharts.RedrawIfLoaded(PlotPower, PlotBoost, PlotInj, PlotEgt,
                _factory, _modified, _verify, band.Clip, ClipBand());

            // The Data tab part runs only once the control is loaded and a data log exists.
            if (!IsLoaded || _dataLog == null || DataSlider == null) return;
            _play.Stop();
            RebuildDataRows();
            // With no rows the maximum is 0, not -1.
            var max = Math.Max(0, _dataRows.Length - 1);
            DataSlider.Maximum = max;
            _dataIndex = 0;
            // _playStep is raised only while the slider is moved back to 0, then lowered.
            _playStep = true;
            DataSlider.Value = 0;
            _playStep = false;
            ShowDataSample();
            try
            {
                OnDataPlot(this, new System.Windows.RoutedEventArgs());
            }
            catch
            {
            }
        }

        /// <summary>Rebuild the overlay charts from the cached logs.</summary>
        private void DrawCharts()
        {
            OverlayCharts.DrawCharts(PlotPower, PlotBoost, PlotInj, PlotEgt,
                _factory, _modified, _verify, CurrentBand().Clip, ClipBand());
        }

        private CheckProfiles.RpmWindow ClipBand()
        {
            // The clip window comes from the active band's profile.
            return CheckProfiles.ClipWindow(ActiveCheckProfile, null);
        }

        void OnOverlayHover(object sender, System.Windows.Input.MouseEventArgs e) =>
            OverlayCharts.Hover(sender, e, _factory, _modified, _verify, OverlayReadout);

        private void ResolveMissingLogs()
        {
            // Each log box gets its path back unchanged if the file exists, or a same-named file
            // from a samples folder if one is found.
            SetPathBox(FactoryLogBox, ResolveLog(PathFromBox(FactoryLogBox)));
            SetPathBox(ModifiedLogBox, ResolveLog(PathFromBox(ModifiedLogBox)));
        }

        /// <summary>
        /// For a stored path whose file is missing, looks for a file of the same name in the sample
        /// folders in order; for example, a missing D:\old\Factory.csv is replaced by
        /// samples\Factory.csv if that exists. Otherwise the original path comes back, blank paths
        /// included.
        /// </summary>
        private string ResolveLog(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            if (File.Exists(path)) return path;
            var name = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(name)) return path;
            foreach (var dir in new[] { FindSampleFolder(), Path.Combine(_services.Paths.LocalDeskRoot, "samples"), Path.Combine(AppContext.BaseDirectory, "samples") })
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            return path;
        }

        /// <summary>
        /// One decimal in the current culture, so 123.456 shows as "123.5"; a missing value shows
        /// as a dash.
        /// </summary>
        private static string Fmt(double? v) => v.HasValue ? v.Value.ToString("0.0") : "—";

        /// <summary>Overlay analysis of the attached factory and modified logs at the entered mass.</summary>
        private OverlaySession CurrentOverlay()
        {
            double mass = 0;
            // Uses the same current-then-invariant mass parse as TryAnalyse, so both read the box
            // the same way.
            double.TryParse(MassBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out mass);
            if (mass <= 0) double.TryParse(MassBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out mass);
            return OverlaySession.Analyse(PathFromBox(FactoryLogBox), PathFromBox(ModifiedLogBox), mass);
        }
    }
}
