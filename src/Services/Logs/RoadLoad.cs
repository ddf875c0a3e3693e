/*
 * Estimates wheel power, wheel torque and acceleration from a logged road pull using a road-load
 * force balance. It also finds the pull window inside a log and reduces that window to per-rpm
 * curves, peak statistics, a quality description and fuelling warnings. Estimate reads the speed,
 * time and rpm channels and writes power_kw_wh, torque_nm_wh and, when it gets past its input
 * check, accel_ms2 back into log.Channels. It must therefore run before VsRpm, RawVsRpm or
 * Summarise look up those channels. DetectPull yields the inclusive index range that the other
 * public methods take as their window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVo.Services.Logs;

/// <summary>Per-pull vehicle road-load estimate.</summary>
public static class RoadLoad
{
    /// <summary>
    /// Treats speed as km/h, converts it to m/s, smooths it, differentiates it against time for
    /// acceleration, then multiplies inertia, rolling and aero force by speed to get power.
    /// </summary>
    public static void Estimate(RoadRunLog log, VehicleProfile profile)
    {
        int n = log.Count;
        double?[]? spd = log["speed"];
        double?[]? t = log["time"];
        double?[]? rpm = log["rpm"];
        // Both arrays are allocated before the input check, so even the early return writes
        // full-length, all-null channels that later lookups can find.
        var pkw = new double?[n];
        var trq = new double?[n];
        // Without speed or time, with non-positive mass or with fewer than two samples no estimate
        // is made, and accel_ms2 is not written.
        if (spd is null || t is null || profile.MassKg <= 0 || n < 2)
        {
            log.Channels["power_kw_wh"] = pkw;
            log.Channels["torque_nm_wh"] = trq;
            return;
        }

        // Missing speed becomes NaN so NanMax and NanMin can skip it.
        var s = new double[n];
        for (int i = 0; i < n; i++) s[i] = spd[i] ?? double.NaN;

        double? smax = NanMax(s);
        double? smin = NanMin(s);
        // A peak between 0.15 and 2.8 with at least 0.08 of spread is read as speed stored at one
        // hundredth scale and multiplied by 100, so a peak of 1.2 becomes 120.
        if (smax is >= 0.15 and <= 2.8 && (smax - smin ?? 0) >= 0.08)
        {
            for (int i = 0; i < n; i++) if (!double.IsNaN(s[i])) s[i] *= 100.0;
            smax = NanMax(s);
            smin = NanMin(s);
        }
        // Missing speed samples are bridged like missing times, so no NaN reaches the smoothing.
        if (smax is not null) s = InterpolateBoth(s);

        // Missing times become NaN; if no time exists at all, a synthetic 0.15 s spacing is used
        // instead.
        var tarr = new double[n];
        bool anyTime = false;
        for (int i = 0; i < n; i++) { tarr[i] = t[i] ?? double.NaN; if (!double.IsNaN(tarr[i])) anyTime = true; }
        if (!anyTime) for (int i = 0; i < n; i++) tarr[i] = i * 0.15;
        var dts = DiffPrepend(tarr);
        // The nominal step is the median of plausible steps between 0.04 and 2.5 s, which excludes
        // the leading 0, repeated stamps and long gaps; with none, 0.15 s is assumed.
        var posT = dts.Where(d => d > 0.04 && d < 2.5).ToList();
        double dt = posT.Count > 0 ? Median(posT) : 0.15;
        if (double.IsNaN(dt) || dt <= 0) dt = 0.15;

        double spdRange = smax.GetValueOrDefault() - smin.GetValueOrDefault();
        double tRange = NanMax(tarr).GetValueOrDefault() - NanMin(tarr).GetValueOrDefault();
        // When speed clearly changes (range of 20 or more) but the time axis spans under 1.5 s or
        // over 240 s, or steps exceed 2 s, the time axis is discarded for a uniform 0.15 s grid.
        if (spdRange >= 20 && (tRange < 1.5 || tRange > 240 || dt > 2))
        {
            for (int i = 0; i < n; i++) tarr[i] = i * 0.15;
            dts = Enumerable.Repeat(0.15, n).ToArray();
            dt = 0.15;
        }

        var speedMs = s.Select(k => k / 3.6).ToArray();
        // The window covers about 1.2 s: dt 0.15 gives 8, which is made odd as 9. Because dt is
        // floored at 0.08, the window never exceeds 15 samples, and OddWin keeps it at least 5.
        int win = OddWin(1.2 / Math.Max(dt, 0.08));
        // Two box passes give a triangular-weighted average; tti fills missing times so Gradient
        // receives no NaN.
        var sm = Smooth(Smooth(speedMs, win), win);
        var tti = InterpolateBoth(tarr);
        var accel = Gradient(sm, tti);
        // Acceleration is smoothed again and clamped to ±3.5 m/s² so derivative spikes cannot
        // dominate the force term.
        accel = Smooth(accel, win);
        for (int i = 0; i < n; i++) accel[i] = Math.Clamp(accel[i], -3.5, 3.5);

        var pw = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Force in newtons; e.g. 2000 kg, 1 m/s², Crr 0.01, air density 1.2, CdA 0.8 and 20
            // m/s give 2000 + 196.2 + 192 = 2388.2 N.
            pw[i] = profile.MassKg * accel[i]
                    + profile.Crr * profile.MassKg * 9.81
                    + 0.5 * profile.AirDensity * profile.Cda * sm[i] * sm[i];
            // Force times speed gives watts (2388.2 N × 20 m/s = 47764 W); negative power during
            // deceleration is clipped to zero.
            pw[i] = Math.Max(0, pw[i] * sm[i]);
        }
        int win2 = OddWin(0.8 / Math.Max(dt, 0.08));
        // The median pass removes isolated spikes before the box average, over about 0.8 s; the
        // result is clipped at zero again.
        pw = Smooth(MedianFilter(pw, win2), win2);
        for (int i = 0; i < n; i++) pw[i] = Math.Max(0, pw[i]);

        for (int i = 0; i < n; i++)
        {
            pkw[i] = pw[i] / 1000.0;
            double? r = rpm?[i];
            // Torque is P·60/(2π·rpm), e.g. 47764 W at 3000 rpm gives about 152 Nm; it stays null
            // when rpm is missing or not above 400.
            trq[i] = r is > 400 ? pw[i] * 60.0 / (2.0 * Math.PI * r.Value) : null;
        }
        log.Channels["power_kw_wh"] = pkw;
        log.Channels["torque_nm_wh"] = trq;
        log.Channels["accel_ms2"] = accel.Select(x => (double?)x).ToArray();
    }

    /// <summary>
    /// Tries three searches in order, each only if the previous scored nothing. The first is the
    /// best 4 s run of high throttle, speed and rpm; the second is the same without throttle but
    /// with fuelling. The last is the window of steepest speed rise. Logs under 10 samples return
    /// the whole range.
    /// </summary>
    public static (int I0, int I1) DetectPull(RoadRunLog log)
    {
        int n = log.Count;
        if (n < 10) return (0, Math.Max(0, n - 1));
        var spd = log["speed"];
        var rpm = log["rpm"];
        var tps = log["tps"];
        var inj = log["inj_vol"];
        var t = log["time"];

        var spds = new double[n];
        // Missing speed counts as 0, so it fails the speed test and splits runs; a 5-sample
        // average damps noise.
        for (int i = 0; i < n; i++) spds[i] = spd?[i] ?? 0;
        var spdS = Smooth(spds, 5);

        int nTps = 0;
        if (tps is not null) for (int i = 0; i < n; i++) if (tps[i] is not null) nTps++;
        // Throttle is trusted only when more than 30% of samples have it; otherwise throttleOk
        // passes every row.
        bool useTps = tps is not null && nTps > n * 0.3;

        Func<int, bool> throttleOk = k => !useTps || tps![k] is >= 70;
        Func<int, bool> speedOk = k => spdS[k] > 20;
        Func<int, bool> rpmOk = k => rpm is null || rpm[k] > 800;
        // Prefers injection volume of at least 15, then throttle of at least 20, and otherwise
        // accepts the row.
        Func<int, bool> fuelOk = k =>
        {
            if (inj?[k] is not null) return inj![k] is >= 15;
            if (useTps && tps![k] is not null) return tps![k] is >= 20;
            return true;
        };

        var best = LongestRun(n, t, spdS, k => throttleOk(k) && speedOk(k) && rpmOk(k), 4.0, true);
        int i0 = best.I0, i1 = best.I1;
        double gain = best.Gain;

        // gain is the run score; 0 means no run lasted 4 s, and the indices are then LongestRun's
        // whole-log default.
        if (gain <= 0)
        {
            var f = LongestRun(n, t, spdS, k => speedOk(k) && rpmOk(k) && fuelOk(k), 4.0, false);
            i0 = f.I0; i1 = f.I1; gain = f.Gain;
        }

        if (gain <= 0)
        {
            // The window is max(20, n/8) samples, e.g. 50 for n = 400; ties keep the earliest end.
            // When n is 20 or less the loop never runs, and the result covers the whole log.
            int winw = Math.Max(20, n / 8);
            double bestSlope = double.NegativeInfinity;
            int bestEnd = n - 1;
            for (int i = winw; i < n; i++)
            {
                double slope = spdS[i] - spdS[i - winw];
                if (slope > bestSlope) { bestSlope = slope; bestEnd = i; }
            }
            i0 = Math.Max(0, bestEnd - winw);
            i1 = Math.Min(n - 1, bestEnd);
        }

        var nomin = new List<double>();
        for (int i = 1; i < n; i++)
        {
            // Missing time falls back to the sample index as seconds.
            double tnow = t?[i] ?? i;
            double tprev = t?[i - 1] ?? (i - 1);
            double d = tnow - tprev;
            if (d > 0 && !double.IsNaN(d)) nomin.Add(d);
        }
        double nomd = nomin.Count > 0 ? Median(nomin) : 0.1;
        // Logs sampled faster than 0.35 s get 3 extra samples on each side, clamped to the log
        // bounds.
        int pad = nomd < 0.35 ? 3 : 0;
        return (Math.Max(0, i0 - pad), Math.Min(n - 1, i1 + pad));
    }

    /// <summary>
    /// Walks each maximal run where mask holds and measures its duration from time, or from index
    /// when time is absent or null. It keeps the strictly highest score among runs of at least
    /// minDuration, so ties keep the earlier run. The score is samples minus one, plus any positive
    /// smoothed speed gain when useSpeedGain is set. With no qualifying run, it returns (0, n-1,
    /// 0).
    /// </summary>
    private static (int I0, int I1, double Gain) LongestRun(int n, double?[]? t, double[] spdS,
        Func<int, bool> mask, double minDuration, bool useSpeedGain)
    {
        int i0 = 0, i1 = n - 1;
        double bestGain = 0;
        int k = 0;
        while (k < n)
        {
            if (!mask(k)) { k++; continue; }
            int start = k;
            while (k + 1 < n && mask(k + 1)) k++;
            double dur = (t?[k] ?? k) - (t?[start] ?? start);
            double gain = spdS[k] - spdS[start];
            double score = useSpeedGain ? (k - start + Math.Max(0.0, gain)) : (k - start);
            if (dur >= minDuration && score > bestGain)
            {
                i0 = start; i1 = k; bestGain = score;
            }
            // k rests on the run's last passing sample, so stepping once lands on a failing sample
            // or the end.
            k = k + 1;
        }
        return (i0, i1, bestGain);
    }

    /// <summary>
    /// Rows are binned to the nearest 50 rpm, so 2374 becomes 2350. Rows with injection volume
    /// below 8 are skipped. The SortedDictionary yields bins in ascending rpm.
    /// </summary>
    public static List<(double Rpm, double Y)> VsRpm(RoadRunLog log, string channel, int i0, int i1)
    {
        var rpm = log["rpm"]; var col = log[channel]; var inj = log["inj_vol"]; var boost = log["boost"];
        var pts = new List<(double, double)>();
        if (rpm is null || col is null) return pts;
        var bins = new SortedDictionary<int, List<int>>();
        for (int i = i0; i <= i1 && i < log.Count; i++)
        {
            if (rpm[i] is null || col[i] is null) continue;
            if (inj?[i] is < 8) continue;
            int b = (int)Math.Round(rpm[i]!.Value / 50.0) * 50;
            if (!bins.TryGetValue(b, out var list)) bins[b] = list = new();
            list.Add(i);
        }
        foreach (var kv in bins)
        {
            int pick = PickBinRow(kv.Value, inj, boost);
            double y;
            // For estimated power and torque the bin's upper median is used; other channels take
            // the single row PickBinRow chooses.
            if (channel == "power_kw_wh" || channel == "torque_nm_wh")
            {
                var vals = kv.Value.Select(i => col[i]).Where(v => v is not null).Select(v => v!.Value).OrderBy(x => x).ToList();
                if (vals.Count == 0) continue;
                y = vals[vals.Count / 2];
            }
            else
            {
                if (col[pick] is null) continue;
                y = col[pick]!.Value;
            }
            pts.Add((kv.Key, y));
        }
        // With at least five bins, power and torque curves get a 5-bin median, then a 3-bin mean,
        // across neighbouring rpm bins.
        if ((channel == "power_kw_wh" || channel == "torque_nm_wh") && pts.Count >= 5)
        {
            var ys = pts.Select(p => p.Item2).ToArray();
            ys = MedianWin(ys, 5);
            ys = MeanWin(ys, 3);
            pts = pts.Select((p, i) => (p.Item1, ys[i])).ToList();
        }
        return pts;
    }

    /// <summary>
    /// Picks the row with the highest injection volume, then the highest boost, then the last row;
    /// ties keep the first. The list is never empty here because each bin is created with an index.
    /// </summary>
    private static int PickBinRow(List<int> idxs, double?[]? inj, double?[]? boost)
    {
        if (inj is not null)
        {
            int best = idxs[0]; double? bestV = null;
            foreach (int i in idxs)
            {
                if (inj[i] is null) continue;
                if (bestV is null || inj[i] > bestV) { bestV = inj[i]; best = i; }
            }
            if (bestV is not null) return best;
        }
        if (boost is not null)
        {
            int best = idxs[0]; double? bestV = null;
            foreach (int i in idxs)
            {
                if (boost[i] is null) continue;
                if (bestV is null || boost[i] > bestV) { bestV = boost[i]; best = i; }
            }
            if (bestV is not null) return best;
        }
        return idxs[^1];
    }

    /// <summary>
    /// Windows shrink at the ends; even-sized windows take the upper middle value.
    /// </summary>
    private static double[] MedianWin(double[] src, int win)
    {
        var o = new double[src.Length]; int h = win / 2;
        for (int i = 0; i < src.Length; i++)
        {
            int lo = Math.Max(0, i - h), hi = Math.Min(src.Length - 1, i + h);
            var window = src.Skip(lo).Take(hi - lo + 1).OrderBy(x => x).ToList();
            o[i] = window[window.Count / 2];
        }
        return o;
    }

    /// <summary>
    /// Centred mean with the same shrinking edge windows as MedianWin.
    /// </summary>
    private static double[] MeanWin(double[] src, int win)
    {
        var o = new double[src.Length]; int h = win / 2;
        for (int i = 0; i < src.Length; i++)
        {
            int lo = Math.Max(0, i - h), hi = Math.Min(src.Length - 1, i + h);
            double sum = 0; int cnt = 0;
            for (int k = lo; k <= hi; k++) { sum += src[k]; cnt++; }
            o[i] = sum / cnt;
        }
        return o;
    }

    /// <summary>
    /// Returns every row where both values exist, ordered by rpm without binning or smoothing.
    /// </summary>
    public static List<(double Rpm, double Y)> RawVsRpm(RoadRunLog log, string channel, int i0, int i1)
    {
        var rpm = log["rpm"]; var col = log[channel];
        var pts = new List<(double, double)>();
        if (rpm is null || col is null) return pts;
        for (int i = i0; i <= i1 && i < log.Count; i++)
            if (rpm[i] is not null && col[i] is not null) pts.Add((rpm[i]!.Value, col[i]!.Value));
        return pts.OrderBy(p => p.Item1).ToList();
    }

    /// <summary>
    /// Peak power and torque come from Peak's 5-sample median, which damps single-sample spikes;
    /// the other peaks are raw maxima. A null time entry counts as 0 in DurationSec, and Val gives
    /// 0 for missing start and end values.
    /// </summary>
    public static PullStats Summarise(RoadRunLog log, int i0, int i1, string label)
    {
        (double? pw, double? pwRpm) = Peak("power_kw_wh", log, i0, i1);
        (double? tq, _) = Peak("torque_nm_wh", log, i0, i1);
        var t = log["time"];
        var st = new PullStats
        {
            Label = label,
            PeakPowerKw = pw, PeakPowerRpm = pwRpm, PeakTqNm = tq,
            PeakBoostPsi = PeakMax("boost", log, i0, i1),
            PeakEgt = PeakMax("egt", log, i0, i1),
            PeakInj = PeakMax("inj_vol", log, i0, i1),
            PeakRail = PeakMax("rail", log, i0, i1),
            PeakMap = PeakMax("map", log, i0, i1),
            PeakPmRatio = PeakMax("pm_ratio", log, i0, i1),
            PeakDpfDp = PeakMax("dpf_dp", log, i0, i1),
            DurationSec = (t is null || i1 >= t.Length) ? null : t[i1].GetValueOrDefault() - t[i0].GetValueOrDefault(),
        };
        st.SampleMs = MedianSampleMs(log, i0, i1);
        st.RpmStart = Val("rpm", i0, log); st.RpmEnd = Val("rpm", i1, log);
        st.SpdStart = Val("speed", i0, log); st.SpdEnd = Val("speed", i1, log);
        return st;
    }

    /// <summary>
    /// Flags a rise of at least 18% in peak injection, e.g. 40 against 48 gives 20%. Only when that
    /// flag is absent does it compare 1800–3200 rpm medians at the same threshold. A mid-pull
    /// lambda below 0.95 and a drop in PM ratio from 10 or more to 1 or less are added
    /// independently.
    /// </summary>
    public static List<string> CalibrationFlags(PullStats? fs, PullStats? ms, RoadRunLog factory, RoadRunLog modified, int fi0, int fi1, int mi0, int mi1)
    {
        var flags = new List<string>();
        var fInj = fs?.PeakInj; var mInj = ms?.PeakInj;
        if (fInj is > 1 && mInj is not null && (mInj.Value - fInj.Value) / fInj.Value >= 0.18)
        {
            var pct = (mInj.Value - fInj.Value) / fInj.Value * 100;
            flags.Add($"Modified peak injection volume is {pct:0}% above factory ({mInj:0.0} vs {fInj:0.0} mm³/st). That over-fuel is consistent with Toyota P1609 (air-fuel too rich). Review main/pilot quantity and the smoke limiter.");
        }
        if (flags.Count == 0)
        {
            var fMed = MedianInRpm(factory, fi0, fi1, "inj_vol", 1800, 3200);
            var mMed = MedianInRpm(modified, mi0, mi1, "inj_vol", 1800, 3200);
            if (fMed is > 1 && mMed is not null && (mMed.Value - fMed.Value) / fMed.Value >= 0.18)
            {
                var pct = (mMed.Value - fMed.Value) / fMed.Value * 100;
                flags.Add($"Modified fuelling in the 1800–3200 rpm window is {pct:0}% above factory ({mMed:0.0} vs {fMed:0.0} mm³/st). Check P1609 air-fuel too rich before adding more fuel.");
            }
        }
        var modLam = MedianInRpm(modified, mi0, mi1, "lambda", 1800, 3200);
        if (modLam is < 0.95) flags.Add($"Modified A/F lambda mid-pull is {modLam:0.00} (below 1.00). Treat as rich and confirm P1609.");
        var fPm = fs?.PeakPmRatio; var mPm = ms?.PeakPmRatio;
        if (fPm is >= 10 && mPm is <= 1) flags.Add($"PM accumulation is {mPm:0} after the modified pull (factory {fPm:0}). Note only — expected on some DPF jobs, not the rich-mixture fault.");
        return flags;
    }

    public static string PullQuality(RoadRunLog log, int i0, int i1)
    {
        // Logs under 8 rows return an empty description; b is forced to at least a so the range is
        // never reversed.
        if (log == null || log.Count < 8) return "";
        int a = Math.Max(0, i0);
        int b = Math.Min(log.Count - 1, Math.Max(i1, a));
        var parts = new List<string>();

        var tps = log["tps"];
        if (tps is not null)
        {
            var wotRows = new List<double>();
            var winRows = new List<double>();
            var rpmSeries = log["rpm"];
            for (int i = a; i <= b; i++)
            {
                if (tps[i] is null) continue;
                winRows.Add(tps[i]!.Value);
                if (rpmSeries is not null && rpmSeries[i] is { } rv && rv is >= 1600 and <= 3400)
                    wotRows.Add(tps[i]!.Value);
            }
            // Rows between 1600 and 3400 rpm are preferred when there are at least 6; otherwise
            // every throttle row in the window is used.
            var tpsUse = wotRows.Count >= 6 ? wotRows : winRows;
            if (tpsUse.Count > 0)
            {
                tpsUse.Sort();
                double p80 = Quantile(tpsUse, 0.80), mx = tpsUse[^1];
                winRows.Sort();
                double winMax = winRows.Count > 0 ? winRows[^1] : mx;
                // Throttle held near its own ceiling also counts as wide open, e.g. a maximum of
                // 50 with an 80th percentile of 45.
                bool openThrottle = winMax >= 40 && p80 >= winMax - 8;
                if (mx >= 72 || p80 >= 62 || openThrottle) parts.Add("wide-open throttle");
                else if (p80 >= 40 || mx >= 55) parts.Add("part throttle");
                else parts.Add("light throttle");
            }
        }

        var spd = log["speed"]; var rpm = log["rpm"];
        if (spd is not null && rpm is not null)
        {
            var ratios = new List<double>();
            // Within one gear, speed divided by rpm stays nearly constant; a population
            // coefficient of variation below 0.12 over at least 12 rows reads as the same gear.
            for (int i = a; i <= b; i++)
            {
                if (spd[i] is null || rpm[i] is null || rpm[i]!.Value <= 800) continue;
                ratios.Add(spd[i]!.Value / Math.Max(rpm[i]!.Value, 1));
            }
            if (ratios.Count >= 12)
            {
                double med = MedianValue(ratios);
                if (med > 1e-6)
                {
                    double mean = ratios.Average();
                    double std = Math.Sqrt(ratios.Sum(x => (x - mean) * (x - mean)) / ratios.Count);
                    parts.Add(std / med < 0.12 ? "same gear" : "gear change?");
                }
            }
        }

        var srMs = MedianSampleMs(log, a, b);
        // Intervals of 1000 ms or more are shown in seconds, e.g. 2000 becomes 2.0 s/sample.
        if (srMs is > 0) parts.Add(srMs.Value >= 1000 ? $"{srMs.Value / 1000.0:0.0} s/sample" : $"{srMs.Value:0} ms");

        return string.Join(" / ", parts);
    }

    /// <summary>
    /// Uses steps between 0.02 and 30 s, skipping null pairs; fewer than two steps give null.
    /// </summary>
    private static double? MedianSampleMs(RoadRunLog log, int i0, int i1)
    {
        var t = log["time"];
        if (t is null) return null;
        var dts = new List<double>();
        int hi = Math.Min(i1, t.Length - 1);
        for (int i = Math.Max(1, i0); i <= hi; i++)
        {
            double? t1 = t[i], t0 = t[i - 1];
            if (t1 is null || t0 is null) continue;
            double d = t1.Value - t0.Value;
            if (d > 0.02 && d < 30) dts.Add(d);
        }
        if (dts.Count < 2) return null;
        return MedianValue(dts) * 1000.0;
    }

    /// <summary>
    /// Averages the middle pair for even counts, unlike Median, and sorts a copy so the caller's
    /// list is untouched.
    /// </summary>
    private static double MedianValue(List<double> values)
    {
        var v = values.ToList(); v.Sort();
        int n = v.Count;
        return (n % 2 == 1) ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
    }

    /// <summary>
    /// Interpolates linearly between ranks of an already sorted, non-empty list; with 7 values q =
    /// 0.8 gives position 4.8, i.e. 0.2·s[4] + 0.8·s[5].
    /// </summary>
    private static double Quantile(List<double> sorted, double q)
    {
        if (sorted.Count == 1) return sorted[0];
        double pos = q * (sorted.Count - 1);
        int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
        if (lo == hi) return sorted[lo];
        double frac = pos - lo;
        return sorted[lo] * (1 - frac) + sorted[hi] * frac;
    }

    /// <summary>
    /// Returns the upper median of the channel for rows inside the inclusive rpm band, or null
    /// below 6 values.
    /// </summary>
    private static double? MedianInRpm(RoadRunLog log, int i0, int i1, string channel, double lo, double hi)
    {
        if (log is null) return null;
        var rpm = log["rpm"]; var col = log[channel];
        if (rpm is null || col is null) return null;
        var vals = new List<double>();
        for (int i = i0; i <= i1 && i < log.Count; i++)
            if (rpm[i] is not null && col[i] is not null && rpm[i] >= lo && rpm[i] <= hi)
                vals.Add(col[i]!.Value);
        if (vals.Count < 6) return null;
        vals.Sort();
        return vals[vals.Count / 2];
    }

    /// <summary>
    /// Rounds to an odd width of at least 5, so 8 becomes 9.
    /// </summary>
    private static int OddWin(double x)
    {
        int w = Math.Max(5, (int)Math.Round(x));
        if (w % 2 == 0) w++;
        return w;
    }

    /// <summary>
    /// Centred box average whose windows shrink at the ends; it does not skip NaN, which is why
    /// gaps are interpolated before smoothing.
    /// </summary>
    private static double[] Smooth(double[] src, int win)
    {
        int n = src.Length;
        var o = new double[n];
        int h = win / 2;
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - h), hi = Math.Min(n - 1, i + h);
            double sum = 0; int cnt = 0;
            for (int k = lo; k <= hi; k++) { sum += src[k]; cnt++; }
            o[i] = cnt > 0 ? sum / cnt : src[i];
        }
        return o;
    }

    /// <summary>
    /// Centred running median with the same shrinking edge windows; even windows take the upper
    /// middle.
    /// </summary>
    private static double[] MedianFilter(double[] src, int win)
    {
        int n = src.Length;
        var o = new double[n];
        int h = win / 2;
        var buf = new List<double>(win);
        for (int i = 0; i < n; i++)
        {
            buf.Clear();
            int lo = Math.Max(0, i - h), hi = Math.Min(n - 1, i + h);
            for (int k = lo; k <= hi; k++) buf.Add(src[k]);
            buf.Sort();
            o[i] = buf[buf.Count / 2];
        }
        return o;
    }

    /// <summary>
    /// Upper middle element; callers check for an empty list first, since indexing it would throw.
    /// </summary>
    private static double Median(List<double> v)
    {
        var s = v.ToList(); s.Sort();
        return s[s.Count / 2];
    }

    /// <summary>
    /// Element 0 is 0 so the result lines up with the input; NaN times give NaN steps, which the dt
    /// filter discards.
    /// </summary>
    private static double[] DiffPrepend(double[] t)
    {
        var o = new double[t.Length];
        o[0] = 0;
        for (int i = 1; i < t.Length; i++) o[i] = t[i] - t[i - 1];
        return o;
    }

    /// <summary>
    /// Fills NaN linearly between the nearest known neighbours and holds the end values beyond
    /// them, so [1, NaN, NaN, 4] becomes [1, 2, 3, 4]. All-NaN input becomes a 0.15 s grid, and a
    /// single known value is copied everywhere.
    /// </summary>
    private static double[] InterpolateBoth(double[] t)
    {
        int n = t.Length;
        var o = (double[])t.Clone();
        var ids = new List<int>(); var vals = new List<double>();
        for (int i = 0; i < n; i++) if (!double.IsNaN(o[i])) { ids.Add(i); vals.Add(o[i]); }
        if (ids.Count == 0) { for (int i = 0; i < n; i++) o[i] = i * 0.15; return o; }
        if (ids.Count == 1) { for (int i = 0; i < n; i++) o[i] = vals[0]; return o; }
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(t[i]))
            {
                if (i <= ids[0]) o[i] = vals[0];
                else if (i >= ids[^1]) o[i] = vals[^1];
                else
                {
                    int k = 1;
                    while (k < ids.Count && ids[k] < i) k++;
                    int x0 = ids[k - 1], x1 = ids[k];
                    double frac = (double)(i - x0) / (x1 - x0);
                    o[i] = vals[k - 1] + frac * (vals[k] - vals[k - 1]);
                }
            }
        }
        return o;
    }

    /// <summary>
    /// Uses second-order differences on uneven spacing and one-sided differences at the ends; for
    /// equal steps h the weights reduce to -1/(2h), 0, 1/(2h). Zero steps are replaced by 1e-12 to
    /// avoid dividing by zero.
    /// </summary>
    private static double[] Gradient(double[] y, double[] x)
    {
        int n = y.Length;
        var o = new double[n];
        if (n < 2) return o;
        double d0 = x[1] - x[0]; if (Math.Abs(d0) < 1e-12) d0 = 1e-12;
        o[0] = (y[1] - y[0]) / d0;
        double d1 = x[^1] - x[n - 2]; if (Math.Abs(d1) < 1e-12) d1 = 1e-12;
        o[^1] = (y[^1] - y[n - 2]) / d1;
        for (int i = 1; i < n - 1; i++)
        {
            double h1 = x[i] - x[i - 1]; if (Math.Abs(h1) < 1e-12) h1 = 1e-12;
            double h2 = x[i + 1] - x[i]; if (Math.Abs(h2) < 1e-12) h2 = 1e-12;
            o[i] = (-h2 / (h1 * (h1 + h2))) * y[i - 1]
                 + ((h2 - h1) / (h1 * h2)) * y[i]
                 + (h1 / (h2 * (h1 + h2))) * y[i + 1];
        }
        return o;
    }

    /// <summary>
    /// Median-smooths the non-null samples in order over 5 points, then returns the highest
    /// smoothed value and the rpm at that row; ties keep the earliest.
    /// </summary>
    private static (double? Value, double? Rpm) Peak(string key, RoadRunLog log, int i0, int i1)
    {
        var arr = log[key];
        if (arr is null) return (null, null);
        var rows = new List<(int Idx, double V)>();
        for (int i = i0; i <= i1 && i < log.Count; i++)
            if (arr[i] is double v) rows.Add((i, v));
        if (rows.Count == 0) return (null, null);
        int[] idxs = rows.Select(r => r.Idx).ToArray();
        double[] sm = MedianWin(rows.Select(r => r.V).ToArray(), 5);
        int bi = 0; for (int i = 1; i < sm.Length; i++) if (sm[i] > sm[bi]) bi = i;
        int gi = idxs[bi];
        var rpm = log["rpm"];
        return (sm[bi], rpm?[gi]);
    }

    /// <summary>
    /// Raw maximum of non-null samples in the window, or null if none exist.
    /// </summary>
    private static double? PeakMax(string key, RoadRunLog log, int i0, int i1)
    {
        var arr = log[key];
        if (arr is null) return null;
        double? best = null;
        for (int i = i0; i <= i1 && i < log.Count; i++)
        {
            if (arr[i] is null) continue;
            if (best is null || arr[i] > best) best = arr[i];
        }
        return best;
    }

    /// <summary>
    /// Returns null when the array is empty or all NaN.
    /// </summary>
    private static double? NanMax(double[] a)
    {
        double? m = null;
        foreach (var v in a) if (!double.IsNaN(v) && (m is null || v > m)) m = v;
        return m;
    }

    private static double? NanMin(double[] a)
    {
        double? m = null;
        foreach (var v in a) if (!double.IsNaN(v) && (m is null || v < m)) m = v;
        return m;
    }

    /// <summary>
    /// Missing channels and null samples both read as 0.
    /// </summary>
    private static double Val(string key, int idx, RoadRunLog log)
    {
        var v = log[key]?[idx];
        return v ?? 0;
    }
}
