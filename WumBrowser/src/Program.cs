/*
 * Starts either the viewer window or, with --self-test, a headless scan that writes a JSON report.
 * Exception handlers are attached before either path, so failures on the UI thread and on other
 * threads are appended to error.log under AppStorage.Root. The self-test loads settings, lets
 * --root= replace the scan roots, scans through ModelLibrary, and writes the report to the
 * --output= path or to standard output.
 */
using System.Text.Json;

namespace WumBrowser;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to the ThreadException handler on the next
        // line. It has to be set before any form is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, eventArgs) => LogException(eventArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) => LogException(eventArgs.ExceptionObject as Exception);
        // The flag is matched anywhere in the arguments and in any case. In this mode no window is
        // ever opened.
        if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase)) { RunSelfTest(args); return; }
        // Only the first non-flag argument that names an existing file with a .wum extension, in
        // any case, is passed on. If there is none, the form receives null.
        Application.Run(new BrowserForm(args.FirstOrDefault(arg => !arg.StartsWith("--", StringComparison.Ordinal)
            && File.Exists(arg) && string.Equals(Path.GetExtension(arg), ".wum", StringComparison.OrdinalIgnoreCase))));
    }

    private static void LogException(Exception? exception)
    {
        if (exception is null) return;
        // Any failure while logging is swallowed, so the handlers themselves never throw.
        try
        {
            var directory = AppStorage.Root;
            Directory.CreateDirectory(directory);
            // Each record is an ISO 8601 timestamp line, then the exception text, then a blank
            // line.
            File.AppendAllText(Path.Combine(directory, "error.log"), $"[{DateTimeOffset.Now:O}]\n{exception}\n\n");
        }
        catch { }
    }

    private static void RunSelfTest(string[] args)
    {
        var settings = AppSettings.Load();
        var root = args.FirstOrDefault(arg => arg.StartsWith("--root=", StringComparison.OrdinalIgnoreCase));
        // All configured roots are replaced by the single path after the prefix, so
        // "--root=models" scans only "models".
        if (root is not null) settings.Roots = [root["--root=".Length..]];
        var library = new ModelLibrary(settings);
        var entries = library.Scan();
        var report = new
        {
            schema = "wum-browser.self-test.v1",
            generated_at = DateTimeOffset.Now,
            roots = settings.Roots,
            count = entries.Count,
            parsed = entries.Count(entry => entry.ParseSucceeded),
            failed = entries.Where(entry => !entry.ParseSucceeded).Select(entry => new { entry.Path, entry.ParseError }).ToArray(),
            with_thumbnail = entries.Count(entry => File.Exists(entry.ThumbnailPath)),
            with_sidecar = entries.Count(entry => !string.IsNullOrWhiteSpace(entry.SidecarPath) && File.Exists(entry.SidecarPath)),
            total_nodes = entries.Sum(entry => entry.NodeCount),
            total_elements = entries.Sum(entry => entry.ElementCount)
        };
        // Without an --output= argument, the null-conditional slice leaves output null and the
        // report goes to the console.
        var output = args.FirstOrDefault(arg => arg.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?["--output=".Length..];
        var text = JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        if (!string.IsNullOrWhiteSpace(output)) File.WriteAllText(output, text);
        else Console.WriteLine(text);
    }
}
