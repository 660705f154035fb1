/*
 * Builds and runs a modal WPF print preview that shows one page at a time on a PrintPreviewCanvas.
 * Beside it sit the printer, the paper and printable sizes, the print issues and a fix button,
 * with paging and print buttons below. The event handlers share the locals index, changed and
 * action with the local function ShowPage, which redraws everything for the current index. The fix
 * goes through the caller's fixPrintArea callback. On close, Result reports whether any fix
 * changed a page, which print button ended the dialog, and the page last shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Tulostuksen esikatselu: arkki mittakaavassa, tulostusalue ja huomautukset. Leikkautuvat kuvat voi
/// siirtää tulostusalueelle, ja arkin tai kaikki arkit voi tulostaa suoraan.
/// </summary>
public static class PrintPreviewDialog
{
    public enum PreviewAction { None, PrintCurrent, PrintAll }

    /// <summary>
    /// <paramref name="Changed"/> is true when a page was changed through the fix; <paramref name="Page"/>
    /// is the page shown when the dialog closed.
    /// </summary>
    public sealed record Result(bool Changed, PreviewAction Action, PageDocument? Page);

    public static Result Show(Window owner, IReadOnlyList<PageDocument> pages, int start, string? printerName,
        bool paperSupported, LengthUnit unit, Func<PageDocument, bool> fixPrintArea, bool canPrint)
    {
        // Math.Max keeps the upper bound at zero for an empty list. For example, start 7 with 3
        // pages gives index 2, and start −1 gives 0.
        int index = Math.Clamp(start, 0, Math.Max(0, pages.Count - 1));
        bool changed = false;
        var action = PreviewAction.None;

        var canvas = new PrintPreviewCanvas { MinWidth = 420, MinHeight = 520 };
        var side = new StackPanel { Width = 280, Margin = new Thickness(12, 0, 0, 0) };
        side.Children.Add(new TextBlock
        {
            Text = printerName is null ? "Tulostinta ei ole valittu." : $"Tulostin: {printerName}",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
        });
        var paper = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        side.Children.Add(paper);
        var issues = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        side.Children.Add(issues);
        var fix = new Button
        {
            Content = "Siirrä kuvat tulostusalueelle",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Siirtää leikkautuvat kuvat tulostusalueen sisään. Ruudukossa arkki sovitetaan tulostusalueelle.",
        };
        side.Children.Add(fix);
        var fixNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0) };
        side.Children.Add(fixNote);
        side.Children.Add(new TextBlock
        {
            Text = "Katkoviiva on tulostusalue. Punainen osa kuvasta jää tulostumatta.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            FontSize = 11,
            Margin = new Thickness(0, 12, 0, 0),
        });

        var previous = BarButton("‹", "Edellinen arkki");
        var next = BarButton("›", "Seuraava arkki");
        var pageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        var printCurrent = BarButton("Tulosta tämä arkki", canPrint ? null : "Valitse ensin tulostin.");
        var printAll = BarButton("Tulosta kaikki arkit", canPrint ? null : "Valitse ensin tulostin.");
        var close = BarButton("Sulje", null);
        // Esc or Close ends ShowDialog with DialogResult false, so action stays None.
        close.IsCancel = true;
        // The tooltips set above explain why the print buttons are disabled.
        printCurrent.IsEnabled = printAll.IsEnabled = canPrint;
        // Paging and printing all make sense only with several pages.
        var several = pages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        previous.Visibility = next.Visibility = pageText.Visibility = printAll.Visibility = several;

        // LastChildFill is false so that the last docked button keeps its own width instead of
        // stretching across the bar.
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        bar.Children.Add(previous);
        bar.Children.Add(pageText);
        bar.Children.Add(next);
        // Each button docks right in turn, so Close ends up rightmost and "Tulosta tämä arkki"
        // leftmost of the three.
        foreach (var button in new[] { close, printAll, printCurrent })
        {
            DockPanel.SetDock(button, Dock.Right);
            bar.Children.Add(button);
        }

        var body = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(bar, Dock.Bottom);
        DockPanel.SetDock(side, Dock.Right);
        body.Children.Add(bar);
        body.Children.Add(side);
        // The canvas is added last so it fills whatever space the bottom bar and the side panel
        // leave.
        body.Children.Add(canvas);

        var window = new Window
        {
            Title = "Tulostuksen esikatselu",
            Owner = owner,
            Content = body,
            Width = 780,
            Height = 680,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        previous.Click += (_, _) => ShowPage(index - 1);
        next.Click += (_, _) => ShowPage(index + 1);
        // The fix edits the page through the caller's callback, then ShowPage redraws the canvas
        // and issue list from the page's new state.
        fix.Click += (_, _) =>
        {
            bool fixedAny = fixPrintArea(pages[index]);
            // The flag is OR-ed so that a later fix that moves nothing cannot clear an earlier
            // change.
            changed |= fixedAny;
            ShowPage(index);
            // This is set after ShowPage because ShowPage clears the note.
            fixNote.Text = fixedAny ? "" : "Kuvia ei voitu siirtää: lukitut kuvat pysyvät paikallaan.";
        };
        // Setting DialogResult on a modal window closes it, and ShowDialog then returns.
        printCurrent.Click += (_, _) => { action = PreviewAction.PrintCurrent; window.DialogResult = true; };
        printAll.Click += (_, _) => { action = PreviewAction.PrintAll; window.DialogResult = true; };

        // ShowPage runs only for a non-empty list, since Math.Clamp with a maximum of −1 would
        // throw. With no pages, previous and next stay hidden because the count is not above one.
        if (pages.Count > 0) ShowPage(index);
        window.ShowDialog();
        // The page returned is the one on screen at close, not necessarily the start page.
        return new Result(changed, action, pages.Count > 0 ? pages[index] : null);

        // Each call rebuilds every page-dependent control. It is used for paging and also after a
        // fix changes the current page.
        void ShowPage(int wanted)
        {
            index = Math.Clamp(wanted, 0, pages.Count - 1);
            var doc = pages[index];
            canvas.Show(doc);
            pageText.Text = $"Arkki {index + 1} / {pages.Count}";
            previous.IsEnabled = index > 0;
            next.IsEnabled = index < pages.Count - 1;
            fixNote.Text = "";
            string suffix = Units.Suffix(unit);
            var printable = doc.Printable;
            paper.Text = $"Paperi {doc.Paper.Name}, {(doc.Landscape ? "vaaka" : "pysty")}: " +
                         $"{Units.Number(doc.PageWidth, unit)} × {Units.Number(doc.PageHeight, unit)} {suffix}\n" +
                         $"Tulostusalue {Units.Number(printable.Width, unit)} × {Units.Number(printable.Height, unit)} {suffix}";
            issues.Children.Clear();
            // Warnings get a ⚠ prefix and red text, and other notes are grey. An empty list
            // instead shows one green all-clear line.
            List<PrintIssue> found = PrintIssues.For(doc, paperSupported);
            if (found.Count == 0)
                issues.Children.Add(Line("Ei huomautettavaa: arkki tulostuu kokonaan.", Brushes.DarkGreen));
            foreach (var issue in found)
                issues.Children.Add(Line((issue.Warning ? "⚠ " : "") + issue.Text,
                    issue.Warning ? Brushes.Firebrick : Brushes.DimGray));
            // After a fix that moved every clipped image inside the printable area, this hides the
            // button again.
            fix.Visibility = doc.HasClippedImages ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A null tip leaves the button without a tooltip.
    /// </summary>
    private static Button BarButton(string text, string? tip) => new()
    {
        Content = text,
        ToolTip = tip,
        Padding = new Thickness(10, 3, 10, 3),
        Margin = new Thickness(4, 0, 0, 0),
        MinWidth = 32,
    };

    private static TextBlock Line(string text, Brush color) => new()
    {
        Text = text,
        Foreground = color,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };
}
