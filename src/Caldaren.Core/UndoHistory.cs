namespace Caldaren.Core;

/// <summary>
/// Undo and redo over whole states of the work. One entry is current; undo and redo move
/// between the recorded entries, and recording after an undo drops the steps that could have
/// been redone.
/// </summary>
public sealed class UndoHistory<T>
{
    /// <summary>A recorded state and the page that was showing when it was recorded.</summary>
    public sealed record Entry(T State, int Page);

    private readonly Func<T, T, bool> _sameContent;
    private readonly int _capacity;
    private readonly List<Entry> _entries = new();
    private int _index = -1;

    /// <param name="sameContent">True when two states hold the same work, so recording the second adds no step.</param>
    /// <param name="capacity">How many steps can be undone; older ones are dropped.</param>
    public UndoHistory(Func<T, T, bool> sameContent, int capacity)
    {
        _sameContent = sameContent;
        _capacity = capacity;
    }

    /// <summary>The entry undo and redo move from; null before anything is recorded.</summary>
    public Entry? Current => _index >= 0 ? _entries[_index] : null;

    public bool CanUndo => _index > 0;

    public bool CanRedo => _index < _entries.Count - 1;

    /// <summary>Forgets every step; the entry becomes the only one, the baseline undo returns to.</summary>
    public void Reset(Entry entry)
    {
        _entries.Clear();
        _entries.Add(entry);
        _index = 0;
    }

    /// <summary>
    /// Adds the entry as a new step after the current one. False, and nothing changes, when its
    /// state has the same content as the current one.
    /// </summary>
    public bool Record(Entry entry)
    {
        // Page switches and repeated captures of an unchanged work do not become undo steps.
        if (Current is { } current && _sameContent(current.State, entry.State)) return false;
        // A new edit after an undo replaces the undone steps, so they can no longer be redone.
        _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
        _entries.Add(entry);
        // Capacity counts steps, and each step lies between two entries: the baseline is the
        // extra one.
        if (_entries.Count > _capacity + 1) _entries.RemoveAt(0);
        _index = _entries.Count - 1;
        return true;
    }

    /// <summary>Steps back; the entry to show, or null when there is nothing to undo.</summary>
    public Entry? Undo() => CanUndo ? _entries[--_index] : null;

    /// <summary>Steps forward again; the entry to show, or null when there is nothing to redo.</summary>
    public Entry? Redo() => CanRedo ? _entries[++_index] : null;

    /// <summary>
    /// Replaces the current entry without adding a step, for when what was restored differs a
    /// little from what was recorded.
    /// </summary>
    public void SetCurrent(Entry entry) => _entries[_index] = entry;
}
