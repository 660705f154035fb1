using Caldaren.Core;

namespace Caldaren.App;

// The pages being edited together with the shared step: every structural command — rebuild,
// layout, slot fill — works on all of them at once, so the pages never drift apart.
public sealed class PageSet {
    private readonly List<PageDocument> _pages = [new PageDocument()];

    public IReadOnlyList<PageDocument> Pages => _pages;
    public int Index { get; private set; }

    public int Count => _pages.Count;
    public PageDocument Current => _pages[Index];
    public bool HasImages => _pages.Any(HasImage);

    public static bool HasImage(PageDocument page) => page.Frames.Any(f => f.Image is not null);
    public static bool HasContent(PageDocument page) => page.Frames.Any(f => f.HasContent) || page.Texts.Count > 0;

    public void GoTo(int index) => Index = Math.Clamp(index, 0, _pages.Count - 1);

    public void Replace(IReadOnlyList<PageDocument> pages, int index) {
        _pages.Clear();
        // An empty list becomes one blank page, so Current always exists.
        _pages.AddRange(pages.Count > 0 ? pages : [new PageDocument()]);
        Index = Math.Clamp(index, 0, _pages.Count - 1);
    }

    // Put the current page's sheet settings onto every other page.
    public void SyncSettings() {
        foreach (var page in _pages.Where(p => p != Current))
            Current.CopySettingsTo(page);
    }

    public void AddPage() {
        var page = new PageDocument();
        Current.CopySettingsTo(page);
        page.RebuildFrames();
        // The new page goes right after the current one and becomes current.
        _pages.Insert(++Index, page);
    }

    public void RemoveCurrent() {
        // The last page is never removed, only emptied.
        if (_pages.Count == 1) {
            Current.Texts.Clear();
            if (Current.IsFree)
                Current.Frames.Clear();
            else
                Current.Frames.ForEach(f => f.SetImage(null));
            return;
        }
        _pages.RemoveAt(Index);
        Index = Math.Min(Index, _pages.Count - 1);
    }

    public int Rebuild() {
        SyncSettings();
        if (Current.IsFree) {
            // Free pages only re-offset what already exists; there is no layout to rebuild.
            _pages.ForEach(p => { p.RebuildFrames(); p.ClampTexts(); });
            return 0;
        }

        var cells = LayoutEngine.Build(Current.Template, Current.PageWidth, Current.PageHeight, Current.RotateCells);
        // Pages whose frames still match the layout's cells keep their frames and content — no reset at all.
        if (cells.Count > 0 && _pages.All(p => p.Frames.Select(f => f.Rect).SequenceEqual(cells))) {
            _pages.ForEach(p => p.ClampTexts());
            return 0;
        }

        var content = _pages.SelectMany(p => p.Frames).Where(f => f.Image is not null).ToList();
        // With no pictures, the old page count is kept so texts stay on their own pages; otherwise
        // only as many pages as the pictures need.
        return Distribute(content, content.Count == 0 ? _pages.Count : 1);
    }

    // Automatic layout for the imported images: they are spread over as many pages as the
    // layout needs, with the given fit and auto-orientation.
    public int AutoLayout(IEnumerable<ImageAsset> images, FitMode fit, bool autoRotate) {
        var content = images.Select(i => new Frame { Image = i, Fit = fit, AutoRotate = autoRotate }).ToList();
        var skipped = Distribute(content, 1);
        Index = 0;
        return skipped;
    }

    /// <summary>
    /// On free pages only slots count as places; on template pages every frame without content
    /// does.
    /// </summary>
    private static IEnumerable<Frame> EmptyPlaces(PageDocument page) =>
        page.Frames.Where(f => !f.HasContent && (f.Slot || !page.IsFree));

    public int FillSlots(IReadOnlyList<ImageAsset> images) {
        var next = 0;
        foreach (var page in _pages)
            next = Fill(page, images, next);
        // Surplus images get a fresh copy of the first page's layout, without its pictures.
        while (next < images.Count) {
            var copy = CopyLayout(_pages[0]);
            var after = Fill(copy, images, next);
            // A copy that takes no picture would loop forever, so filling stops here.
            if (after == next)
                break;              // the model has no places at all
            next = after;
            _pages.Add(copy);
        }
        Index = 0;
        return images.Count - next;
    }

    // Fills the page's empty places with the images from `next` on, in order.
    private static int Fill(PageDocument page, IReadOnlyList<ImageAsset> images, int next) {
        foreach (var place in EmptyPlaces(page).ToList()) {
            if (next >= images.Count)
                break;
            place.SetImage(images[next++]);
            place.AutoRotate = true;
            place.ApplyAutoRotation();
        }
        return next;
    }

    private static PageDocument CopyLayout(PageDocument source) {
        var copy = new PageDocument();
        source.CopySettingsTo(copy);
        copy.Background = source.Background;
        // The places and their adornments, without any pictures.
        foreach (var frame in source.Frames)
            if (!source.IsFree || frame.Slot || frame.Image is null || frame.Fixed) {
                var place = frame.Clone();
                place.Slot = frame.Slot;
                place.Locked = frame.Locked;
                // Fixed frames keep their picture.
                if (!frame.Fixed && frame.Image is not null)
                    place.SetImage(null);
                copy.Frames.Add(place);
            }
        copy.Texts.AddRange(source.Texts.Select(t => t.Clone()));
        return copy;
    }

    // Spreads the content over freshly built pages, as many as it needs; each old page's texts
    // land on the new page at the same position (or the last one) and are clamped onto its sheet.
    private int Distribute(List<Frame> content, int minimumPages) {
        // The template takes the current page's settings before the page list is cleared.
        var template = new PageDocument();
        Current.CopySettingsTo(template);
        var cells = LayoutEngine.Build(template.Template, template.PageWidth, template.PageHeight, template.RotateCells).Count;

        // Ceiling division: 7 pictures on a 4-cell layout give (7 + 3) / 4 = 2 pages. A layout
        // with no cells yields one page, and every picture comes back as skipped.
        var pageCount = cells == 0 ? 1 : Math.Max(minimumPages, (content.Count + cells - 1) / cells);
        // Texts are captured before the pages are cleared, since the new pages are built from
        // scratch.
        var texts = _pages.Select(p => p.Texts.ToList()).ToList();
        _pages.Clear();
        var next = 0;
        for (var i = 0; i < pageCount; i++) {
            var page = new PageDocument();
            template.CopySettingsTo(page);
            page.RebuildFrames();
            foreach (var frame in page.Frames) {
                if (next >= content.Count)
                    break;
                frame.CopyContentFrom(content[next++]);
                frame.ApplyAutoRotation();
            }
            _pages.Add(page);
        }
        for (var i = 0; i < texts.Count; i++)
            _pages[Math.Min(i, _pages.Count - 1)].Texts.AddRange(texts[i]);
        _pages.ForEach(p => p.ClampTexts());
        Index = Math.Min(Index, _pages.Count - 1);
        return content.Count - next;
    }
}
