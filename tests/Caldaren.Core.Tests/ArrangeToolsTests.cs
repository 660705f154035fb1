/*
 * Checks ArrangeTools on frames: aligning to the group's edges or centre, spacing frames evenly
 * between the two outer ones, and copying a reference frame's width, height or both.
 */
namespace Caldaren.Core.Tests;

public class ArrangeToolsTests
{
    // Together they span X 10–60 and Y 5–45.
    private static readonly RectMm A = new(10, 20, 30, 10), B = new(50, 5, 10, 40);

    /// <summary>
    /// A spans X 10–40, Y 20–30 and B X 50–60, Y 5–45, so CenterHorizontal puts both centres at 35
    /// (A at X 20, B at 30) and CenterVertical at 25 (A at Y 20, B at 5).
    /// </summary>
    [Theory]
    [InlineData(AlignMode.Left, 10, 20, 10, 5)]
    [InlineData(AlignMode.CenterHorizontal, 20, 20, 30, 5)]
    [InlineData(AlignMode.Right, 30, 20, 50, 5)]
    [InlineData(AlignMode.Top, 10, 5, 50, 5)]
    [InlineData(AlignMode.CenterVertical, 10, 20, 50, 5)]
    [InlineData(AlignMode.Bottom, 10, 35, 50, 5)]
    public void AlignLinesFramesUpOnTheGroupsEdgeOrCentre(AlignMode mode, double ax, double ay, double bx, double by)
        => Assert.Equal([A with { X = ax, Y = ay }, B with { X = bx, Y = by }], ArrangeTools.Align([A, B], mode));

    [Fact]
    public void DistributeKeepsTheOuterFramesAndEvensTheGaps()
    {
        // Given out of order: the result stays parallel to the input.
        RectMm last = new(40, 0, 10, 10), first = new(0, 3, 10, 10), middle = new(12, 6, 10, 10);
        // The frames span 0–50 with 30 of width, leaving 20 for two gaps of 10, so the middle
        // moves to X 20 while its Y of 6 and both outer frames stay.
        Assert.Equal([last, first, middle with { X = 20 }],
            ArrangeTools.Distribute([last, first, middle], horizontal: true));
    }

    [Theory]
    [InlineData(SameSize.Width, 20, 10)]
    [InlineData(SameSize.Height, 30, 40)]
    [InlineData(SameSize.Both, 20, 40)]
    public void MatchSizeTakesTheReferenceSizeAndKeepsTheCorner(SameSize mode, double width, double height)
        => Assert.Equal([new RectMm(10, 20, width, height)],
            ArrangeTools.MatchSize([A], new RectMm(0, 0, 20, 40), mode));
}
