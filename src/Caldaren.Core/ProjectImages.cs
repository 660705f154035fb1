using System.IO;

namespace Caldaren.Core;

/// <summary>
/// Carrying a work along with the images it uses — copying them beside it into a folder with the
/// project's name and re-pointing the work at the copies, so that one folder is one work that
/// survives being sent on, backed up or opened on another machine (where the referenced paths
/// simply don't exist). Not a format concern: <see cref="ProjectFile"/> doesn't know images
/// were ever copied, because once they are there is nothing extra to record.
/// </summary>
public static class ProjectImages
{
    /// <summary>The folder the images of a work saved as this path belong in — "{name} - kuvat"
    /// next to it.</summary>
    public static string FolderFor(string projectPath)
    {
        // "C:\työt\Häät.caldaren" gives "C:\työt\Häät - kuvat".
        var full = Path.GetFullPath(projectPath);
        return Path.Combine(Path.GetDirectoryName(full)!, Path.GetFileNameWithoutExtension(full) + " - kuvat");
    }

    /// <summary>The outcome of a collect.</summary>
    public sealed record CollectResult(string Folder, int Copied, int Kept, IReadOnlyList<string> Missing);

    /// <summary>
    /// Copies every image the work uses into its images folder and re-points the work there.
    /// Anything already inside the folder is referenced where it is; a file there with the same name
    /// but not the same image is left alone and the copy takes a numbered name instead. Images that
    /// can't be found are left exactly as they are (the work still opens with what's missing) and
    /// returned, so the shell can tell the user. Copied into a temporary file first, so an
    /// interrupted copy can't leave a half-copied image under the final name.
    /// </summary>
    /// <remarks>
    /// Project-specialized path: looks after the work's own images folder. For an arbitrary folder
    /// use <see cref="CollectInto"/>.
    /// </remarks>
    public static CollectResult Collect(ProjectData data, string projectPath,
        IProgress<int>? progress = null, CancellationToken cancel = default)
        => CollectInto(data, FolderFor(projectPath), progress, cancel);

    /// <summary>
    /// Copies every image the project uses into <paramref name="folder"/> (images already inside it
    /// count) and re-points the project there.
    /// </summary>
    public static CollectResult CollectInto(ProjectData data, string folder,
        IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        // Normalized once so the same folder always spells the same way in project files.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        Directory.CreateDirectory(folder);

        // Original path spelling → path inside the folder.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // File names claimed during this run, so two different images with the same name never get
        // the same target.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        int copied = 0, kept = 0, count = 0;

        foreach (var path in data.AllPaths().ToList())
        {
            cancel.ThrowIfCancellationRequested();
            // Counts every path, missing ones included, from 1.
            progress?.Report(++count);

            // Missing paths get no map entry, so MapPaths leaves them as they are.
            if (!File.Exists(path)) { missing.Add(path); continue; }

            string source = Path.GetFullPath(path);
            // Only files directly in the folder count, not ones in its subfolders.
            if (string.Equals(Path.GetDirectoryName(source), folder, StringComparison.OrdinalIgnoreCase))
            {
                // Claimed so that a later image with the same name is numbered instead.
                taken.Add(Path.GetFileName(source));
                map[path] = source;
                kept++;
                continue;
            }

            string target = Target(source, folder, taken, out bool reuse);
            taken.Add(Path.GetFileName(target));
            map[path] = target;

            // A matching file is already there, so nothing is copied and it counts as kept.
            if (reuse) { kept++; continue; }

            // Write under a temp name and move into place, so a crash mid-copy can't leave a
            // valid-looking but truncated image behind.
            var temp = target + ".tmp";
            File.Copy(source, temp, overwrite: true);
            // The source's time is carried over so SameFile recognises this copy on the next
            // collect.
            File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source));
            // No overwrite: the target was free when chosen, and Move throws if the name has been
            // taken since.
            File.Move(temp, target);
            copied++;
        }

        data.MapPaths(p => map.TryGetValue(p, out var t) ? t : p);
        return new CollectResult(folder, copied, kept, missing);
    }

    /// <summary>
    /// The name an image takes inside the folder: its own when free, or ours when an image with that
    /// name is already sitting there (ours means the same size and date as the original — anything
    /// else with the name is somebody else's file and gets moved aside by a number).
    /// </summary>
    private static string Target(string source, string folder, HashSet<string> taken, out bool reuse)
    {
        string stem = Path.GetFileNameWithoutExtension(source), extension = Path.GetExtension(source);
        // n = 1 is the file's own name, then "kuva (2).jpg", "kuva (3).jpg" and so on.
        for (int n = 1; ; n++)
        {
            string name = n == 1 ? stem + extension : $"{stem} ({n}){extension}";
            // Names claimed in this run are skipped even when the file on disk would match.
            if (taken.Contains(name)) continue;

            string target = Path.Combine(folder, name);
            if (!File.Exists(target)) { reuse = false; return target; }
            // A different file holds this name, so the next number is tried.
            if (SameFile(source, target)) { reuse = true; return target; }
        }
    }

    private static bool SameFile(string a, string b)
    {
        var (ia, ib) = (new FileInfo(a), new FileInfo(b));
        // Only size and last write time are compared, not contents.
        return ia.Length == ib.Length && ia.LastWriteTimeUtc == ib.LastWriteTimeUtc;
    }

    /// <summary>Images a work points at that no longer exist — moved or deleted since they were used.</summary>
    public static IReadOnlyList<string> Missing(ProjectData data) =>
        data.AllPaths().Where(p => !File.Exists(p)).ToList();

    /// <summary>
    /// Looks for missing images under a folder and its subfolders by their file name, and returns
    /// where each one was found. When several files share the name, the one whose parent folders
    /// match the original path the furthest wins, and ties go to the first by path.
    /// </summary>
    public static Dictionary<string, string> Find(IEnumerable<string> missing, string folder,
        CancellationToken cancel = default)
    {
        // Several missing paths can share a file name; each gets its own pick among the
        // candidates.
        var wanted = missing.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var found = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Folders that can't be read are skipped instead of ending the search.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };

        foreach (var file in Directory.EnumerateFiles(folder, "*", options))
        {
            cancel.ThrowIfCancellationRequested();
            var name = Path.GetFileName(file);
            if (wanted.ContainsKey(name))
                (found.TryGetValue(name, out var list) ? list : found[name] = new()).Add(file);
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, paths) in wanted)
            if (found.TryGetValue(name, out var candidates))
                foreach (var path in paths)
                    result[path] = candidates
                        .OrderByDescending(c => CommonTail(path, c))
                        .ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
                        .First();
        return result;
    }

    /// <summary>How many directory names, counted from their ends, two paths share (the file name excluded).</summary>
    private static int CommonTail(string a, string b)
    {
        // Both separators are split so that mixed paths compare.
        var x = a.Split('\\', '/');
        var y = b.Split('\\', '/');
        int n = 0;
        // Stops at the first differing directory, and the last segment (the file name) is skipped.
        // "a\b\c\f.jpg" against "x\b\c\f.jpg" gives 2.
        while (n < x.Length - 1 && n < y.Length - 1 &&
               string.Equals(x[x.Length - 2 - n], y[y.Length - 2 - n], StringComparison.OrdinalIgnoreCase))
            n++;
        return n;
    }
}
