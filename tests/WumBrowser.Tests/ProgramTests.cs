/*
 * The viewer's other starts and its settings: the headless --self-test report (job 10), the error
 * log (job 11), and a folder added with "添加目录" surviving a restart (job 7).
 */
using System.Diagnostics;
using System.Text.Json;
using static WumBrowser.Tests.TestFiles;

namespace WumBrowser.Tests;

/// <summary>
/// These tests cover the viewer's starts and settings away from its window. The self-test runs as a
/// separate mono process over a library from WriteLibrary, and the test reads back the JSON report
/// it writes. LogException is reached by reflection through Call, and the error log it fills is
/// read back. AppSettings is loaded, extended, saved and loaded again while a bundled settings.json
/// sits beside the program and no per-user file exists. Files shared with other tests (error.log
/// and both settings.json files) are deleted before or after use.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void SelfTestWritesTheReportOfTheGivenRoot()
    {
        var root = WriteLibrary();
        var output = Path.Combine(NewFolder(), "report.json");

        // The root and output options are each quoted as one whole argument, so a path with spaces
        // stays one argument.
        using var process = Process.Start(new ProcessStartInfo("mono", $"WUMViewerFree.exe --SELF-TEST \"--root={root}\" \"--output={output}\"")
        {
            WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false
        })!;
        // The exit code is not checked; only the report file counts.
        process.WaitForExit();

        using var report = JsonDocument.Parse(File.ReadAllText(output));
        var json = report.RootElement;
        Assert.Equal("wum-browser.self-test.v1", json.GetProperty("schema").GetString());
        Assert.Equal(root, json.GetProperty("roots")[0].GetString());
        // WriteLibrary lists four models, with its backup folders excluded. Three of them parse,
        // only the frame has a sidecar JSON, and the node total is 8 + 10 + 8 = 26.
        Assert.Equal((4, 3, 1, 26), (json.GetProperty("count").GetInt32(), json.GetProperty("parsed").GetInt32(),
            json.GetProperty("with_sidecar").GetInt32(), json.GetProperty("total_nodes").GetInt32()));
        // bad_006.wum holds plain text, so it is the failed entry.
        Assert.Equal(Path.Combine(root, "bad_006.wum"), json.GetProperty("failed")[0].GetProperty("Path").GetString());
    }

    [Fact]
    public void ExceptionsAreAppendedToTheErrorLog()
    {
        var log = Path.Combine(AppStorage.Root, "error.log");
        // Deleting first means the log holds only what this test writes; File.Delete does nothing
        // when the file is missing.
        File.Delete(log);

        // Both messages are checked afterwards, which shows the second call appends rather than
        // overwrites.
        Call(typeof(Program), "LogException", new InvalidOperationException("first failure"));
        Call(typeof(Program), "LogException", new InvalidOperationException("second failure"));

        var text = File.ReadAllText(log);
        Assert.Contains("System.InvalidOperationException: first failure", text);
        Assert.Contains("second failure", text);
    }

    [Fact]
    public void AddedFolderIsReadAgainAfterRestartWhenSettingsStandBesideTheProgram()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "settings.json");
        var user = Path.Combine(AppStorage.Root, "settings.json");
        var added = NewFolder();
        // With no per-user file, Load falls back to the bundled file and resolves its relative
        // "models" root against the program folder.
        File.Delete(user);
        File.WriteAllText(bundled, """{"Roots": ["models"]}""");
        try
        {
            // First run: the file beside the program is the default, its relative root resolved there.
            var settings = AppSettings.Load();
            Assert.Equal([Path.Combine(AppContext.BaseDirectory, "models")], settings.Roots);

            settings.Roots.Add(added);
            settings.Save();

            // The reload keeps the order: the bundled root first, then the added folder.
            Assert.Equal([Path.Combine(AppContext.BaseDirectory, "models"), added], AppSettings.Load().Roots);
        }
        finally
        {
            File.Delete(bundled);
            File.Delete(user);
        }
    }
}
