/*
 * Settings are read from the per-user data folder once a settings.json exists there, else from a
 * settings.json beside the program, the first-run default; they are always written to the
 * per-user folder. Load turns any failure into defaults,
 * and Normalize runs after every load and before every save.
 */
using System.Text.Json;

namespace WumBrowser;

sealed class AppSettings
{
    static readonly string BundledSettingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
    /// <summary>
    /// Not public, so the JSON serializer skips it; relative roots resolve against it.
    /// </summary>
    string SettingsBaseDirectory { get; set; } = AppContext.BaseDirectory;

    public List<string> Roots { get; set; } = [];
    public int ThumbnailWidth { get; set; } = 250;
    public string? SolvoroExecutable { get; set; }

    public static AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            var userPath = Path.Combine(AppStorage.Root, "settings.json");
            var path = File.Exists(userPath) || !File.Exists(BundledSettingsPath) ? userPath : BundledSettingsPath;
            settings = new AppSettings { SettingsBaseDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory };
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path));
                if (loaded != null)
                {
                    // Deserialization leaves the base directory at its default, so the file's
                    // folder is copied over.
                    loaded.SettingsBaseDirectory = settings.SettingsBaseDirectory;
                    settings = loaded;
                }
            }
        }
        catch
        {
            settings = null;
        }
        settings ??= new AppSettings();
        settings.Normalize();
        return settings;
    }

    public void Save()
    {
        // Roots are saved as absolute paths, and this per-user file is the one the next load
        // reads.
        Normalize();
        Directory.CreateDirectory(AppStorage.Root);
        File.WriteAllText(Path.Combine(AppStorage.Root, "settings.json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    void Normalize()
    {
        // Example: with base C:\App, "m" becomes C:\App\m, and of "C:\X" and "c:\x" only the first
        // is kept.
        // A "Roots": null in the file leaves the list null, which counts as empty.
        Roots = (Roots ?? []).Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(SettingsBaseDirectory, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (Roots.Count == 0)
        {
            foreach (var candidate in DefaultRoots()) if (Directory.Exists(candidate)) Roots.Add(Path.GetFullPath(candidate));
        }
        if (Roots.Count == 0) Roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WUM Models"));
        // The search can return null, which leaves the executable unset.
        if (string.IsNullOrWhiteSpace(SolvoroExecutable) || !File.Exists(SolvoroExecutable)) SolvoroExecutable = SolvoroLauncher.FindExecutable();
    }

    public static IEnumerable<string> DefaultRoots()
    {
        yield return @"D:\SOLVORO\华东院例子\100个典型案例_WUM1.0_正式交付_v4";
        yield return @"D:\SOLVORO\模型文件";
    }
}
