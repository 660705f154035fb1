/*
 * Wraps one Windows print queue. Its capabilities are read once at construction, and it keeps its
 * own print ticket, which starts from the user's ticket and is replaced when the driver dialog is
 * accepted. Prepare builds a ticket from a paper size, orientation, borderless flag and copy
 * count, merges it over that stored ticket and validates it against the queue. It then reports
 * whether the driver kept the paper size, which area it can print and whether borderless printing
 * is available. ShowDriverDialog passes the stored state through a DEVMODE buffer and the Win32
 * DocumentProperties call.
 */
namespace Caldaren.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;

/// <summary>
/// Tulostimen vahvistama arkin asetus: tulostuslippu, tulostusalue sekä paperikoon ja
/// rajattoman tulostuksen tuki.
/// </summary>
public sealed record PageSetup(
    PrintTicket      Ticket,
    Caldaren.Core.RectMm Printable,
    bool             PaperSupported,
    bool             BorderlessSupported,
    bool             Borderless);

/// <summary>
/// Tulostinjono, sen ominaisuudet ja käyttäjän tulostuslippu.
/// </summary>
public sealed class PrinterService
{
    /// <summary>Kuinka paljon median mitat saavat poiketa paperikoosta.</summary>
    private const double SizeToleranceMm = 1.0;

    /// <summary>DocumentProperties-kutsun tilat ja paluuarvo.</summary>
    private const int DM_OUT_BUFFER = 2;
    private const int DM_IN_PROMPT = 4;
    private const int DM_IN_BUFFER = 8;
    private const int IDOK = 1;

    /// <summary>
    /// Prepare uses these capabilities for its borderless, media-size and pages-per-sheet checks,
    /// but asks the queue again for the imageable area of each validated ticket.
    /// </summary>
    private readonly PrintQueue _queue;
    private readonly PrintCapabilities _capabilities;
    /// <summary>
    /// This is the only state that changes after construction. Only ShowDriverDialog replaces it,
    /// and every Prepare merges over it, so accepted driver choices carry into later tickets.
    /// </summary>
    private PrintTicket _ticket;

    public string Name => this._queue.FullName;

    public PrinterService(string name)
    {
        using var server = new LocalPrintServer();
        this._queue = server.GetPrintQueue(name);
        // The queue may have no per-user ticket, so the queue default is the fallback.
        this._ticket = this._queue.UserPrintTicket ?? this._queue.DefaultPrintTicket;
        this._capabilities = this._queue.GetPrintCapabilities();
    }

    /// <summary>Paikalliset ja yhdistetyt tulostinjonot aakkosjärjestyksessä.</summary>
    public static List<string> InstalledPrinters()
    {
        using var server = new LocalPrintServer();
        // Queue names are sorted by the current culture, ignoring case.
        return server
            .GetPrintQueues(
                [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .Select(q => q.FullName)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Windowsin oletustulostin, tai <c>null</c> jos sellaista ei ole.</summary>
    public static string? DefaultPrinter()
    {
        try
        {
            // With no default queue the conditional access yields null, and a PrintQueueException
            // also maps to null.
            return LocalPrintServer.GetDefaultPrintQueue()?.FullName;
        }
        catch (PrintQueueException)
        {
            return null;
        }
    }

    /// <summary>
    /// A ticket without a copy count counts as one copy.
    /// </summary>
    public int Copies => this._ticket.CopyCount ?? 1;

    /// <summary>Tulostuslipun suunta, tai <c>null</c> jos sitä ei ole määritetty.</summary>
    public bool? TicketLandscape => this._ticket.PageOrientation switch
    {
        PageOrientation.Landscape or PageOrientation.ReverseLandscape => true,
        PageOrientation.Portrait or PageOrientation.ReversePortrait => false,
        _ => null,
    };

    /// <summary>
    /// Onko tulostuslipussa valittu rajaton tulostus.
    /// </summary>
    public bool TicketBorderless => this._ticket.PageBorderless == PageBorderless.Borderless;

    /// <summary>Tunnettu paperikoko, joka vastaa tulostuslipun sivukokoa, tai <c>null</c>.</summary>
    public Caldaren.Core.PaperSize? TicketPaper =>
        Caldaren.Core.PaperSize.All.FirstOrDefault(p => Matches(this._ticket.PageMediaSize, p));

    /// <summary>
    /// Rakentaa tulostuslipun valitun paperin, suunnan, rajattomuuden ja kopiomäärän perusteella.
    /// Jos koko puuttuu ajurin mediatyypeistä, luodaan oma mukautettu media näiden mittojen pohjalta.
    /// <para>
    /// Kaatuu, jos tulostinta ei voida lukea (esim. se on poistettu välillä).
    /// </para>
    /// </summary>
    public PageSetup Prepare(Caldaren.Core.PaperSize paper, bool landscape, bool borderless, int copies = 1)
    {
        bool borderlessOk =
            this._capabilities.PageBorderlessCapability.Contains(PageBorderless.Borderless);

        // The current ticket's media is reused when it matches within tolerance. Otherwise the
        // first driver media that matches is used, and failing that a custom size built from the
        // paper's millimetres converted to DIP.
        var media = Matches(this._ticket.PageMediaSize, paper)
            ? this._ticket.PageMediaSize!
            : this._capabilities.PageMediaSizeCapability.FirstOrDefault(m => Matches(m, paper))
              ?? new PageMediaSize(
                  Caldaren.Core.Units.MmToDip(paper.WidthMm),
                  Caldaren.Core.Units.MmToDip(paper.HeightMm));

        // Copy counts of zero or below become 1.
        var providedTicket = new PrintTicket
        {
            PageMediaSize = media,
            PageOrientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait,
            CopyCount = Math.Max(1, copies),
        };

        // PageBorderless is only set when the driver lists borderless; otherwise the stored
        // ticket's value passes through the merge.
        if (borderlessOk)
        {
            providedTicket.PageBorderless = borderless ? PageBorderless.Borderless : PageBorderless.None;
        }

        // Setting 1 overrides any pages-per-sheet value from the stored ticket whenever the driver
        // offers 1.
        if (this._capabilities.PagesPerSheetCapability.Contains(1))
        {
            providedTicket.PagesPerSheet = 1;
        }

        // The provided ticket's settings take precedence over the stored ticket, and validation
        // may change values the driver cannot honour. That is why the size and borderless state
        // are read back from the validated ticket.
        var merged = this._queue.MergeAndValidatePrintTicket(this._ticket, providedTicket);
        var ticket = merged.ValidatedPrintTicket;

        // This is false when validation replaced the requested size, for example with the driver's
        // default paper.
        bool supported = Matches(ticket.PageMediaSize, paper);

        var (widthMm, heightMm) = paper.Oriented(landscape);

        // Without a supported size or an imageable area, the printable area is the whole sheet.
        var area = new Caldaren.Core.RectMm(0, 0, widthMm, heightMm);

        var imageable = supported ? this._queue.GetPrintCapabilities(ticket).PageImageableArea : null;

        if (imageable is not null)
        {
            // The origin is clamped to zero and the extent to the remaining page. For example,
            // with a 210 mm width, left 4.2 and extent 206 give a width of min(205.8, 206) =
            // 205.8.
            double left = Math.Max(0, Caldaren.Core.Units.DipToMm(imageable.OriginWidth));
            double top = Math.Max(0, Caldaren.Core.Units.DipToMm(imageable.OriginHeight));
            area = new Caldaren.Core.RectMm(
                left,
                top,
                Math.Min(widthMm - left, Caldaren.Core.Units.DipToMm(imageable.ExtentWidth)),
                Math.Min(heightMm - top, Caldaren.Core.Units.DipToMm(imageable.ExtentHeight)));
        }

        // Borderless is reported only if the driver supports it and the validated ticket kept it.
        bool actualBorderless =
            borderlessOk && ticket.PageBorderless == PageBorderless.Borderless;

        return new PageSetup(ticket, area, supported, borderlessOk, actualBorderless);
    }

    /// <summary>
    /// Vastaako median leveys ja korkeus paperikokoa <see cref="SizeToleranceMm"/>:n tarkkuudella.
    /// </summary>
    private static bool Matches(PageMediaSize? media, Caldaren.Core.PaperSize paper)
    {
        // Null media or a missing width or height never matches.
        if (media is not { Width: { } w, Height: { } h })
        {
            return false;
        }

        // Media sizes are in DIP (1/96 inch). For example, 794 DIP is about 210.08 mm, which is
        // within 1 mm of 210.
        return Math.Abs(Caldaren.Core.Units.DipToMm(w) - paper.WidthMm) <= SizeToleranceMm
               && Math.Abs(Caldaren.Core.Units.DipToMm(h) - paper.HeightMm) <= SizeToleranceMm;
    }

    /// <summary>
    /// Näyttää ajurin oman asetusikkunan annetulla tulostuslipulla. Jos käyttäjä hyväksyy,
    /// valinnat otetaan tulostimen lipuksi; peruttaessa mitään ei muuteta.
    /// </summary>
    public bool ShowDriverDialog(IntPtr owner, PrintTicket current)
    {
        using var converter = new PrintTicketConverter(this._queue.FullName, this._queue.ClientPrintSchemaVersion);
        // The ticket is converted against the user-default DEVMODE of this queue.
        byte[] devModeInput = converter.ConvertPrintTicketToDevMode(current, BaseDevModeType.UserDefault);

        if (!OpenPrinter(this._queue.FullName, out var handle, IntPtr.Zero))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        IntPtr inputPtr = IntPtr.Zero, outputPtr = IntPtr.Zero;
        try
        {
            // A call with no buffers and mode 0 returns the DEVMODE size in bytes, so the output
            // buffer is sized from this and not from the input length.
            int size = DocumentProperties(owner, handle, this._queue.FullName,
                IntPtr.Zero, IntPtr.Zero, 0);

            if (size <= 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            inputPtr = Marshal.AllocHGlobal(devModeInput.Length);
            Marshal.Copy(devModeInput, 0, inputPtr, devModeInput.Length);

            outputPtr = Marshal.AllocHGlobal(size);
            // The flags make the driver read the input buffer, show its dialog and write the
            // result to the output buffer.
            int result = DocumentProperties(owner, handle, this._queue.FullName,
                outputPtr, inputPtr, DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER);

            if (result < 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // A cancelled dialog returns false and leaves the stored ticket unchanged.
            if (result != IDOK)
            {
                return false;
            }

            var devModeOutput = new byte[size];
            Marshal.Copy(outputPtr, devModeOutput, 0, size);

            this._ticket = converter.ConvertDevModeToPrintTicket(devModeOutput);
            return true;
        }
        finally
        {
            // FreeHGlobal ignores IntPtr.Zero, so this also works when a throw came before
            // allocation. The printer handle opened above is closed on every path out of the try.
            Marshal.FreeHGlobal(inputPtr);
            Marshal.FreeHGlobal(outputPtr);
            ClosePrinter(handle);
        }
    }

    /// <summary>Poikkeukset, jotka johtuvat tulostimesta tai sen ajurista eivätkä ohjelmavirheestä.</summary>
    public static bool IsPrinterError(Exception e) =>
        e is PrintSystemException
        or System.ComponentModel.Win32Exception
        or System.Runtime.InteropServices.COMException
        or System.IO.IOException
        or InvalidOperationException
        or ArgumentException or NotSupportedException
        or UnauthorizedAccessException;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the failure that the Win32Exception
    /// throws carry.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(
        IntPtr owner,
        IntPtr printer,
        string device,
        IntPtr devModeOutput,
        IntPtr devModeInput,
        int mode);
}
