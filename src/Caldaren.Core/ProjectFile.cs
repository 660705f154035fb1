using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caldaren.Core;

/// <summary>Save and load .caldaren project files (JSON).</summary>
public static class ProjectFile
{
    public const string Extension = ".caldaren";

    /// <summary>
    /// Enums are written by name; getter-only properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Same converters and settings without indentation, used for undo snapshots.
    /// </summary>
    internal static readonly JsonSerializerOptions CompactOptions = new(Options) { WriteIndented = false };

    public static string ToJson(ProjectData data) => JsonSerializer.Serialize(data, Options);

    public static void Save(string path, ProjectData data)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Rebuilt on every save from the current paths. AllPaths yields each path once regardless
        // of case, so no key repeats.
        data.Relative = data.AllPaths()
            .Select(p => (p, rel: Path.GetRelativePath(folder, p)))
            .Where(p => !Path.IsPathRooted(p.rel))   // different roots (Windows drives): nothing sensible to record
            .ToDictionary(p => p.p, p => p.rel);

        // Written beside the target and then moved over it, so an interrupted save leaves the
        // previous file whole.
        var temp = path + ".tmp";
        File.WriteAllText(temp, ToJson(data));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Opens a work; images carried along with it (see <see cref="ProjectImages"/>) are
    /// followed by their recorded relative path when their recorded place is empty.</summary>
    public static ProjectData Load(string path)
    {
        var data = FromJson(File.ReadAllText(path));
        // Runs after validation, so Relative is the only part that can still be null here.
        Relocate(data, Path.GetDirectoryName(Path.GetFullPath(path))!);
        return data;
    }

    public static ProjectData FromJson(string json)
    {
        ProjectData? data;
        // Deserialize returns null for JSON "null"; Validate turns that into the same error.
        try { data = JsonSerializer.Deserialize<ProjectData>(json, Options); }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        { throw new InvalidDataException("Tiedosto ei ole Caldaren-työ tai se on vioittunut.", e); }
        return Validate(data);
    }

    /// <summary>
    /// Checks that the deserialized object is a work: at least one page, a template, a catalogue,
    /// and pages whose frames, texts and text fills are all present. Works saved by a newer version
    /// are refused.
    /// </summary>
    internal static ProjectData Validate(ProjectData? data)
    {
        // [.., _] needs at least one page. Null entries anywhere in pages or texts fail the check.
        bool valid = data?.Pages is [.., _] pages && data.Template is not null && data.Images is not null &&
                       !pages.Any(p => p?.Frames is null || p.Texts is null
                           || p.Texts.Any(t => t?.Style?.Fill is null || t.Text is null));
        if (!valid) throw new InvalidDataException("Tiedosto ei ole Caldaren-työ tai se on vioittunut.");
        if (data!.Version > ProjectData.CurrentVersion)
            throw new InvalidDataException("Työ on tallennettu uudemmalla Arkin versiolla.");
        return data;
    }

    /// <summary>Points images that are missing from their recorded place at the copy found by their
    /// recorded relative path, when that copy exists.</summary>
    private static void Relocate(ProjectData data, string folder)
    {
        // Copied with a case-insensitive comparer to match how AllPaths compares paths.
        var relative = new Dictionary<string, string>(data.Relative ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);
        data.MapPaths(image =>
        {
            // A file still in its recorded place keeps its path; the relative path is only a
            // fallback.
            if (File.Exists(image) || !relative.TryGetValue(image, out var rel)) return image;
            var moved = Path.GetFullPath(Path.Combine(folder, rel));
            // When neither place exists the old path stays, so Missing still reports it.
            return File.Exists(moved) ? moved : image;
        });
    }
}
