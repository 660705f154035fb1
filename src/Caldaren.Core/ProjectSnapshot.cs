using System.IO;
using System.Text.Json;

namespace Caldaren.Core;

/// <summary>
/// An immutable copy of a work's content, taken at the moment it was asked for and kept as compact
/// JSON: the settings without pages, and each page on its own. Text equal to the previous snapshot's
/// is shared with it, so an undo step holds on to less of its own.
/// </summary>
public sealed class ProjectSnapshot
{
    /// <summary>
    /// Entries may be the same string instances as in the previous snapshot.
    /// </summary>
    private readonly string[] _pages;

    private ProjectSnapshot(string header, string[] pages)
    {
        Header = header;
        _pages = pages;
    }

    public string Header { get; }
    public IReadOnlyList<string> Pages => _pages;

    /// <summary>
    /// Serializes the work. When a previous snapshot is given, a header equal to its header and a
    /// page equal to its page at the same index or a neighbouring one reuse that snapshot's string
    /// instead of the new one.
    /// </summary>
    public static ProjectSnapshot Create(ProjectData data, ProjectSnapshot? previous = null)
    {
        var options = ProjectFile.CompactOptions;
        var pages = data.Pages;

        string header;
        try
        {
            // Pages are emptied for a moment so the header holds only the settings. The finally
            // block puts them back even when serializing throws.
            data.Pages = new List<ProjectPage>();
            header = JsonSerializer.Serialize(data, options);
        }
        finally { data.Pages = pages; }
        // Taking the previous instance lets the new equal string be freed and lets ContentEquals
        // match by reference.
        if (previous != null && header == previous.Header) header = previous.Header;

        var serialized = new string[pages.Count];
        for (int i = 0; i < pages.Count; i++)
        {
            var page = JsonSerializer.Serialize(pages[i], options);
            // A first snapshot keeps all its own strings.
            serialized[i] = previous is null ? page : Reuse(page, previous._pages, i);
        }
        return new ProjectSnapshot(header, serialized);
    }

    /// <remarks>
    /// Neighbours only: an inserted or deleted page shifts the pages after it by one.
    /// </remarks>
    private static string Reuse(string json, string[] previous, int index)
    {
        // Looks at index−1 to index+1 within bounds. After a page is inserted at 0, new page 1
        // finds old page 0.
        for (int i = Math.Max(0, index - 1); i <= Math.Min(previous.Length - 1, index + 1); i++)
            if (previous[i] == json) return previous[i];
        return json;
    }

    /// <summary>Content equality, where reference equality is the common case (unchanged pages hit the same object).</summary>
    public bool ContentEquals(ProjectSnapshot? other)
    {
        if (other is null || other._pages.Length != _pages.Length || other.Header != Header) return false;
        for (int i = 0; i < _pages.Length; i++)
            if (!ReferenceEquals(_pages[i], other._pages[i]) && _pages[i] != other._pages[i]) return false;
        return true;
    }

    /// <summary>Rebuilds the work as it was when the snapshot was taken.</summary>
    public ProjectData ToData()
    {
        var options = ProjectFile.CompactOptions;
        try
        {
            var data = JsonSerializer.Deserialize<ProjectData>(Header, options);
            if (data != null)
                data.Pages = _pages.Select(p => JsonSerializer.Deserialize<ProjectPage>(p, options)!).ToList();
            // Validate's own InvalidDataException passes through unwrapped.
            return ProjectFile.Validate(data);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        { throw new InvalidDataException("Tallennettu tila on vioittunut.", e); }
    }

    /// <summary>Serialized size in characters — the budget figure for a retained snapshot.</summary>
    public long Length => Header.Length + _pages.Sum(p => (long)p.Length);
}
