using System.Globalization;
using System.Security.Cryptography;

namespace Caldaren.Core;

/// <summary>
/// Avaamisen väliaikaiskopioiden pitkäikäinen hakemisto.
/// <para>
/// Jokaisella prosessilla on oma istuntokansionsa ja siinä jakamattomana avattu lukkotiedosto.
/// Kansio poistetaan istunnon päättyessä; jäänteet, joiden lukko on vapaa ja jotka ovat
/// vanhempia kuin <see cref="OrphanAge"/>, siivotaan myöhemmin.
/// </para>
/// </summary>
public sealed class PackageCache : IDisposable
{
    public static readonly TimeSpan OrphanAge = TimeSpan.FromDays(14);
    const string LockName = "kaytossa.lock";
    internal const string SessionPrefix = "istunto-";

    readonly FileStream _lock;
    int _next;

    public string Folder { get; }
    PackageCache(string folder, FileStream lockStream) { Folder = folder; _lock = lockStream; }

    /// <summary>Avausten väliaikaiskopioiden juuri, ympäristömuuttujalla ylikirjoitettava.</summary>
    public static string DefaultRoot =>
        Environment.GetEnvironmentVariable("CALDAREN_OPEN_DIR") is { Length: > 0 } dir ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Caldaren", "Avoimet");

    /// <summary>
    /// Luo tämän prosessin oman istuntokansion ja lukitsee sen.
    /// </summary>
    public static PackageCache CreateSession(string root)
    {
        var (folder, lockStream) = NewSession(root);
        return new PackageCache(folder, lockStream);
    }

    /// <summary>A new session folder under root with its lock held; RecoveryStore claims its sessions the same way.</summary>
    internal static (string Folder, FileStream Lock) NewSession(string root)
    {
        for (var n = 0; ; n++)
        {
            var candidate = Path.Combine(root, $"{SessionPrefix}{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{n}");
            if (!Directory.Exists(candidate))
            {
                Directory.CreateDirectory(candidate);
                return (candidate, OpenLock(candidate));
            }
        }
    }

    internal static FileStream OpenLock(string folder) => new(Path.Combine(folder, LockName),
        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);

    public string NewFolder()
    {
        string folder;
        do folder = Path.Combine(Folder, (++_next).ToString(CultureInfo.InvariantCulture)); while (Directory.Exists(folder));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Poistaa vanhat istuntokansiot, joita mikään prosessi ei enää pidä lukossa; palauttaa poistettujen määrän.
    /// </summary>
    public static int CleanOrphans(string root, DateTime now)
    {
        if (!Directory.Exists(root)) return 0;
        var removed = 0;
        foreach (var folder in Directory.EnumerateDirectories(root, $"{SessionPrefix}*"))
        {
            try
            {
                if (now - LastWrite(folder) < OrphanAge) continue;
                // Käytössä olevan lukon avaus epäonnistuu, jolloin kansio jää poistamatta.
                using (OpenLock(folder)) { }
                Directory.Delete(folder, recursive: true);
                removed++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    static DateTime LastWrite(string folder) => Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories)
        .Select(Directory.GetLastWriteTime).Append(Directory.GetLastWriteTime(folder)).Max();

    public void Dispose()
    {
        _lock.Dispose();
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
