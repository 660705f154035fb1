using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Tietoja-ikkuna: versio, kolmansien osapuolten lisenssit ja ladatut tekoälymallit, jotka voi
/// poistaa koneelta.
/// </summary>
public sealed class AboutDialog : Window
{
    private readonly ModelStore _models;
    private readonly Action<AiModel> _removeModel;
    private readonly StackPanel _modelList = new();
    private readonly TextBox _licenseText;

    /// <summary>
    /// <paramref name="removeModel"/> deletes a model; the owner first releases the sessions that
    /// keep the file open.
    /// </summary>
    public AboutDialog(Window owner, ModelStore models, Action<AiModel> removeModel)
    {
        _models = models;
        _removeModel = removeModel;
        Owner = owner;
        Title = "Tietoja – Caldaren";
        Width = 560;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = $"Caldaren {UpdateController.AppVersion}", FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(Heading("Tekoälymallit tällä koneella"));
        panel.Children.Add(_modelList);
        panel.Children.Add(Heading("Lisenssit"));
        _licenseText = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 180,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        foreach (var component in Licenses.All)
        {
            // The text is read only when asked for; a missing one is told in the text box.
            var show = SmallButton("Näytä", () =>
            {
                try { _licenseText.Text = component.Name + "\n\n" + component.Text(); }
                catch (InvalidOperationException e) { _licenseText.Text = e.Message; }
                _licenseText.Visibility = Visibility.Visible;
                _licenseText.ScrollToHome();
            });
            panel.Children.Add(Row($"{component.Name} ({component.License})", show));
        }
        panel.Children.Add(_licenseText);

        var close = new Button { Content = "Sulje", IsCancel = true, IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var body = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(close, Dock.Bottom);
        body.Children.Add(close);
        body.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = body;
        ShowModels();
    }

    private void ShowModels()
    {
        _modelList.Children.Clear();
        foreach (var model in AiModels.All.Where(_models.IsInstalled))
        {
            var file = new FileInfo(_models.PathOf(model));
            long size = file.Exists ? file.Length : model.Size;
            var remove = SmallButton("Poista", () => Remove(model));
            // Sizes are in decimal megabytes, as in the download question.
            _modelList.Children.Add(Row($"{model.Name} – {model.Purpose}, {size / 1_000_000.0:0.0} Mt", remove));
        }
        if (_modelList.Children.Count == 0)
            _modelList.Children.Add(new TextBlock
            {
                Text = "Tekoälymalleja ei ole ladattu. Malli ladataan, kun sitä käyttävää toimintoa käytetään ensimmäisen kerran.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
            });
    }

    private void Remove(AiModel model)
    {
        if (MessageBox.Show(this, $"Poistetaanko tekoälymalli {model.Name} tältä koneelta? Se ladataan uudelleen, kun " +
                $"toimintoa ({model.Purpose.ToLowerInvariant()}) käytetään.", "Caldaren",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            _removeModel(model);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Mallia ei voitu poistaa.\n\n{e.Message}", "Caldaren",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        ShowModels();
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
        Margin = new Thickness(0, 14, 0, 4),
    };

    private static DockPanel Row(string text, Button button)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Button SmallButton(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => click();
        return button;
    }
}
