/*
 * Holds the static choice lists for image order, bleed and shapes, and a set of parameterless menu
 * entry points that reuse the toolbar click handlers. Each entry passes this window as sender and
 * a new RoutedEventArgs. The Can* predicates read the IsEnabled state of the matching buttons, so
 * menu availability follows whatever last set those buttons.
 */
using Caldaren.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;
using System.Net.Http;

namespace Caldaren.App;

public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    /// <summary>
    /// Every value of ImageOrder, in declaration order, as Enum.GetValues returns them.
    /// </summary>
    private static readonly ImageOrder[] OrderChoices = Enum.GetValues<ImageOrder>();
    /// <summary>
    /// The first entry, 0, is the no-bleed choice.
    /// </summary>
    private static readonly double[] BleedChoices = [0, 1, 2, 3, 5];

    private static readonly TimeSpan AutoSaveInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Each entry pairs a display name with a style and a default width and height; the line entry
    /// is given a height of 1.
    /// </summary>
    private static readonly (string Name, ShapeStyle Style, double W, double H)[] ShapeChoices =
    [
        ("Suorakulmio", new ShapeStyle(), 60, 40),
        ("Ellipsi", new ShapeStyle { Kind = ShapeKind.Ellipse }, 50, 50),
        ("Viiva", ShapeStyle.Line, 100, 1),
    ];

    /// <summary>
    /// A single HttpClient shared by the whole class, created once when the type is initialized.
    /// </summary>
    private static readonly HttpClient ModelHttp = CreateModelHttp();

    void MenuNew() => New_Click(this, new RoutedEventArgs());

    void MenuOpen() => Open_Click(this, new RoutedEventArgs());

    void MenuSave() => Save_Click(this, new RoutedEventArgs());

    void MenuSaveAs() => SaveAs_Click(this, new RoutedEventArgs());

    void MenuExportImages() => ExportImages_Click(this, new RoutedEventArgs());

    void MenuSaveTemplateAs() => SaveTemplateAs();

    void MenuOpenTemplate() => OpenTemplate_Click(this, new RoutedEventArgs());

    void MenuAddImages() => AddImages_Click(this, new RoutedEventArgs());

    void MenuOpenFolder() => OpenFolder_Click(this, new RoutedEventArgs());

    void MenuAutoLayout() => AutoLayout_Click(this, new RoutedEventArgs());

    bool CanAutoLayout() => AutoLayoutButton.IsEnabled;

    void MenuPdf() => Pdf_Click(this, new RoutedEventArgs());

    void MenuImageExport() => ImageExport_Click(this, new RoutedEventArgs());

    bool CanUndo() => UndoButton.IsEnabled;

    bool CanRedo() => RedoButton.IsEnabled;

    void MenuSelectAll()
    {
        // Focus returns to the view after selecting, so keyboard input goes to it.
        View.SelectAll();
        View.Focus();
    }

    bool IsFreeLayout() => _document.IsFree;

    /// <summary>
    /// True when either an item or a text is selected.
    /// </summary>
    bool HasSelection() => View.Selected != null || View.SelectedText != null;

    void MenuAddText() => AddText_Click(this, new RoutedEventArgs());

    void MenuAddTextBox() => AddTextBox_Click(this, new RoutedEventArgs());

    void MenuClear() => Clear_Click(this, new RoutedEventArgs());

    void MenuAddPage() => AddPage_Click(this, new RoutedEventArgs());

    void MenuRemovePage() => RemovePage_Click(this, new RoutedEventArgs());

    bool CanRemovePage() => RemovePageButton.IsEnabled;

    void MenuPrevious() => Previous_Click(this, new RoutedEventArgs());

    bool CanGoPrevious() => PreviousButton.IsEnabled;

    void MenuNext() => Next_Click(this, new RoutedEventArgs());

    bool CanGoNext() => NextButton.IsEnabled;

    /// <summary>
    /// Unlike the other menu entries, this one goes through Press with the button itself rather
    /// than calling a click handler directly.
    /// </summary>
    void MenuFitPaper() => Press(FitPaperButton);
}
