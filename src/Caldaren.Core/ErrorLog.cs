/*
 * Appends timestamped error entries to a text file and keeps its size bounded by moving an
 * oversized file to a sibling .old.txt path before the next append. One lock per instance
 * serializes writes, and Write reports common file-system failures by returning false instead of
 * throwing.
 */
namespace Caldaren.Core;

/// <summary>
/// Virheloki. Kun tiedosto kasvaa yli enimmäiskoon, se siirretään
/// .old.txt-päätteiseksi ja kirjoittaminen jatkuu uuteen tiedostoon.
/// </summary>
public sealed class ErrorLog
{
    readonly string path;
    readonly string appVersion;
    readonly long maxBytes;
    /// <summary>
    /// Only serializes writes made through this same ErrorLog instance.
    /// </summary>
    readonly object _lock = new();

    /// <summary>
    /// The default limit is 512 KiB, which is 524,288 bytes.
    /// </summary>
    public ErrorLog(string path, string appVersion, long maxBytes = 512 * 1024)
    {
        this.path = path;
        this.appVersion = appVersion;
        this.maxBytes = maxBytes;
    }

    public string Path => path;

    /// <summary>
    /// ChangeExtension replaces only the last extension, so "loki.txt" becomes "loki.old.txt".
    /// </summary>
    public string OldPath => System.IO.Path.ChangeExtension(path, ".old.txt");

    public static string DefaultPath => System.IO.Path.Combine(Store.DefaultFolder, "loki.txt");

    public bool Write(string context, Exception? error)
    {
        // The entry is formatted before taking the lock, so only file access is serialized; a null
        // error still produces a placeholder line.
        string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Caldaren {appVersion}, {Environment.OSVersion.VersionString}\n{context}\n{error?.ToString() ?? "(ei poikkeustietoa)"}\n\n";
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
                // The size check runs before appending, so the file can exceed maxBytes by one
                // entry; the overwrite discards the previous old file.
                if (File.Exists(path) && new FileInfo(path).Length > maxBytes)
                    File.Move(path, OldPath, overwrite: true);
                File.AppendAllText(path, entry);
                return true;
            }
            catch (Exception ioError) when (ioError is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Kirjaus ei saa kaataa ohjelmaa.
                return false;
            }
        }
    }
}
