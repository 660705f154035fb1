/*
 * Computes crop-mark segments in millimetres: in grid mode, marks sit outside the block enclosing
 * all frames at every distinct frame edge; otherwise each frame corner gets a horizontal and a
 * vertical mark. Each mark is dropped unless it fits the printable area within 0.01mm, then is
 * rounded to two decimals and deduplicated through a hash set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caldaren.Core;

public readonly record struct Segment(double X1,double Y1,double X2,double Y2);

/// <summary>Computes crop-mark line segments for the current frames.</summary>
public static class CropMarks {
    public const double GapMm=1,LengthMm=3.5;

    /// <summary>
    /// bleedMm>0: marks start at bleed+0.5mm from the frame edge and are 2.5mm long.
    /// Marks that do not lie wholly inside the printable area are dropped.
    /// </summary>
    public static List<Segment> Compute(IReadOnlyList<RectMm> frames,bool grid,RectMm printable,double bleedMm=0){
        var marks=new HashSet<Segment>();
        // Returning early also keeps Min/Max in grid mode from throwing on an empty list.
        if(frames.Count==0)return new();
        // With bleedMm=3 a mark runs 3.5 to 6.0mm beyond the edge; without bleed it runs 1 to
        // 4.5mm.
        var g=bleedMm>0?bleedMm+0.5:GapMm;var len=bleedMm>0?2.5:LengthMm;
        void Add(double x1,double x2,double y1,double y2){
            if(x1<printable.X-0.01||x2<printable.X-0.01||x1>printable.Right+0.01||x2>printable.Right+0.01)return;
            if(y1<printable.Y-0.01||y2<printable.Y-0.01||y1>printable.Bottom+0.01||y2>printable.Bottom+0.01)return;
            marks.Add(new(Math.Round(x1,2),Math.Round(y1,2),Math.Round(x2,2),Math.Round(y2,2)));
        }
        if(grid){
            var left=frames.Min(f=>f.X);var top=frames.Min(f=>f.Y);
            var right=frames.Max(f=>f.Right);var bottom=frames.Max(f=>f.Bottom);
            // Rounding before Distinct merges frame edges that coincide to two decimals into one
            // mark pair.
            foreach(var x in frames.SelectMany(f=>new[]{f.X,f.Right}).Select(v=>Math.Round(v,2)).Distinct()){
                Add(x,x,top-g-len,top-g);Add(x,x,bottom+g,bottom+g+len);
            }
            foreach(var y in frames.SelectMany(f=>new[]{f.Y,f.Bottom}).Select(v=>Math.Round(v,2)).Distinct()){
                Add(left-g-len,left-g,y,y);Add(right+g,right+g+len,y,y);
            }
        }else{
            foreach(var f in frames){
                foreach(var(cx,signX)in new[]{(f.X,-1),(f.Right,1)})
                foreach(var(cy,signY)in new[]{(f.Y,-1),(f.Bottom,1)}){
                    // The sign points outward and Order puts the smaller end first, e.g. a left
                    // edge at 10 with g=1 and len=3.5 gives 5.5..9.
                    var(xa,xb)=Order(cx+signX*g,cx+signX*(g+len));var(ya,yb)=Order(cy+signY*g,cy+signY*(g+len));
                    Add(xa,xb,cy,cy);Add(cx,cx,ya,yb);
                }
            }
        }
        return marks.ToList();
    }
    private static(double,double)Order(double a,double b)=>a<=b?(a,b):(b,a);
}
