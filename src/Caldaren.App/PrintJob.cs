using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using Caldaren.Core;

namespace Caldaren.App;

public static class PrintJob
{
    /// <summary>Copy the document, so printing can continue in the background while the user keeps editing.</summary>
    public static PageDocument Snapshot(PageDocument source)
    {
        // Frames and texts are cloned, so later edits to the source don't reach the copy;
        // Background is assigned as is.
        var doc = new PageDocument();
        source.CopySettingsTo(doc);
        doc.Background = source.Background;
        foreach (var f in source.Frames) doc.Frames.Add(f.Clone());
        foreach (var t in source.Texts) doc.Texts.Add(t.Clone());
        return doc;
    }

    // ---------- Printing ----------

    /// <summary>Sends the pages to the named printer on a background print thread.</summary>
    public static Task RunAsync(
        string printerName, PrintTicket ticket, string jobName,
        int pageCount, Size pageSize,
        Func<int, Visual> createPage, IProgress<int> progress, CancellationToken ct)
    {
        return RunAsync(() =>
        {
            // The print server, the queue and the writer are created on the print thread, not on the
            // UI thread; they are released when the job has ended.
            var server = new LocalPrintServer();
            PrintQueue? queue = null;
            Action release = () => { queue?.Dispose(); server.Dispose(); };
            try
            {
                queue = server.GetPrintQueue(printerName);
                queue.CurrentJobSettings.Description = jobName;
                return (PrintQueue.CreateXpsDocumentWriter(queue), release);
            }
            catch
            {
                // No release action comes back, so what was opened is released here.
                release();
                throw;
            }
        }, ticket, pageCount, pageSize, createPage, progress, ct);
    }

    /// <summary>Runs the whole print job on its own thread with its own STA dispatcher.</summary>
    public static Task RunAsync(
        Func<(XpsDocumentWriter Writer, Action Release)> createWriter, PrintTicket ticket,
        int pageCount, Size pageSize,
        Func<int, Visual> createPage, IProgress<int> progress, CancellationToken ct)
    {
        // Serialise the ticket on the caller's thread; the print thread builds its own ticket from it.
        var ticketXml = ticket.GetXmlStream();
        // Continuations are queued rather than run inline on the print thread, which is about to
        // shut down its dispatcher and exit.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The XPS writer completes through this thread's dispatcher, so the thread runs its own
        // message loop until the job ends.
        var thread = new Thread(() =>
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            Action? releaseWriter = null;
            Exception? error = null;
            var completed = false;
            try
            {
                var (writer, release) = createWriter();
                releaseWriter = release;

                void OnCompleted(object? s, WritingCompletedEventArgs e)
                {
                    completed = !e.Cancelled;
                    error = e.Error;
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                }
                writer.WritingCompleted += OnCompleted;
                // The token can be cancelled from any thread, so CancelAsync is sent to the print
                // dispatcher that owns the writer. An InvalidOperationException from it is
                // ignored.
                var reg = ct.Register(() => dispatcher.BeginInvoke(() =>
                {
                    try { writer.CancelAsync(); }
                    catch (InvalidOperationException) { }
                }));
                try
                {
                    var paginator = new Paginator(pageCount, pageSize, i =>
                    {
                        // Checked per page, so a cancel stops before the next page is built. The
                        // final check treats an OperationCanceledException as a cancel wherever it
                        // surfaces.
                        ct.ThrowIfCancellationRequested();
                        progress?.Report(i + 1);
                        return createPage(i);
                    });
                    writer.WriteAsync(paginator, new PrintTicket(ticketXml));
                    // Pumps messages until WritingCompleted shuts the dispatcher down.
                    Dispatcher.Run();
                }
                finally { reg.Dispose(); }
            }
            catch (Exception ex) { error = ex; completed = false; }
            finally
            {
                // releaseWriter is still null if createWriter threw. Only printer errors are
                // caught and logged here.
                try { releaseWriter?.Invoke(); }
                catch (Exception ex) when (PrinterService.IsPrinterError(ex)) { App.Log.Write("Tulostusjonon vapautus", ex); }
            }

            // Cancellation wins over any error. A job that ends with neither an error nor
            // completion also counts as cancelled.
            if (ct.IsCancellationRequested || error is OperationCanceledException)
                done.TrySetCanceled(ct);
            else if (error is not null)
                done.TrySetException(error);
            else if (completed)
                done.TrySetResult();
            else
                done.TrySetCanceled(ct);
        })
        { IsBackground = true, Name = "Caldaren-tulostus" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private sealed class Paginator : DocumentPaginator
    {
        private readonly int _count;
        private readonly Size _size;
        private readonly Func<int, Visual> _create;

        public Paginator(int count, Size size, Func<int, Visual> create)
        { _count = count; _size = size; _create = create; }

        public override bool IsPageCountValid => true;
        public override int PageCount => _count;
        public override IDocumentPaginatorSource? Source => null;
        public override Size PageSize
        {
            get => _size;
            set { }
        }

        /// <summary>
        /// Pages are created on demand, one per call, so createPage runs on the print thread.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var rect = new Rect(_size);
            return new DocumentPage(_create(pageNumber), _size, rect, rect);
        }
    }

    // ---------- File export (PDF, PNG, JPEG) ----------

    /// <summary>Writes a PDF on a background STA thread. The file is written to a temporary file and
    /// moved into place when complete, so a cancelled export never leaves a truncated file.</summary>
    public static Task ExportPdfAsync(
        IReadOnlyList<PageDocument> pages, string path, PdfOptions options,
        IProgress<int>? progress, CancellationToken ct)
    {
        return RunOnStaAsync(() =>
        {
            // The temporary file sits in the target's directory, e.g. "kuva.pdf.tmp" for
            // "kuva.pdf", so the move is a rename on the same volume.
            var tmp = path + ".tmp";
            try
            {
                var prepared = new List<PdfPage>();
                for (var i = 0; i < pages.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(i + 1);
                    // All pages are rendered in memory before the file is opened, so a cancel
                    // during rendering never touches the disk.
                    prepared.Add(PageRenderer.RenderPdfPage(pages[i], options.Dpi, options.JpegQuality));
                }
                ct.ThrowIfCancellationRequested();
                using (var stream = File.Create(tmp))
                    PdfWriter.Write(stream, prepared, Path.GetFileNameWithoutExtension(path));
                ct.ThrowIfCancellationRequested();
                File.Move(tmp, path, true);
            }
            finally
            {
                // After a successful move the temp file is gone; otherwise it is removed here.
                // Delete errors are swallowed so they don't hide the original exception.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        });
    }

    /// <summary>Writes one PNG or JPEG file per page. Each page is written to a temporary file and moved
    /// into place when complete, so a cancelled export never leaves a truncated file; files already
    /// written before the cancel stay. Returns the number of pages written.</summary>
    public static Task<int> ExportImagesAsync(
        IReadOnlyList<PageDocument> pages, IReadOnlyList<string> paths,
        ImageExportOptions options, IProgress<int>? progress, CancellationToken ct)
    {
        return RunOnStaAsync(() =>
        {
            for (var i = 0; i < pages.Count; i++)
            {
                // Returns the pages already written, e.g. 2 when the cancel arrives during the
                // third page. The task then ends normally, not as cancelled.
                if (ct.IsCancellationRequested) return i;
                progress?.Report(i + 1);
                var bytes = PageRenderer.EncodeImage(
                    PageRenderer.RenderBitmap(pages[i], options.Dpi, options.EffectiveTransparent), options);
                if (ct.IsCancellationRequested) return i;
                var tmp = paths[i] + ".tmp";
                try
                {
                    File.WriteAllBytes(tmp, bytes);
                    File.Move(tmp, paths[i], true);
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            return pages.Count;
        });
    }

    /// <summary>Runs a job on its own STA thread so it never blocks the UI thread. The thread's
    /// dispatcher is shut down when the job ends.</summary>
    public static Task RunOnStaAsync(Action work)
        => RunOnStaAsync(() => { work(); return true; });

    public static Task<T> RunOnStaAsync<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // An OperationCanceledException becomes a cancelled task with its own token. The
            // dispatcher is shut down whether work succeeds or fails.
            try { done.TrySetResult(work()); }
            catch (OperationCanceledException ex) { done.TrySetCanceled(ex.CancellationToken); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "Caldaren-tausta" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
