/*
 * Builds a collapsed section for picking an artistic style and tuning its size, strength and
 * number of colour levels. The combo box and three sliders write into the image look through
 * Change. A Sync step added to _sync puts the stored style back into the combo and hides the
 * sliders that don't apply to it.
 */
using System.Windows;
using System.Windows.Controls;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>The artistic rendering settings.</summary>
public sealed partial class LookPanel
{
    void BuildStyle(Panel content)
    {
        var styleBody = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
        var style = new Expander
        {
            Header = new TextBlock
            {
                Text = "Tyyli (piirros, maalaus, pikselit…)",
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Muuttaa kuvan taidetyyliseksi. Toimii kokonaan koneellasi, eikä kuvaa lähetetä minnekään.",
            },
            Content = styleBody,
            Margin = new Thickness(0, 8, 0, 4),
            IsExpanded = false,
        };
        content.Children.Add(style);

        var combo = new ComboBox { Margin = new Thickness(0, 2, 0, 4) };
        foreach (var art in ArtStyles.All)
            combo.Items.Add(new ComboBoxItem { Content = ArtStyles.Name(art), ToolTip = ArtStyles.Tip(art), Tag = art });
        combo.SelectionChanged += (_, _) =>
        {
            // Picking the style that is already stored keeps the look as it is, so WithStyle runs
            // only on a real switch.
            if (!_syncing && combo.SelectedItem is ComboBoxItem { Tag: ArtStyle art })
                Change(l => l.Style == art ? l : ArtStyles.WithStyle(l, art));
        };
        styleBody.Children.Add(combo);
        // How coarse or big the strokes are: its meaning depends on the style
        var size = Slider(styleBody, "Koko", 0, 1,
            l => l.StyleSize, (l, v) => l with { StyleSize = Math.Round(v * 20) / 20 },
            v => $"{v * 100:0} %", rest: 0.5);
        // Size and strength are stored in steps of 0.05: 0.63 gives 12.6, rounds to 13, stores
        // 0.65.
        var amount = Slider(styleBody, "Voimakkuus", 0, 1,
            l => l.StyleAmount, (l, v) => l with { StyleAmount = Math.Round(v * 20) / 20 },
            v => $"{v * 100:0} %", rest: 1);
        // A rest of -1000 lies far outside 2 to MaxLevels, so the snap-to-rest check never fires
        // for this slider.
        var levels = Slider(styleBody, "Värisävyjä", 2, ArtStyles.MaxLevels,
            l => l.StyleLevels, (l, v) => l with { StyleLevels = (int)Math.Round(v) },
            v => v >= ArtStyles.MaxLevels ? "kaikki" : $"{v:0}", rest: -1000);
        void Sync()
        {
            var t = _frame!.Look;
            // Selecting the matching item raises SelectionChanged, but Sync runs inside Show while
            // _syncing is true, so the handler ignores it.
            foreach (ComboBoxItem item in combo.Items)
                if (item.Tag is ArtStyle art && art == t.Style) combo.SelectedItem = item;
            bool on = t.Style != ArtStyle.None;
            size.Visibility = amount.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The levels slider shows only when a style is on and that style uses levels.
            levels.Visibility = on && ArtStyles.UsesLevels(t.Style) ? Visibility.Visible : Visibility.Collapsed;
            // The caption is the first child of the row that Slider builds. That child order is
            // relied on here to relabel it for each style.
            if (size.Children[0] is TextBlock label) label.Text = ArtStyles.SizeLabel(t.Style);
        }
        _sync.Add(Sync);
    }
}
