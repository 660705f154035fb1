/*
 * Round-trip tests for Store. Settings, templates and styles saved through one Store are read back
 * by a second Store on the same folder. A folder without files yields defaults.
 */
using Caldaren.Core;

public class StoreTests
{
    [Fact]
    public void SettingsTemplatesAndStylesSurviveSaveAndLoad()
    {
        string folder = Path.Combine(Path.GetTempPath(), "caldaren-store-" + Guid.NewGuid());
        try
        {
            var store = new Store(folder);
            var settings = store.LoadSettings();
            settings.Unit = LengthUnit.Inches;
            settings.LayoutTemplates.Add("pohja.arp");
            settings.Calibrations["Tulostin"] = new PrintCalibration();
            settings.ImageExport = new ImageExportOptions(ExportFormat.Png, 150);
            store.SaveSettings(settings);
            store.SaveTemplates([new Template { Name = "Oma", Kind = TemplateKind.Grid, Columns = 3 }]);
            store.SaveStyles([new UserStyle()]);

            // A second instance reads from the folder, so nothing the first holds in memory can
            // make the test pass.
            var again = new Store(folder);
            var loaded = again.LoadSettings();
            Assert.Equal(LengthUnit.Inches, loaded.Unit);
            Assert.Equal(["pohja.arp"], loaded.LayoutTemplates);
            Assert.True(loaded.Calibrations.ContainsKey("Tulostin"));
            Assert.Equal(settings.ImageExport, loaded.ImageExport);
            var template = Assert.Single(again.LoadTemplates());
            Assert.Equal(("Oma", TemplateKind.Grid, 3), (template.Name, template.Kind, template.Columns));
            Assert.Single(again.LoadStyles());
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void MissingFilesGiveDefaults()
    {
        var store = new Store(Path.Combine(Path.GetTempPath(), "caldaren-none-" + Guid.NewGuid()));
        // Update checks default to on.
        Assert.True(store.LoadSettings().CheckUpdates);
        Assert.Empty(store.LoadTemplates());
        Assert.Empty(store.LoadStyles());
    }
}
