using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Caldaren.Core;

namespace Caldaren.App;

public sealed record PrintIssue(bool Warning, string Text);

/// <summary>
/// Things that can go wrong when printing the sheet, as plain one-line messages. Issues marked as
/// warnings are problems to fix; the others are information only.
///
/// The fit-to-page scale is read from <see cref="PageDocument.OutputTransform"/>.
/// </summary>
public static class PrintIssues
{
    /// <summary>
    /// With five weak images the message names three and adds " ja 2 muuta".
    /// </summary>
    private const int MaxListed = 3;

    public static List<PrintIssue> For(PageDocument doc, bool paperSupported = true)
    {
        var issues = new List<PrintIssue>();

        if (!paperSupported)
            issues.Add(new PrintIssue(true,
                $"Tulostimen ajuri ei tue kokoa {doc.Paper.Name}. Valitse toinen paperi tai tulostin."));

        // Counts frames and gives one message for all of them. A frame whose visible image rect is
        // null is not counted.
        var clipped = doc.Frames.Count(f =>
        {
            return doc.VisibleImageRect(f) is { } r && !doc.Printable.Contains(r, 0.2);
        });
        if (clipped > 0)
            issues.Add(new PrintIssue(true, clipped == 1
                ? "Yhden kuvan osa jää tulostusalueen ulkopuolelle ja leikkautuu (punainen)."
                : $"{clipped} kuvan osa jää tulostusalueen ulkopuolelle ja leikkautuu (punainen)."));

        // A text sticking out gets cut just like an image does.
        var clippedTexts = doc.Texts.Count(t => !doc.Printable.Contains(TextRenderer.PageBounds(t), 0.2));
        if (clippedTexts > 0)
            issues.Add(new PrintIssue(true, clippedTexts == 1
                ? "Yksi teksti ulottuu tulostusalueen ulkopuolelle."
                : $"{clippedTexts} tekstiä ulottuu tulostusalueen ulkopuolelle."));

        var weak = doc.WeakImages().ToList();
        if (weak.Count > 0)
        {
            var names = string.Join(", ", weak.Take(MaxListed).Select(w =>
                $"{Path.GetFileName(w.frame.Image.Path)} ({w.dpi:0} dpi)"));
            var more = weak.Count > MaxListed ? $" ja {weak.Count - MaxListed} muuta" : "";
            issues.Add(new PrintIssue(true,
                $"Heikko tarkkuus (alle {Resolution.FairDpi:0} dpi): {names}{more}. " +
                "Kuvan voi suurentaa tekoälyllä: hiiren oikea nappi kuvan päällä."));
        }

        if (doc.CropMarks && !PageRenderer.CropMarksFit(doc))
            issues.Add(new PrintIssue(true, "Leikkuumerkeille ei ole tilaa tulostusalueella."));

        // Shrinking to fit is intended, so this is informational, not a problem to warn about.
        var scale = doc.OutputTransform.scale;
        // The margin keeps a scale that is 1 apart from rounding from producing the note; 0.873
        // shows as "87.3 %".
        if (scale < 0.9999)
            issues.Add(new PrintIssue(false,
                $"Sovitettu tulostusalueelle: koko {scale * 100.0:0.0} % alkuperäisestä."));

        if (doc.Borderless)
            issues.Add(new PrintIssue(false,
                "Reunaton: ajuri voi suurentaa kuvaa hieman, joten reunoilta voi leikkautua."));

        if (doc.Rotate180)
            issues.Add(new PrintIssue(false,
                "”Tulosta ylösalaisin” on valittu: caldaren tulostuu paperille 180° käännettynä. " +
                "Esikatselu näyttää sen oikein päin."));

        return issues;
    }
}

/// <summary>
/// A to-scale view of the paper with the images and the printable area marked, showing before
/// printing what will be cut off.
/// </summary>
internal sealed class PrintPreviewCanvas : FrameworkElement
{
    private PageDocument? _doc;

    public void Show(PageDocument doc)
    {
        _doc = doc;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(217, 220, 225)), null, new Rect(RenderSize));
        var doc = _doc;
        // Below 60 px there is no usable room once the 14 px margin on each side is taken.
        if (doc is null || ActualWidth < 60 || ActualHeight < 60) return;

        // Fits the page inside a 14 px margin and centres it. E.g. a 400×300 control and a 210×297
        // page give s = min(372/210, 272/297) ≈ 0.916, ox ≈ 103.8 and oy = 14.
        var s = Math.Min((ActualWidth - 28) / doc.PageWidth, (ActualHeight - 28) / doc.PageHeight);
        var ox = (ActualWidth - doc.PageWidth * s) / 2;
        var oy = (ActualHeight - doc.PageHeight * s) / 2;
        var page = new Rect(ox, oy, doc.PageWidth * s, doc.PageHeight * s);

        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), null, Rect.Offset(page, 3, 3));
        dc.DrawRectangle(Brushes.White, null, page);
        // Nothing is drawn outside the paper; the Pop at the end removes this clip.
        dc.PushClip(new RectangleGeometry(page));
        PageRenderer.DrawBackground(dc, doc, s, ox, oy);

        Func<Frame, System.Windows.Media.Imaging.BitmapSource> src = f => f.Image.Preview(f.QuarterTurns, f.Crop);
        PageRenderer.DrawImages(dc, doc, src, s, ox, oy, null);
        PageRenderer.DrawCropMarks(dc, doc, s, ox, oy);
        // Text is rendered at device pixels, s times the monitor DPI scale.
        TextRenderer.Draw(dc, doc, src, s, s * VisualTreeHelper.GetDpi(this).DpiScaleX, false, ox, oy, int.MaxValue);

        // The printable area itself, dimmed outside it; the parts of images outside it are shown in red.
        var rect = PageRenderer.ToRect(doc.Printable, s, ox, oy);
        // dim is the page minus the printable area. Intersecting each image with it leaves only
        // the part that will be cut. Texts are not marked red.
        var dim = Geometry.Combine(new RectangleGeometry(page), new RectangleGeometry(rect),
            GeometryCombineMode.Exclude, null);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(70, 90, 90, 90)), null, dim);
        var red = new SolidColorBrush(Color.FromArgb(150, 220, 30, 30));
        foreach (var f in doc.Frames)
            if (doc.VisibleImageRect(f) is { } a)
                dc.DrawGeometry(red, null,
                    Geometry.Combine(new RectangleGeometry(PageRenderer.ToRect(a, s, ox, oy)), dim,
                        GeometryCombineMode.Intersect, null));
        var outline = new Pen(new SolidColorBrush(Color.FromRgb(43, 108, 176)), 1) { DashStyle = DashStyles.Dash };
        dc.DrawRectangle(null, outline, rect);
        dc.Pop();
    }
}
