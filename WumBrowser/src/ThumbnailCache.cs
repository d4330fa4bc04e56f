/*
 * Returns the path of a PNG preview for a model. It prefers the entry's own ThumbnailPath, then a
 * cached file, and renders a new image only when neither exists.
 */
using System.Drawing.Imaging;

namespace WumBrowser;

internal static class ThumbnailCache
{
    private static readonly string CacheDirectory = Path.Combine(AppStorage.Root, "thumbnails");

    public static string Ensure(ModelEntry entry, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(entry.ThumbnailPath) && File.Exists(entry.ThumbnailPath)) return entry.ThumbnailPath;
        Directory.CreateDirectory(CacheDirectory);
        // The cache key hashes path, size and modification ticks together. A change to any of them
        // produces a new file name, and the earlier PNG stays in the directory.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{entry.Path}|{entry.FileBytes}|{entry.Modified.Ticks}"))).ToLowerInvariant();
        var target = Path.Combine(CacheDirectory, hash + ".png");
        if (File.Exists(target)) return target;
        // Cancellation is checked here, before rendering starts, and the token is also passed into
        // ReadGeometry.
        cancellationToken.ThrowIfCancellationRequested();
        using var bitmap = ThumbnailRenderer.Render(WumReader.ReadGeometry(entry.Path, 3000, cancellationToken), 640, 420);
        // The image is saved to a .tmp file of its own first, then moved over the target. Readers
        // therefore never see a half-written PNG, and a concurrent render of the same model simply
        // replaces the other.
        var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
        bitmap.Save(temporary, ImageFormat.Png);
        File.Move(temporary, target, true);
        return target;
    }
}
