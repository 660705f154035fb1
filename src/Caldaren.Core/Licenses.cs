using System.Reflection;

namespace Caldaren.Core;

/// <summary>
/// Ohjelmassa käytetyt kolmannen osapuolen komponentit ja niiden lisenssiehdot.
/// </summary>
public static class Licenses
{
    /// <summary>
    /// Throws InvalidOperationException when no embedded resource has this name.
    /// </summary>
    private static string Resource(string name)
    {
        using var stream = typeof(Licenses).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Lisenssitiedosto puuttuu: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Text is a function, so the licence file is read only when asked for. A missing resource
    /// fails at that point, not when All is built.
    /// </summary>
    public sealed record Component(string Name, string License, Func<string> Text);

    /// <summary>Kaikki komponentit, joiden lisenssiteksti on ohjelman mukana.</summary>
    public static IReadOnlyList<Component> All { get; } =
    [
        // Tekoälymallit ovat samalla luvallisia komponentteja: nekin kuuluvat kolmannen osapuolen lisenssien piiriin.
        .. AiModels.All.Select(m => new Component(
            m.Name + " – tekoälymalli", m.License, () => m.Notice)),

        new Component("YuNet – kasvojentunnistusmalli (OpenCV Zoo)", "MIT",
            () => Resource("Licenses.YuNet.txt")),

        // ONNX Runtime: lisenssi ja kolmansien osapuolten ilmoitukset.
        new Component("ONNX Runtime (Microsoft)", "MIT",
            () => Resource("Licenses.OnnxRuntime.txt")),
        new Component("ONNX Runtime – kolmansien osapuolten ilmoitukset", "useita",
            () => Resource("Licenses.OnnxRuntimeThirdParty.txt")),
    ];
}
