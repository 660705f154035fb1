/*
 * Turns file paths into ImageAssets in parallel, reusing assets already known by path and decoding
 * the rest on the thread pool under a concurrency limit. The results keep input order, and
 * unreadable files are reported by file name.
 */
namespace Caldaren.App;

public static class ImageLoader
{
    public sealed record Result(List<ImageAsset> Assets, List<string> Failed);

    public static async Task<Result> LoadAsync(IEnumerable<string> files, IReadOnlyDictionary<string, ImageAsset> known,
                                                Action<int, int>? progress, CancellationToken ct)
    {
        var paths = files.Where(ImageAsset.IsImage).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var results = new ImageAsset?[paths.Count];
        var failed = new List<string>();
        int done = 0;
        // Decoded pixels must be baked and used immediately; never retain lots of full-size BitmapSource bytes.
        using var slots = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount / 2, 1, 6));
        await Task.WhenAll(Enumerable.Range(0, paths.Count).Select(async i =>
        {
            // A known path returns before taking a slot and before reporting progress. A cancelled
            // path also skips progress and leaves a null slot, which is filtered out along with
            // failures.
            if (known.TryGetValue(paths[i], out ImageAsset? existing))
            {
                results[i] = existing;
                return;
            }
            await slots.WaitAsync();
            try
            {
                if (ct.IsCancellationRequested) return;
                results[i] = await Task.Run(() => ImageAsset.Load(paths[i]));
            }
            catch (Exception e) when (ImageAsset.IsLoadError(e))
            {
                // The lock is needed because the lambdas run concurrently.
                lock (failed) failed.Add(Path.GetFileName(paths[i]));
            }
            finally { slots.Release(); }
            progress?.Invoke(Interlocked.Increment(ref done), paths.Count);
        }));
        return new Result(results.OfType<ImageAsset>().ToList(), failed);
    }
}
