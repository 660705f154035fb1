/*
 * Tests UndoHistory<string> built with plain string equality and a fixed capacity. Recording,
 * undoing and redoing walk one line of states; a new record after an undo cuts off the redo
 * branch, and a full history loses its oldest state.
 */
namespace Caldaren.Core.Tests;

public class UndoHistoryTests
{
    private static UndoHistory<string> History(int capacity) => new((a, b) => a == b, capacity);

    [Fact]
    public void UndoAndRedoWalkBackAndForthOverRecordedStates()
    {
        var history = History(10);
        history.Reset(new("a", 0));
        Assert.True(history.Record(new("b", 1)));
        // Only the state string is compared, so "b" again is no new step: Record returns false and
        // the kept entry stays ("b", 1), as the first Undo below shows.
        Assert.False(history.Record(new("b", 2)));
        Assert.True(history.Record(new("c", 0)));

        Assert.Equal(new("b", 1), history.Undo());
        Assert.Equal("a", history.Undo()?.State);
        Assert.Null(history.Undo());
        Assert.Equal("b", history.Redo()?.State);

        // A new edit after an undo drops what could have been redone.
        Assert.True(history.Record(new("d", 0)));
        Assert.False(history.CanRedo);
        Assert.Equal("b", history.Undo()?.State);
    }

    [Fact]
    public void FullHistoryDropsItsOldestStep()
    {
        var history = History(2);
        history.Reset(new("a", 0));
        // Capacity 2 keeps two undo steps behind "d", namely "c" and "b", so the start state "a"
        // has been dropped.
        foreach (var state in new[] { "b", "c", "d" }) history.Record(new(state, 0));

        Assert.Equal("c", history.Undo()?.State);
        Assert.Equal("b", history.Undo()?.State);
        Assert.False(history.CanUndo);
    }
}
