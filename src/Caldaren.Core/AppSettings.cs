namespace Caldaren.Core;

/// <summary>
/// Käyttäjän asetukset, jotka säilyvät käynnistyskerrasta toiseen (Store tallentaa ne JSON-muodossa).
/// </summary>
public sealed class AppSettings
{
    /// <summary>Null: the system's default printer.</summary>
    public string? PrinterName { get; set; }
    public string PaperName { get; set; } = PaperSize.A4.Name;
    public bool IncludeSubfolders { get; set; }
    public LengthUnit Unit { get; set; } = LengthUnit.Millimetres;
    public bool ShowGrid { get; set; }
    public bool Snapping { get; set; } = true;
    public ImageOrder ImageOrder { get; set; } = ImageOrder.Name;
    public bool ImageOrderDescending { get; set; }

    /// <summary>User-defined paper sizes, by the names PaperSize.Custom gives them.</summary>
    public List<string> CustomPapers { get; set; } = [];

    /// <summary>Paths of layout template files (.arp), most recent first.</summary>
    public List<string> LayoutTemplates { get; set; } = [];

    /// <summary>Paths of recently opened and saved works, most recent first.</summary>
    public List<string> RecentWorks { get; set; } = [];

    /// <summary>Calibration per printer name.</summary>
    public Dictionary<string, PrintCalibration> Calibrations { get; set; } = [];

    public ImageExportOptions ImageExport { get; set; } = new();
    public bool CheckUpdates { get; set; } = true;
    public DateTime? LastUpdateCheck { get; set; }

    /// <summary>The version the user chose to skip; it is not offered again.</summary>
    public string? SkippedUpdate { get; set; }
}
