using System.Text.Json.Serialization;

namespace Caldaren.Core;

/// <summary>A frame on the page.</summary>
public sealed class ProjectFrame
{
    public RectMm Rect { get; set; }
    /// <summary>Marks the frame as a slot. Serialized only when true.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Slot { get; set; }
    /// <summary>Marks the frame as fixed. Serialized only when true.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Fixed { get; set; }
    /// <summary>How the frame is drawn — <c>null</c> for the plain outline. Serialized only when
    /// there is one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ShapeStyle? Shape { get; set; }
    /// <summary>
    /// May be null; AllPaths and MapPaths skip frames without an image.
    /// </summary>
    public string? Image { get; set; }
    public FitMode Fit { get; set; }
    public int QuarterTurns { get; set; }
    /// <summary>
    /// 1 is the starting zoom; a frame read without this field keeps it.
    /// </summary>
    public double Zoom { get; set; } = 1;
    public double PanX { get; set; }
    public double PanY { get; set; }
    public bool AutoRotate { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    /// <summary>How the frame's picture looks.</summary>
    public ImageLook Look { get; set; } = new();
    /// <summary>Which part of the picture the frame shows; the whole image by default.</summary>
    public ImageCrop Crop { get; set; } = ImageCrop.Full;
    public bool Locked { get; set; }
}

public sealed class ProjectPage
{
    public List<ProjectFrame> Frames { get; set; } = new();
    public List<TextItem> Texts { get; set; } = new();
    /// <summary>The page's own colour; omitted when the page has none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public uint? Background { get; set; }
}

/// <summary>The whole work: template, page layout, ordered images and named page sizes.</summary>
public sealed class ProjectData
{
    /// <summary>
    /// Validate refuses works whose Version is higher than this.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public string Paper { get; set; } = "A4";
    public bool Landscape { get; set; }
    public bool RotateCells { get; set; }
    public bool Rotate180 { get; set; }
    public bool Borderless { get; set; }
    /// <summary>Bleed around the sheet in millimetres.</summary>
    public double BleedMm { get; set; }
    /// <summary>Shrink the sheet to fit the printer's printable area.</summary>
    public bool FitToPrintableArea { get; set; }
    public bool CropMarks { get; set; }
    public int Page { get; set; }
    public Template Template { get; set; } = new();
    public List<ProjectPage> Pages { get; set; } = new();
    /// <summary>Image paths in user order. Paths recorded earlier may not exist any longer.</summary>
    public List<string> Images { get; set; } = new();
    /// <summary>Resolved path → path relative to the project file. Written on save, used on open
    /// for files that are no longer where they were recorded.</summary>
    public Dictionary<string, string> Relative { get; set; } = new();

    /// <summary>Every image path this project refers to — the catalogue, frames and text fills —
    /// each once, compared without case.</summary>
    public IEnumerable<string> AllPaths() => Images
        .Concat(Pages.SelectMany(p => p.Frames).Select(f => f.Image))
        .Concat(Pages.SelectMany(p => p.Texts).SelectMany(t => t.Letters.Append(t.Style.Fill)).Select(f => f?.ImagePath))
        .OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Replaces every path (see <see cref="AllPaths"/>), keeping a non-null path non-null.</summary>
    public void MapPaths(Func<string, string> map)
    {
        // Images is mapped entry by entry, duplicates included, so its order and length stay as
        // they were.
        Images = Images.Select(map).ToList();
        foreach (var page in Pages)
        {
            foreach (var frame in page.Frames)
                if (frame.Image != null) frame.Image = map(frame.Image);
            foreach (var text in page.Texts)
            {
                // Fills are records, so changed fills are put back as new instances; a null Fill
                // stays null.
                text.Style = text.Style with { Fill = Filled(text.Style.Fill, map) };
                // Letter entries may be null; Filled returns them unchanged.
                for (int i = 0; i < text.Letters.Count; i++) text.Letters[i] = Filled(text.Letters[i], map);
            }
        }
    }

    /// <summary>One fill, mapped (fills without an image carry no path).</summary>
    private static TextFill? Filled(TextFill? fill, Func<string, string> map) =>
        fill?.ImagePath is null ? fill : fill with { ImagePath = map(fill.ImagePath) };
}
