namespace Caldaren.Core;

/// <summary>Which edge or centre line the chosen frames are lined up on.</summary>
public enum AlignMode { Left, CenterHorizontal, Right, Top, CenterVertical, Bottom }

/// <summary>Which of the reference frame's dimensions the other frames take.</summary>
public enum SameSize { Width, Height, Both }

/// <summary>
/// Lining up, spacing and sizing a group of frames. Each method returns a list parallel to its
/// input (same count and order), so the caller can hand each result back to its own frame.
/// </summary>
public static class ArrangeTools
{
    /// <summary>
    /// Moves every rectangle onto the edge or centre line of the group's bounding box, e.g. Left
    /// puts them all at the leftmost X. Sizes do not change.
    /// </summary>
    public static List<RectMm> Align(IReadOnlyList<RectMm> rects, AlignMode mode)
    {
        // The group's own bounds are the reference, so the group stays where it was instead of
        // jumping to a page edge.
        var box = RectMm.Union(rects);
        return rects.Select(r => mode switch
        {
            AlignMode.Left => r with { X = box.X },
            AlignMode.CenterHorizontal => r with { X = box.CenterX - r.Width / 2 },
            AlignMode.Right => r with { X = box.Right - r.Width },
            AlignMode.Top => r with { Y = box.Y },
            AlignMode.CenterVertical => r with { Y = box.CenterY - r.Height / 2 },
            _ => r with { Y = box.Bottom - r.Height },
        }).ToList();
    }

    /// <summary>
    /// Spaces three or more rectangles with equal gaps along one axis. The first and last (by
    /// their centres) stay put; the ones between move so every gap is the same. Fewer than three
    /// come back unchanged.
    /// </summary>
    public static List<RectMm> Distribute(IReadOnlyList<RectMm> rects, bool horizontal)
    {
        var result = rects.ToList();
        if (rects.Count < 3) return result;

        // Ordered by centre, so a wide frame that starts early but reaches far still sits in
        // its middle place. OrderBy is stable: equal centres keep the selection order.
        var order = Enumerable.Range(0, rects.Count)
            .OrderBy(i => horizontal ? rects[i].CenterX : rects[i].CenterY).ToList();
        double Start(RectMm r) => horizontal ? r.X : r.Y;
        double Size(RectMm r) => horizontal ? r.Width : r.Height;

        // The span from the first one's start to the last one's far edge, less the frames
        // themselves, is shared out evenly. For example, 0–10, 12–22 and 40–50 give a gap of
        // (50 − 30) / 2 = 10, so the middle one moves to 20–30. Frames wider than the span give
        // negative gaps, which overlap them evenly.
        double start = Start(rects[order[0]]);
        double end = Start(rects[order[^1]]) + Size(rects[order[^1]]);
        double gap = (end - start - rects.Sum(Size)) / (rects.Count - 1);

        double at = start;
        foreach (int i in order)
        {
            result[i] = horizontal ? rects[i] with { X = at } : rects[i] with { Y = at };
            at += Size(rects[i]) + gap;
        }
        return result;
    }

    /// <summary>
    /// Gives every rectangle the reference's width, height or both. Each keeps its top-left
    /// corner.
    /// </summary>
    public static List<RectMm> MatchSize(IReadOnlyList<RectMm> rects, RectMm reference, SameSize mode)
        => rects.Select(r => mode switch
        {
            SameSize.Width => r with { Width = reference.Width },
            SameSize.Height => r with { Height = reference.Height },
            _ => r with { Width = reference.Width, Height = reference.Height },
        }).ToList();
}
