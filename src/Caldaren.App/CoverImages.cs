/*
 * Caches image assets by path, ignoring case, behind a lock, and caches failed loads as null so
 * they are not tried again. Get checks the cache, loads outside the lock, then stores the result;
 * Register puts an asset in directly under its own path.
 */
using System.IO;
using Caldaren.Core;

namespace Caldaren.App;

public static class CoverImages
{
    private static readonly Dictionary<string, ImageAsset?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lock Gate = new();

    public static void Register(ImageAsset asset)
    {
        lock (Gate)
        {
            Cache[asset.Path] = asset;
        }
    }

    public static ImageAsset? Get(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        lock (Gate)
        {
            if (Cache.TryGetValue(path, out var hit))
            {
                return hit;
            }
        }
        // Loading runs outside the lock, so two callers may load the same path at once; the later
        // store wins.
        ImageAsset? asset;
        try
        {
            asset = ImageAsset.Load(path);
        }
        catch (Exception error) when (ImageAsset.IsLoadError(error))
        {
            asset = null;
        }
        lock (Gate)
        {
            return Cache[path] = asset;
        }
    }
}
