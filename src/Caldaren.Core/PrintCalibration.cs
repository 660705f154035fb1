using System;

namespace Caldaren.Core;

/// <summary>
/// Compensates a printer's offset and uniform scaling before pages are exported
/// for print. Affects exported print pages only, never the design. Default = no change.
/// Built from measurements on a printed test card: the distance of a test cross
/// from the page edges and the length of a test line.
/// </summary>
public sealed record PrintCalibration{
    /// <summary>Bounds for the offset (mm) and the scale error.</summary>
    public const double MaxOffsetMm=10,MaxScaleError=0.05;
    /// <summary>Expected distance of the test cross from the page edge and expected test line length.</summary>
    public const double CrossMm=20,LineMm=100;

    /// <summary>mm the whole page/design shifts right.</summary>
    public double OffsetXMm{get;init;}
    /// <summary>mm the whole page/design shifts down.</summary>
    public double OffsetYMm{get;init;}
    /// <summary>LineMm / measured line length; 1 = no scaling.</summary>
    public double ScaleX{get;init;}=1;
    public double ScaleY{get;init;}=1;

    /// <summary>
    /// Record equality means an exact match of all four fields with 0, 0, 1 and 1. Any rounding
    /// residue counts as not default.
    /// </summary>
    public bool IsDefault=>this==new PrintCalibration();

    /// <summary>
    /// New calibration from test-card readings. Scale keys off the measured test
    /// line length; each offset moves by the difference between the expected and
    /// the measured cross distance, corrected for the scale change. Results are
    /// clamped (scale ±5%, offset ±10mm). Missing readings keep the current value.
    /// </summary>
    public PrintCalibration Refine(double? lineX,double? lineY,double? crossFromLeft,double? crossFromTop){
        // Null, zero, negative or NaN readings keep current. Scale compounds: current 1 and a 102
        // mm line give 100/102 ≈ 0.980.
        double ScaleFrom(double? measured,double current)
            =>measured is>0 ? Math.Clamp(current*LineMm/measured.Value,0.95,1.05) : current;
        double OffsetFrom(double? measured,double current,double oldScale,double newScale){
            if(measured is not{}m)return current;
            // The cross sits CrossMm from the origin, so a scale change moves it by
            // CrossMm×Δscale, and that share is removed. Example: offset 0, reading 21.5, scale
            // 1→0.98 gives -1.5+0.4 = -1.1.
            return Math.Clamp(current+CrossMm-m-CrossMm*(newScale-oldScale),-MaxOffsetMm,MaxOffsetMm);
        }
        // The old scales are still read from this record, so each offset sees both the old and new
        // scale.
        var sx=ScaleFrom(lineX,ScaleX);var sy=ScaleFrom(lineY,ScaleY);
        return new PrintCalibration{
            ScaleX=sx,ScaleY=sy,
            OffsetXMm=OffsetFrom(crossFromLeft,OffsetXMm,ScaleX,sx),
            OffsetYMm=OffsetFrom(crossFromTop,OffsetYMm,ScaleY,sy)};
    }

    /// <summary>Non-finite values become defaults and every field stays in
    /// -MaxOffsetMm..MaxOffsetMm / ±5%.</summary>
    public PrintCalibration Sanitized()=>new(){
        OffsetXMm=Limit(OffsetXMm,-MaxOffsetMm,MaxOffsetMm,0),OffsetYMm=Limit(OffsetYMm,-MaxOffsetMm,MaxOffsetMm,0),
        ScaleX=Limit(ScaleX,0.95,1.05,1),ScaleY=Limit(ScaleY,0.95,1.05,1)};
    private static double Limit(double v,double min,double max,double fallback)
        =>double.IsFinite(v)? Math.Clamp(v,min,max) : fallback;
}
