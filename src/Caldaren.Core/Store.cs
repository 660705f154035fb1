using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caldaren.Core;

/// <summary>
/// Asetukset, omat pohjat ja omat tekstityylit JSON-tiedostoina yhdessä kansiossa.
/// Puuttuva tiedosto antaa oletukset; luku- ja kirjoitusvirheet (IOException,
/// UnauthorizedAccessException) jäävät kutsujan käsiteltäviksi.
/// </summary>
public sealed class Store
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string folder;

    public Store(string folder) => this.folder = folder;

    /// <summary>The user's application-data folder for Caldaren.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Caldaren");

    public AppSettings LoadSettings() => Load<AppSettings>("asetukset.json") ?? new AppSettings();
    public void SaveSettings(AppSettings settings) => Save("asetukset.json", settings);

    public List<Template> LoadTemplates() => Load<List<Template>>("pohjat.json") ?? [];
    public void SaveTemplates(IEnumerable<Template> templates) => Save("pohjat.json", templates.ToList());

    public List<UserStyle> LoadStyles() => Load<List<UserStyle>>("tekstityylit.json") ?? [];
    public void SaveStyles(IEnumerable<UserStyle> styles) => Save("tekstityylit.json", styles.ToList());

    private T? Load<T>(string name) where T : class
    {
        string path = Path.Combine(folder, name);
        if (!File.Exists(path)) return null;
        // A damaged file gives the defaults rather than stopping the program at start-up.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options); }
        catch (JsonException) { return null; }
    }

    private void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(folder);
        // Written beside and then moved, so a failed write never leaves half a file.
        string path = Path.Combine(folder, name), temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
