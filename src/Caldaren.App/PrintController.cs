namespace Caldaren.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Caldaren.Core;

/// <summary>
/// Tulostinasetukset, kalibrointi ja tulostus.
/// </summary>
public sealed partial class PrintController
{
    private readonly IPrintHost _host;

    public PrintController(IPrintHost host) => _host = host;

    /// <summary>Valittu tulostin, tai <c>null</c>, jos sitä ei voitu avata.</summary>
    public PrinterService? Printer { get; private set; }

    /// <summary>Arkin vahvistettu asetus tulostusalueineen.</summary>
    public PageSetup? Setup { get; private set; }

    /// <summary>Valitun tulostimen kalibrointi, tai <c>null</c>.</summary>
    public Caldaren.Core.PrintCalibration Calibration
    {
        get
        {
            // A stored calibration that equals the default counts as none, so callers get null
            // just as when nothing is stored.
            if (Printer is { } p
                && _host.Settings.Calibrations.TryGetValue(p.Name, out var c)
                && !c.IsDefault)
            {
                return c.Sanitized();
            }

            return null;
        }
    }

    /// <summary>Nykyinen caldaren.</summary>
    private PageDocument Document => _host.Document;

    /// <summary>
    /// Asettaa tulostimen. Jos sitä ei voitu avata, näytetään virhe eikä tulostinta ole valittuna.
    /// </summary>
    public void Select(string name)
    {
        // This is cleared first so that a failed open leaves no printer selected, rather than the
        // previous one.
        Printer = null;
        if (name is not null)
        {
            try
            {
                Printer = new PrinterService(name);
            }
            catch (Exception ex) when (PrinterService.IsPrinterError(ex))
            {
                _host.ShowError("Tulostinta ”" + name + "” ei voitu avata", ex);
            }
        }

        // This runs even when the name is null or the open failed, so Setup and the printable area
        // follow the selection.
        UpdateSetup();
    }

    /// <summary>
    /// Laskee arkin tulostusasetuksen valitulle tulostimelle: paperikoko, suunta ja rajattomuus.
    /// Jos tulostinta ei voitu lukea, näytetään virhe.
    /// </summary>
    public void UpdateSetup()
    {
        // This is cleared first, so a failed read leaves Setup null and ReadyToPrint treats it as
        // no printer.
        Setup = null;
        if (Printer is not null)
        {
            try
            {
                Setup = Printer.Prepare(Document.Paper, Document.Landscape,
                    Document.Borderless);
            }
            catch (Exception ex) when (PrinterService.IsPrinterError(ex))
            {
                _host.ShowError("Tulostimen asetusten luku epäonnistui", ex);
            }
        }

        // Asettelu-UI seuraa sitä aluetta, jolle tässä ajurissa ja paperissa piirretään.
        Document.DriverPrintable = Setup?.Printable ?? Document.Page;

        // Borderless is only turned off when the driver lacks it. A supported choice is kept even
        // if the validated ticket dropped it.
        if (Setup is { } s && !s.BorderlessSupported)
        {
            Document.Borderless = false;
        }

        // This runs after every document change above, so the page settings UI shows the forced
        // values.
        _host.SyncPageSettings();
    }

    /// <summary>Tulostimen ajurin omat asetukset, arkin pystyyn/vaakaan ja rajattomaan mukaan.</summary>
    public bool EditDriverSettings()
    {
        if (Printer is null || Setup is null)
        {
            return false;
        }

        try
        {
            if (!Printer.ShowDriverDialog(new WindowInteropHelper(_host.Owner).Handle, Setup.Ticket))
            {
                return false;
            }
        }
        catch (Exception ex) when (PrinterService.IsPrinterError(ex))
        {
            _host.ShowError("Ajurin asetusikkunaa ei voitu avata", ex);
            return false;
        }

        // A driver size that matches no known paper leaves the document's paper unchanged.
        if (Printer.TicketPaper is { } paper)
        {
            Document.Paper = paper;
        }

        // The orientation is kept when the ticket leaves it unspecified.
        Document.Landscape = Printer.TicketLandscape ?? Document.Landscape;
        Document.Borderless = Printer.TicketBorderless;
        return true;
    }

    /// <summary>Säädetään venyttelyn kompensaatio tulostuksen jälkeen mitatusta arkista.</summary>
    public void Calibrate()
    {
        if (Printer is null)
        {
            return;
        }

        var current = Calibration ?? new Caldaren.Core.PrintCalibration();
        var result = Dialogs.AskCalibration(_host.Owner, Printer.Name, current);
        if (result is null)
        {
            return;
        }

        // A default result removes the entry instead of storing it, matching how Calibration
        // ignores default values.
        if (result.IsDefault)
        {
            _host.Settings.Calibrations.Remove(Printer.Name);
        }
        else
        {
            _host.Settings.Calibrations[Printer.Name] = result.Sanitized();
        }

        _host.SaveSettings();
        _host.SetStatus(
            result.IsDefault
                ? "Kalibrointi poistettu."
                : "Kalibrointi tallennettu. Tulosta testiarkki uudelleen tarkistaaksesi sen.",
            false);
    }

    /// <summary>
    /// Tulostaa annetut arkit. Ennen tulostusta varoitetaan leikkautuvasta sisällöstä ja kuvien
    /// tarkkuudesta. Kopioiden määrä luetaan käyttäjän asetuksesta.
    /// </summary>
    public void Print(IReadOnlyList<PageDocument> pages)
    {
        // This check comes before ReadyToPrint, so an empty sheet does not re-read the printer or
        // open any dialog.
        if (!pages.Any(PageSet.HasContent))
        {
            _host.SetStatus("Arkilla ei ole vielä kuvia eikä tekstejä.", true);
            return;
        }

        if (!this.ReadyToPrint())
        {
            return;
        }

        int requestedCopies = _host.ReadCopies();

        // This counts sheets, so a sheet with both clipped images and clipped texts counts once.
        int clipped = pages.Count(p => p.HasClippedImages || HasClippedTexts(p));
        if (clipped > 0
            && MessageBox.Show(
                  _host.Owner,
                  (pages.Count > 1 ? $"{clipped} arkilla osa" : "Osa")
                  + " sisällöstä on tulostusalueen ulkopuolella ja leikkautuu.\n\nTulostetaanko silti?",
                  "Caldaren",
                  MessageBoxButton.YesNo,
                  MessageBoxImage.Warning)
              != MessageBoxResult.Yes)
        {
            return;
        }

        // Tarkistetaan kuvien tarkkuus ennen tulostusta.
        if (!_host.ConfirmResolution(pages, "Tulostetaanko"))
        {
            return;
        }

        // Only several sheets ask for a final confirmation. A single sheet goes straight to
        // sending.
        if (pages.Count > 1
            && MessageBox.Show(
                   _host.Owner,
                   $"Tulostetaanko {pages.Count} arkkia ({Document.Paper.Name}), kopioita {requestedCopies}, tulostimelle ”{Printer!.Name}”?",
                   "Caldaren",
                   MessageBoxButton.YesNo,
                   MessageBoxImage.Question)
               != MessageBoxResult.Yes)
        {
            return;
        }

        // The calibration is read once, so every page in the job uses the same value.
        var calibration = Calibration;
        this.Send(
            pages.Count == 1 ? "Caldaren – kuvat" : $"Caldaren – {pages.Count} arkkia",
            pages,
            page => PageRenderer.CreatePrintVisual(page, calibration, false),
            requestedCopies);
    }

    /// <summary>
    /// Tulostaa valitulle tulostimelle testiarkin kalibroinnin tarkistamista varten.
    /// </summary>
    public void PrintTest()
    {
        if (!this.ReadyToPrint())
        {
            return;
        }

        if (MessageBox.Show(
                _host.Owner,
                $"Tulostetaanko testiarkki ({Document.Paper.Name}) tulostimelle ”{Printer!.Name}”?",
                "Caldaren",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            return;
        }

        var calibration = Calibration;
        var name = Printer!.Name;
        this.Send(
            "Caldaren – testiarkki",
            [Document],
            page => PageRenderer.CreateTestVisual(page, name, calibration),
            1);
    }

    /// <summary>Onko arkilla tekstejä, jotka ulottuvat tulostusalueen ulkopuolelle.</summary>
    public static bool HasClippedTexts(PageDocument page) =>
        page.Texts.Any(t => !page.Printable.Contains(TextRenderer.PageBounds(t), 0.2));

    /// <summary>
    /// Päivittää tulostusasetukset ja tarkistaa, että tulostin on valittu ja sen ajuri hyväksyy
    /// arkin paperikoon.
    /// </summary>
    private bool ReadyToPrint()
    {
        // UpdateSetup can change the printable area and turn off borderless, so the views are
        // refreshed before the checks and dialogs.
        this.UpdateSetup();
        _host.RefreshAll();
        if (Printer is null || Setup is null)
        {
            _host.SetStatus("Valitse ensin tulostin.", true);
            return false;
        }

        // When the driver substitutes another size, printing is blocked rather than sent on the
        // wrong paper.
        if (!Setup.PaperSupported)
        {
            MessageBox.Show(
                _host.Owner,
                "Tulostimen ajuri ei hyväksy paperikokoa " + Document.Paper.Name
                + ", joten tulostus estettiin.\n\nValitse toinen paperi tai luo "
                + "mukautettu koko kohdassa ”Ajurin asetukset”.",
                "Caldaren",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Lähettää arkit valitulle tulostimelle taustalla. Edistyminen ja peruutus kulkevat ikkunan
    /// taustatyön kautta, ja virheet kirjataan lokiin.
    /// </summary>
    private async void Send(string jobName, IReadOnlyList<PageDocument> pages,
        Func<PageDocument, System.Windows.Media.Visual> createVisual, int copies)
    {
        if (_host.Work.ReportBusy())
        {
            return;
        }

        // The ticket is prepared again with the copy count; Setup holds one copy only.
        System.Printing.PrintTicket ticket;
        try
        {
            ticket = Printer!.Prepare(Document.Paper, Document.Landscape, Document.Borderless, copies).Ticket;
        }
        catch (Exception ex) when (PrinterService.IsPrinterError(ex))
        {
            _host.ShowError("Tulostimen asetusten luku epäonnistui", ex);
            return;
        }

        // The pages are copied here on the UI thread and drawn on the print thread, so edits made
        // while the job runs do not reach it.
        List<PageDocument> snapshot = pages.Select(PrintJob.Snapshot).ToList();
        var size = new Size(Units.MmToDip(Document.PageWidth), Units.MmToDip(Document.PageHeight));
        using var cancel = _host.Work.Begin("Tulostus", "Tulostetaan arkkia", snapshot.Count);
        _host.SetStatus($"Lähetetään tulostimelle ”{Printer.Name}”…", false);
        try
        {
            await PrintJob.RunAsync(Printer.Name, ticket, jobName, snapshot.Count, size,
                i => createVisual(snapshot[i]), new Progress<int>(_host.Work.Progress), cancel.Token);
            _host.SetStatus(snapshot.Count == 1
                ? "Arkki lähetetty tulostimelle."
                : $"{snapshot.Count} arkkia lähetetty tulostimelle.", false);
        }
        catch (OperationCanceledException)
        {
            _host.SetStatus("Tulostus peruttiin.", true);
        }
        catch (Exception ex) when (PrinterService.IsPrinterError(ex))
        {
            _host.ShowError("Tulostus epäonnistui", ex);
        }
        finally
        {
            _host.Work.End();
        }
    }
}
