using System.Text.Json;

namespace Caldaren.Core;

/// <summary>
/// The crash copy of the open work, one session folder per running window.
/// <para>
/// Like <see cref="PackageCache"/>, each session holds an unshared lock file in its folder. A
/// folder whose lock is free belongs to a window that ended without discarding its copy, that is,
/// one that crashed; the next launch claims it and offers the copy back.
/// </para>
/// </summary>
public sealed class RecoveryStore : IDisposable
{
    private const string ProjectName = "tyo" + ProjectFile.Extension;
    private const string OriginalName = "alkuperainen.json";

    private readonly FileStream _lock;
    private readonly string _folder;

    private RecoveryStore(string folder, FileStream lockStream, string? originalPath)
    {
        _folder = folder;
        _lock = lockStream;
        OriginalPath = originalPath;
    }

    /// <summary>The recovery root inside the given data folder.</summary>
    public static string FolderFor(string storeFolder) => Path.Combine(storeFolder, "Palautus");

    /// <summary>
    /// Creates this window's own session folder and locks it.
    /// </summary>
    public static RecoveryStore CreateSession(string root)
    {
        var (folder, lockStream) = PackageCache.NewSession(root);
        return new RecoveryStore(folder, lockStream, null);
    }

    /// <summary>
    /// Claims the copies left by sessions that no longer hold their lock, newest first. The
    /// caller now holds each one and must Discard or Dispose it.
    /// </summary>
    public static List<RecoveryStore> ClaimOrphans(string root)
    {
        var claimed = new List<RecoveryStore>();
        if (!Directory.Exists(root)) return claimed;
        foreach (var folder in Directory.EnumerateDirectories(root, $"{PackageCache.SessionPrefix}*"))
        {
            FileStream? lockStream = null;
            try
            {
                // Opening a lock that a running window holds fails, so its copy is left alone.
                lockStream = PackageCache.OpenLock(folder);
                var original = Path.Combine(folder, OriginalName);
                var store = new RecoveryStore(folder, lockStream,
                    File.Exists(original) ? JsonSerializer.Deserialize<string?>(File.ReadAllText(original)) : null);
                // A session that ended with nothing unsaved left no copy, only its folder.
                if (store.Exists) claimed.Add(store);
                else store.Discard();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                // A lock still held, or a copy whose original path cannot be read, is let go
                // untouched.
                lockStream?.Dispose();
            }
        }
        return claimed.OrderByDescending(s => s.SavedAt).ToList();
    }

    /// <summary>Where the work was saved when the copy was written; null for unnamed work.</summary>
    public string? OriginalPath { get; private set; }

    /// <summary>The copy, a project file that opens like any other.</summary>
    public string ProjectPath => Path.Combine(_folder, ProjectName);

    /// <summary>When the copy was last written, local time.</summary>
    public DateTime SavedAt => File.GetLastWriteTime(ProjectPath);

    public bool Exists => File.Exists(ProjectPath);

    /// <summary>Writes the work as the copy, with the path it was saved under.</summary>
    public void Write(ProjectData data, string? originalPath)
    {
        // The project file goes last because it is what makes a copy exist, so an interrupted
        // first write leaves nothing to offer.
        File.WriteAllText(Path.Combine(_folder, OriginalName), JsonSerializer.Serialize(originalPath));
        ProjectFile.Save(ProjectPath, data);
        OriginalPath = originalPath;
    }

    /// <summary>Deletes the copy and keeps the session, for when nothing is left unsaved.</summary>
    public void Delete()
    {
        File.Delete(ProjectPath);
        File.Delete(Path.Combine(_folder, OriginalName));
        OriginalPath = null;
    }

    /// <summary>Deletes the copy with its folder and releases the session.</summary>
    public void Discard()
    {
        // The lock is closed first because an open file keeps its folder from being deleted.
        Dispose();
        try { if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Releases the session and keeps the copy, so a later launch offers it again.</summary>
    public void Dispose() => _lock.Dispose();
}
