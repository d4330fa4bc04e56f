/*
 * Chooses the data folder once per process, on first use of Root.
 */
namespace WumBrowser;

static class AppStorage
{
    static readonly Lazy<string> LazyRoot = new(ResolveRoot);
    public static string Root => LazyRoot.Value;
    static string ResolveRoot()
    {
        var primary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WUMViewerFree");
        try
        {
            Directory.CreateDirectory(primary);
            var probe = Path.Combine(primary, ".write-probe");
            // Writing and deleting a probe file proves write access; any failure falls back to a
            // data folder beside the program.
            File.WriteAllText(probe, "ok"); File.Delete(probe); return primary;
        }
        catch
        {
            var fallback = Path.Combine(AppContext.BaseDirectory, "data"); Directory.CreateDirectory(fallback); return fallback;
        }
    }
}
