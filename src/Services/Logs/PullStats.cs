/*
 * Carries summary figures for one pull as settable properties with no logic: nullable peaks and
 * timing values, non-nullable start and end readings, and a text label.
 */
namespace LorleVo.Services.Logs
{
    public sealed class PullStats
    {
        /// <summary>
        /// Each nullable property reads null until assigned, so an unset value stays distinct from
        /// a real zero.
        /// </summary>
        public double? PeakPowerKw     { get; set; }
        public double? PeakPowerRpm    { get; set; }
        public double? PeakTqNm        { get; set; }
        public double? PeakBoostPsi    { get; set; }
        public double? PeakEgt         { get; set; }
        public double? PeakInj         { get; set; }
        public double? PeakRail        { get; set; }
        public double? PeakMap         { get; set; }
        public double? PeakPmRatio     { get; set; }
        public double? PeakDpfDp       { get; set; }
        public double? DurationSec     { get; set; }
        public double? SampleMs        { get; set; }
        /// <summary>
        /// These start and end values default to 0 when never assigned, so a zero here cannot be
        /// told apart from an unset one.
        /// </summary>
        public double RpmStart         { get; set; }
        public double RpmEnd           { get; set; }
        public double SpdStart         { get; set; }
        public double SpdEnd           { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Label            { get; set; } = "";
    }
}
