using System;
using System.Collections.Generic;

namespace Caldaren.Core;

/// <summary>
/// Snaps a moving rect to the edges and centers of other content and the page.
/// Returns the adjusted position plus the matched guide line per axis
/// (null when nothing is within the threshold).
/// </summary>
public static class Snapping {
    public static (RectMm Rect,double? X,double? Y) Snap(RectMm moving,IEnumerable<RectMm> others,double pageWidth,double pageHeight,double threshold) {
        var vx=new List<double>{0,pageWidth/2,pageWidth};var vy=new List<double>{0,pageHeight/2,pageHeight};
        foreach(var o in others){vx.AddRange(new[]{o.X,o.CenterX,o.Right});vy.AddRange(new[]{o.Y,o.CenterY,o.Bottom});}
        var xt=Nearest(new[]{moving.X,moving.CenterX,moving.Right},vx,threshold);
        var yt=Nearest(new[]{moving.Y,moving.CenterY,moving.Bottom},vy,threshold);
        return(moving.Offset(xt.adjust,yt.adjust),xt.line,yt.line);
    }

    /// <summary>
    /// Snap analysis that also uses print-area lines and optional equal-spacing
    /// targets; at equal distance a spacing match wins over a plain alignment.
    /// equalSpacing off keeps alignment only.
    /// </summary>
    public static (RectMm Rect,double? X,double? Y) Snap(RectMm moving,IReadOnlyList<RectMm> others,double pageWidth,double pageHeight,double threshold,RectMm? printable,bool equalSpacing) {
        var vx=Lines(others,pageWidth,pageHeight,printable,true);
        var vy=Lines(others,pageWidth,pageHeight,printable,false);
        var xPairs=new List<(double edge,double target)>();
        var yPairs=new List<(double edge,double target)>();
        foreach(var e in new[]{moving.X,moving.CenterX,moving.Right})foreach(var t in vx)xPairs.Add((e,t));
        foreach(var e in new[]{moving.Y,moving.CenterY,moving.Bottom})foreach(var t in vy)yPairs.Add((e,t));
        if(equalSpacing){
            foreach(var gap in Gaps(others,true))foreach(var o in others){
                if(!OverlapsY(moving,o))continue;
                // Spacing targets put moving to the right of o, or to the left of it, at an
                // existing gap. Only rects sharing some vertical span count, and touching edges do
                // not.
                xPairs.Add((moving.X,o.Right+gap));xPairs.Add((moving.Right,o.X-gap));
            }
            foreach(var gap in Gaps(others,false))foreach(var o in others){
                if(!OverlapsX(moving,o))continue;
                yPairs.Add((moving.Y,o.Bottom+gap));yPairs.Add((moving.Bottom,o.Y-gap));
            }
        }
        // Spacing pairs were appended after the alignment pairs, and ties go to the later pair, so
        // spacing wins at equal distance.
        var xt=NearestPair(xPairs,threshold);var yt=NearestPair(yPairs,threshold);
        return(moving.Offset(xt.delta,yt.delta),xt.line,yt.line);
    }

    /// <summary>
    /// Snaps a single X edge and a single Y edge, each axis independently, to
    /// page/print-area lines and other rects' edges and centers. Returns the
    /// adjustments and the matched lines.
    /// </summary>
    public static (double X,double Y,double? LineX,double? LineY) SnapEdges(double edgeX,double edgeY,IReadOnlyList<RectMm> others,double pageWidth,double pageHeight,double threshold,RectMm? printable){
        var vx=Lines(others,pageWidth,pageHeight,printable,true);
        var vy=Lines(others,pageWidth,pageHeight,printable,false);
        var xt=Nearest(new[]{edgeX},vx,threshold);
        var yt=Nearest(new[]{edgeY},vy,threshold);
        return(xt.adjust,yt.adjust,xt.line,yt.line);
    }
    /// <summary>Candidate lines for one axis. horizontal=moving X edges use vertical lines.</summary>
    private static List<double> Lines(IReadOnlyList<RectMm> others,double pageWidth,double pageHeight,RectMm? printable,bool horizontal){
        // Lines run page, then print area, then others. Ties go to the later candidate, so another
        // rect's line beats a page line at equal distance.
        var cross=horizontal?new List<double>{0,pageWidth/2,pageWidth}:new List<double>{0,pageHeight/2,pageHeight};
        if(printable.HasValue){var p=printable.Value;cross.AddRange(horizontal?new[]{p.X,p.Right}:new[]{p.Y,p.Bottom});}
        foreach(var o in others)cross.AddRange(horizontal?new[]{o.X,o.CenterX,o.Right}:new[]{o.Y,o.CenterY,o.Bottom});
        return cross;
    }
    /// <summary>
    /// Gaps (mm) already present between the given rects along one axis.
    /// Capped at ten and rounded so the list stays small.
    /// </summary>
    private static List<double> Gaps(IReadOnlyList<RectMm> others,bool horizontal){
        var set=new SortedSet<double>();
        foreach(var a in others)foreach(var b in others){
            if(a==b)continue;
            var gap=horizontal?b.X-a.Right:b.Y-a.Bottom;
            var aligned=horizontal?OverlapsY(a,b):OverlapsX(a,b);
            // Only gaps of 0.5 to 100 mm between rects that share a span count. Rounding to 0.1 mm
            // merges repeats, so 4.96 becomes 5.0.
            if(gap>=0.5&&gap<=100&&aligned)set.Add(Math.Round(gap,1));
        }
        var list=new List<double>(set);
        // The sorted set ascends, so the cap keeps the ten smallest gaps.
        return list.Count<=10?list:list.GetRange(0,10);
    }
    private static bool OverlapsY(RectMm a,RectMm b)=>a.Y<b.Bottom&&b.Y<a.Bottom;
    private static bool OverlapsX(RectMm a,RectMm b)=>a.X<b.Right&&b.X<a.Right;
    /// <summary>Nearest candidate pair by distance in mm.</summary>
    private static (double delta,double? line) NearestPair(List<(double edge,double target)> pairs,double threshold){
        // Starting best at threshold admits only candidates at or within it. With none, delta
        // stays 0 and line stays null.
        double bestDelta=0;double? line=null;var best=threshold;
        foreach(var(edge,target)in pairs){
            var diff=Math.Abs(target-edge);
            if(diff>best)continue;
            best=diff;bestDelta=target-edge;line=target;
        }
        return(bestDelta,line);
    }
    private static (double adjust,double? line) Nearest(double[] edges,List<double> targets,double threshold){
        double adjust=0;
        double? line=null;
        var best=threshold;
        foreach(var e in edges)foreach(var t in targets){
            var diff=Math.Abs(t-e);
            if(diff>best)continue;
            best=diff;adjust=t-e;line=t;
        }
        return(adjust,line);
    }
}
