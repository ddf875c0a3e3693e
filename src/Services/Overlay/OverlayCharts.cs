/*
 * Draws rpm-based comparison charts (power and torque, boost, injection volume, EGT) for up to
 * three road-run logs (factory, modified, verify) on ScottPlot WPF controls, and supplies a cursor
 * readout. DrawCharts first caches per-log interpolation series in static fields that Hover reads
 * later. It then has each chart method call Style to clear and restyle the plot, AddTrace once per
 * log and channel, and ApplyXLimits to set the axes. Every trace uses only the samples in the pull
 * range that RoadLoad.DetectPull finds, taking the VsRpm series and falling back to RawVsRpm when
 * that has fewer than two points. With clipRpm set, the x axis spans an rpm window whose right end
 * follows the highest in-window rpm, with manual ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVo.Services.Logs;
using ScottPlot;
using ScottPlot.TickGenerators;
using ScottPlot.WPF;

namespace LorleVo.Services.Overlay
{
    public static class OverlayCharts
    {
        /// <summary>
        /// Caches must be rebuilt before drawing because Hover reads only these static series; if
        /// DrawCharts has not run yet, every value in the readout shows "—".
        /// </summary>
        public static void DrawCharts(WpfPlot power,WpfPlot boost,WpfPlot inj,WpfPlot egt,
            RoadRunLog factory,RoadRunLog modified,RoadRunLog verify,bool clipRpm,
            CheckProfiles.RpmWindow band = default)
        {
            // A null log stores a null cache, which clears that log's values from the readout
            // rather than leaving stale ones.
            _factoryHover  = Cache(factory);
            _modifiedHover = Cache(modified);
            _verifyHover   = Cache(verify);
            DrawPower(power,factory,modified,verify,clipRpm,band);
            DrawBoost(boost,factory,modified,verify,clipRpm,band);
            Draw(inj,"inj_vol","Injection volume",factory,modified,verify,clipRpm,band);
            Draw(egt,"egt","EGT B1S1",factory,modified,verify,clipRpm,band);
        }

        public static void RedrawIfLoaded(WpfPlot power,WpfPlot boost,WpfPlot inj,WpfPlot egt,
            RoadRunLog factory,RoadRunLog modified,RoadRunLog verify,bool clipRpm,
            CheckProfiles.RpmWindow band = default)
        {
            // With no log loaded, the charts and hover caches stay exactly as they were last
            // drawn.
            if(factory==null&&modified==null&&verify==null)return;
            DrawCharts(power,boost,inj,egt,factory,modified,verify,clipRpm,band);
        }
        public static void Draw(WpfPlot control,string channel,string title,
            RoadRunLog factory,RoadRunLog modified,RoadRunLog verify,bool clipRpm,
            CheckProfiles.RpmWindow band = default)
        {
            Style(control,title);
            var plot=control.Plot;
            // Bounds start inverted so the first AddTrace sets them. If no trace is added, y falls
            // back to 0..1 below, and xmax is not greater than xmin, so unclipped charts get no x
            // limits.
            double xmin=double.MaxValue,xmax=double.MinValue,ymin=double.MaxValue,ymax=double.MinValue;
            if(factory!=null) AddTrace(plot,factory,channel,"#C94C4C","Factory",ref xmin,ref xmax,ref ymin,ref ymax);
            if(modified!=null) AddTrace(plot,modified,channel,"#2A6FBF","Modified",ref xmin,ref xmax,ref ymin,ref ymax);
            if(verify!=null) AddTrace(plot,verify,channel,"#3D9B6E","Verify",ref xmin,ref xmax,ref ymin,ref ymax);
            plot.XLabel("Engine speed (rpm)");plot.Legend.IsVisible=true;
            ApplyXLimits(plot,xmin,xmax,ymin==double.MaxValue?0:ymin,ymax==double.MinValue?1:ymax,clipRpm,band,factory,modified,verify);
            control.Refresh();
        }

        public static void DrawPower(WpfPlot control,RoadRunLog factory,RoadRunLog modified,RoadRunLog verify,bool clipRpm,CheckProfiles.RpmWindow band = default)
        {
            Style(control,"Wheel power & torque (estimated)");
            var plot=control.Plot;
            try
            {
                foreach(var ax in plot.Axes.GetAxes().Where(a=>a.Edge==Edge.Right).Skip(1).ToList())plot.Axes.Remove(ax);
            }
            catch{}
            plot.Axes.Left.Label.Text="kW";
            // Torque goes on the right axis with its own tmin/tmax, so its scale does not stretch
            // the kW axis; both still widen the shared x bounds.
            var right=plot.Axes.Right;right.IsVisible=true;right.Label.Text="Nm";
            double xmin=double.MaxValue,xmax=double.MinValue,ymin=double.MaxValue,ymax=double.MinValue,tmin=double.MaxValue,tmax=double.MinValue;
            void Kw(RoadRunLog log,string hex,string label){AddTrace(plot,log,"power_kw_wh",hex,label,ref xmin,ref xmax,ref ymin,ref ymax);}
            void Tq(RoadRunLog log,string hex,string label){AddTrace(plot,log,"torque_nm_wh",hex,label,ref xmin,ref xmax,ref tmin,ref tmax,true,right);}
            if(factory!=null){Kw(factory,"#C94C4C","Factory kW");Tq(factory,"#C94C4C","Factory Nm");}
            if(modified!=null){Kw(modified,"#2A6FBF","Modified kW");Tq(modified,"#2A6FBF","Modified Nm");}
            if(verify!=null){Kw(verify,"#3D9B6E","Verify kW");Tq(verify,"#3D9B6E","Verify Nm");}
            plot.XLabel("Engine speed (rpm)");plot.Legend.IsVisible=true;
            ApplyXLimits(plot,xmin,xmax,ymin==double.MaxValue?0:ymin,ymax==double.MinValue?1:ymax,clipRpm,band,factory,modified,verify);
            if(tmax>tmin)
            {
                // Example: torque from 300 to 500 Nm gives a pad of max(20, 24) = 24, so the right
                // axis runs from 295.2 to 524, leaving more headroom above than below.
                double torquePad=Math.Max(20,(tmax-tmin)*0.12);
                right.Min=tmin-torquePad*0.2;
                right.Max=tmax+torquePad;
            }
            control.Refresh();
        }

        public static void DrawBoost(WpfPlot control,RoadRunLog factory,RoadRunLog modified,RoadRunLog verify,bool clipRpm,CheckProfiles.RpmWindow band = default)
        {
            Style(control,"Boost (psi gauge)");var plot=control.Plot;
            double xmin=double.MaxValue,xmax=double.MinValue,ymin=double.MaxValue,ymax=double.MinValue;
            // Each target curve uses its log's colour but is drawn thinner and dotted, so it pairs
            // visually with the measured boost line.
            if(factory!=null){AddTrace(plot,factory,"boost","#C94C4C","Factory",ref xmin,ref xmax,ref ymin,ref ymax);AddTrace(plot,factory,"boost_target","#C94C4C","Factory target",ref xmin,ref xmax,ref ymin,ref ymax,true);}
            if(modified!=null){AddTrace(plot,modified,"boost","#2A6FBF","Modified",ref xmin,ref xmax,ref ymin,ref ymax);AddTrace(plot,modified,"boost_target","#2A6FBF","Modified target",ref xmin,ref xmax,ref ymin,ref ymax,true);}
            if(verify!=null){AddTrace(plot,verify,"boost","#3D9B6E","Verify",ref xmin,ref xmax,ref ymin,ref ymax);AddTrace(plot,verify,"boost_target","#3D9B6E","Verify target",ref xmin,ref xmax,ref ymin,ref ymax,true);}
            plot.XLabel("Engine speed (rpm)");
            plot.Axes.Left.Label.Text="psi gauge";
            plot.Legend.IsVisible=true;
            ApplyXLimits(plot,xmin,xmax,ymin==double.MaxValue?0:ymin,ymax==double.MinValue?1:ymax,clipRpm,band,factory,modified,verify);
            control.Refresh();
        }

        public static void ApplyXLimits(Plot plot,double xmin,double xmax,double ymin,double ymax,bool clipRpm,CheckProfiles.RpmWindow band = default,RoadRunLog factory=null,RoadRunLog modified=null,RoadRunLog verify=null)
        {
            if(clipRpm)
            {
                var b=OrLight(band);
                int displayHi=ClipDisplayHi(b,factory,modified,verify);
                // Clipped x has no padding and runs from the window low to the data-aligned end.
                // The y pad is 8% below and 12% above, at least 1 each; y 0..20 becomes
                // -1.6..22.4.
                plot.Axes.SetLimits(b.Low,displayHi,ymin-Math.Max(1,(ymax-ymin)*0.08),ymax+Math.Max(1,(ymax-ymin)*0.12));
                ApplyRpmScale(plot,true,b,displayHi);
                return;
            }
            else if(xmax>xmin)
            {
                // Example: data from 1500 to 4500 rpm gives a pad of max(80, 150) = 150, so x
                // spans 1350..4650. The bottom y pad is a fifth of the top one; for y 0..20 that
                // is 0.48 below and 2.4 above.
                double pad=Math.Max(80,(xmax-xmin)*0.05);
                plot.Axes.SetLimits(xmin-pad,xmax+pad,ymin-Math.Max(1,(ymax-ymin)*0.12)*0.2,ymax+Math.Max(1,(ymax-ymin)*0.12));
            }
            // Reached when unclipped even with no data, so automatic ticks always replace any
            // manual ones left from an earlier clipped draw.
            ApplyRpmScale(plot,false);
        }

        public static void ApplyRpmScale(Plot plot,bool clip,CheckProfiles.RpmWindow band = default,int displayHi=0)
        {
            if(!clip){plot.Axes.Bottom.TickGenerator=new NumericAutomatic();return;}
            var c=OrLight(band);
            // Ticks stop at displayHi when it lies above the window low. Example: window
            // 1500–4000, step 250, displayHi 3500 gives ticks 1500, 1750 … 3500. The step is never
            // below 50.
            int rangeHi=displayHi>c.Low?displayHi:c.High;
            var gen=new NumericManual();
            int step=Math.Max(50,c.Step);
            for(int x=c.Low;x<=rangeHi;x+=step)gen.AddMajor(x,x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            plot.Axes.Bottom.TickGenerator=gen;
        }

        // Clip right aligned to data end, not a fixed hi.
        public static int ClipDisplayHi(CheckProfiles.RpmWindow band,params RoadRunLog[] logs)
        {
            // Finds the highest rpm inside the window across all logs' pull ranges, then rounds it
            // up to the next step above the window low.
            var b=OrLight(band);
            int step=Math.Max(1,b.Step);
            double? dataEnd=null;
            foreach(var log in logs)
            {
                if(log==null)continue;
                var (lo,hi)=RoadLoad.DetectPull(log);
                var rpm=log["rpm"];if(rpm==null)continue;
                // Clamps the pull end to both the log length and the rpm array length so indexing
                // stays in range.
                int end=Math.Min(hi,Math.Min(log.Count-1,rpm.Length-1));
                for(int i=Math.Max(0,lo);i<=end;i++)
                {
                    var v=rpm[i];
                    if(!v.HasValue||v<b.Low||v>b.High)continue;
                    if(dataEnd==null||v.Value>dataEnd.Value)dataEnd=v.Value;
                }
            }
            if(dataEnd==null)return b.High;
            // Data within one step of the top shows the full window. Example: window 1500–4000,
            // step 250, data end 3800 ≥ 3750 gives 4000.
            if(dataEnd.Value>=b.High-step)return b.High;
            // Example: data end 3320 gives ceil(1820 / 250) = 8 steps, so the axis ends at 3500.
            // The small epsilon keeps an exact multiple such as 3500 from rounding up a further
            // step.
            int steps=(int)Math.Ceiling((dataEnd.Value-b.Low)/step-1e-9);
            if(steps<1)steps=1;
            return Math.Min(b.High,b.Low+steps*step);
        }

        /// <summary>
        /// A window whose High is not above its Low is replaced by 1500–4000 rpm in steps of 250.
        /// </summary>
        private static CheckProfiles.RpmWindow OrLight(CheckProfiles.RpmWindow band)
            => band.High>band.Low ? band : new CheckProfiles.RpmWindow(1500,4000,250);

        // Power peak marker.
        public static void MarkPeak(ScottPlot.Plot plot,PullStats stats,string hex)
        {
            // A marker is added only when both the peak power and its rpm are present; it has no
            // connecting line and no legend text.
            if(stats?.PeakPowerKw==null||stats.PeakPowerRpm==null)return;
            var m=plot.Add.Scatter(new[]{stats.PeakPowerRpm.Value},new[]{stats.PeakPowerKw.Value});
            m.Color=Color.FromHex(hex);m.MarkerSize=8;m.LineWidth=0;m.LegendText="";
        }

        /// <summary>Cursor readout for plot mouse move: rpm, power, torque and boost at cursor.</summary>
        public static void Hover(object sender,System.Windows.Input.MouseEventArgs e,RoadRunLog factory,RoadRunLog modified,RoadRunLog verify,System.Windows.Controls.TextBlock readout)
        {
            if(sender is not WpfPlot plot||readout==null)return;
            // Throttle rebuild to 25 Hz.
            var now=Environment.TickCount64;
            if(now-_hoverAt<40)return;
            _hoverAt=now;
            // Any failure while reading the position or building text is swallowed, and the
            // readout keeps its previous text.
            try
            {
                var position=e.GetPosition(plot);
                double rpm;
                try
                {
                    // Fallback maps the cursor linearly across the control width onto the current
                    // x limits. Example: limits 1500..4000 with the cursor at half width give
                    // 2750.
                    rpm=plot.Plot.GetCoordinates((float)position.X,(float)position.Y).X;
                }
                catch
                {
                    var lim=plot.Plot.Axes.GetLimits();
                    double w=Math.Max(1,plot.ActualWidth);
                    rpm=lim.Left+Math.Clamp(position.X/w,0,1)*(lim.Right-lim.Left);
                }
                // Factory and modified values always appear, even as "—". The verify section
                // appears only when a verify log is passed, but its values come from the cache
                // built in DrawCharts, not from that argument.
                string txt=$"rpm {rpm:0}   Fac {At(_factoryHover,"power_kw_wh",rpm)} kW / {At(_factoryHover,"torque_nm_wh",rpm)} Nm / {At(_factoryHover,"boost",rpm)} psi   Mod {At(_modifiedHover,"power_kw_wh",rpm)} kW / {At(_modifiedHover,"torque_nm_wh",rpm)} Nm / {At(_modifiedHover,"boost",rpm)} psi";
                if(verify!=null)txt+=$"   Ver {At(_verifyHover,"power_kw_wh",rpm)} kW / {At(_verifyHover,"torque_nm_wh",rpm)} Nm / {At(_verifyHover,"boost",rpm)} psi";
                readout.Text=txt;
            }
            catch{}
        }

        /// <summary>
        /// Builds one rpm-to-value series per hover channel over the detected pull, using the same
        /// VsRpm-then-RawVsRpm fallback as AddTrace.
        /// </summary>
        private static HoverLog Cache(RoadRunLog log)
        {
            if(log==null)return null;
            var (lo,hi)=RoadLoad.DetectPull(log);
            var c=new HoverLog();
            foreach(var ch in HoverChannels)
            {
                var s=RoadLoad.VsRpm(log,ch,lo,hi);
                if(s.Count<2)s=RoadLoad.RawVsRpm(log,ch,lo,hi);
                c.Series[ch]=s;
            }
            return c;
        }

        private static string At(HoverLog log,string channel,double rpm)
        {
            if(log==null||!log.Series.TryGetValue(channel,out var pts))return "—";
            var v=AtRpm(pts,rpm);
            return v==null?"—":v.Value.ToString("0.0");
        }

        /// <summary>
        /// Expects points sorted by ascending rpm. Outside the covered range it returns the nearest
        /// end value only within 120 rpm; farther out it returns null.
        /// </summary>
        public static double? AtRpm(List<(double rpm,double v)> pts,double target)
        {
            if(pts.Count==0)return null;
            if(target<=pts[0].rpm)return pts[0].rpm-target>120?null:pts[0].v;
            if(target>=pts[^1].rpm)return target-pts[^1].rpm>120?null:pts[^1].v;
            for(int k=1;k<pts.Count;k++)
                if(pts[k].rpm>=target)
                {
                    // Example: (3000, 100) and (3200, 120) at target 3050 give 100 + 50 / 200 × 20
                    // = 105. Spans of 0.01 rpm or less return the later value to avoid dividing by
                    // near zero.
                    var (a,b)=pts[k-1];var (c,d)=pts[k];
                    double span=c-a;
                    return span<=0.01?d:b+(target-a)/span*(d-b);
                }
            return null;
        }
        /// <summary>
        /// Holds one cached series per channel name, keyed by the strings in HoverChannels.
        /// </summary>
        private sealed class HoverLog
        {
            public Dictionary<string,List<(double rpm,double v)>> Series{get;}=new();
        }

        /// <summary>
        /// Shared by every chart control; each DrawCharts call overwrites all three.
        /// </summary>
        private static HoverLog _factoryHover,_modifiedHover,_verifyHover;
        private static readonly string[] HoverChannels={"power_kw_wh","torque_nm_wh","boost"};
        private static long _hoverAt;

        public static void Style(WpfPlot control,string title)
        {
            var plot=control.Plot;
            // Clearing first means every draw rebuilds traces from scratch; repeated draws
            // therefore replace traces instead of stacking them.
            plot.Clear();
            // Drop extra right Y (Nm) between redraws.
            ResetExtraYAxes(plot);
            plot.Title(title);
            plot.FigureBackground.Color=Color.FromHex("#161D24");
            plot.DataBackground.Color=Color.FromHex("#1B2430");
            plot.Axes.Color(Color.FromHex("#8B97A8"));
            plot.Grid.MajorLineColor=Color.FromHex("#323B4A");
            plot.Legend.BackgroundColor=Color.FromHex("#1B2430");
            plot.Legend.FontColor=Color.FromHex("#E8EEF4");
            plot.Legend.OutlineColor=Color.FromHex("#323B4A");
            // Turns off the control's built-in mouse pan and zoom so the limits set by
            // ApplyXLimits stay in place.
            try{control.UserInputProcessor.IsEnabled=false;}catch{}
            // One handler per control, however often it is redrawn, stops wheel zoom.
            control.PreviewMouseWheel-=SwallowWheel;
            control.PreviewMouseWheel+=SwallowWheel;
            // A control that cannot take focus does not take keyboard input away from the rest of
            // the window.
            control.Focusable=false;
        }

        private static void SwallowWheel(object sender,System.Windows.Input.MouseWheelEventArgs e)=>e.Handled=true;

        private static void ResetExtraYAxes(ScottPlot.Plot plot)
        {
            try
            {
                foreach(var ax in plot.Axes.GetAxes().Where(a=>a.Edge==ScottPlot.Edge.Right).Skip(1).ToList())
                    plot.Axes.Remove(ax);
            }
            catch{}
        }

        /// <summary>
        /// Min and max bounds are widened only when a trace is actually drawn; a channel with fewer
        /// than two points in both series leaves them untouched.
        /// </summary>
        private static void AddTrace(Plot plot,RoadRunLog log,string channel,string hex,string label,ref double xmin,ref double xmax,ref double ymin,ref double ymax,bool dashed=false,object rightAxis=null)
        {
            var (lo,hi)=RoadLoad.DetectPull(log);
            var pts=RoadLoad.VsRpm(log,channel,lo,hi);
            if(pts.Count<2)pts=RoadLoad.RawVsRpm(log,channel,lo,hi);
            if(pts.Count<2)return;
            var line=plot.Add.Scatter(pts.Select(p=>p.Rpm).ToArray(),pts.Select(p=>p.Y).ToArray());
            // Dashed traces are drawn at 1.4 px and dotted; solid traces are drawn at 2.4 px.
            line.LegendText=label;line.Color=Color.FromHex(hex);line.LineWidth=dashed?1.4f:2.4f;
            line.MarkerSize=0;if(dashed)line.LinePattern=ScottPlot.LinePattern.Dotted;
            // The axis arrives as an object and is applied only when it is a ScottPlot y axis;
            // otherwise the trace stays on the default left axis.
            if(rightAxis is ScottPlot.IYAxis ya)line.Axes.YAxis=ya;
            xmin=Math.Min(xmin,pts.Min(p=>p.Rpm));xmax=Math.Max(xmax,pts.Max(p=>p.Rpm));
            ymin=Math.Min(ymin,pts.Min(p=>p.Y));ymax=Math.Max(ymax,pts.Max(p=>p.Y));
        }
    }
}
