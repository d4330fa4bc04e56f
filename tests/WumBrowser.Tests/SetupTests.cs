/*
 * The setup: install from the form with its error shown and a retry allowed (job 12), the same
 * install without UI (job 13), and --uninstall (job 14). HOME points the registry at the scratch
 * folder.
 */
using System.Diagnostics;
using Microsoft.Win32;
using static WumBrowser.Tests.TestFiles;
using SetupProgram = WumBrowserSetup.Program;

namespace WumBrowser.Tests;

/// <summary>
/// These tests reach the setup four ways: Install called directly, SetupForm clicked on the shared
/// UI thread, a separate mono process with --SILENT, and Main with --UNINSTALL called by
/// reflection. Install reads a payload folder beside the test binaries. Whether that folder exists,
/// and then the missing shortcut support, decides which exception comes out. The uninstall test
/// creates its registry keys under CurrentUser first, so it has something to remove.
/// </summary>
public class SetupTests
{
    /// <summary>
    /// This folder is created and deleted within one test, so every other test finds it missing.
    /// </summary>
    private static readonly string Payload = Path.Combine(AppContext.BaseDirectory, "payload");

    [Fact]
    public void InstallCopiesThePayloadAndWritesSettingsUpToTheShortcutStep()
    {
        // Starting with no install directory lets the next check show that a failed install leaves
        // nothing behind.
        if (Directory.Exists(SetupProgram.InstallDirectory)) Directory.Delete(SetupProgram.InstallDirectory, true);
        // Without the payload folder, Install throws FileNotFoundException before it creates the
        // install directory.
        Assert.Throws<FileNotFoundException>(() => SetupProgram.Install(true));
        Assert.False(Directory.Exists(SetupProgram.InstallDirectory));

        Directory.CreateDirectory(Payload);
        // Only the viewer executable is copied, overwriting any earlier copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WUMViewerFree.exe"), Path.Combine(Payload, "WUMViewerFree.exe"), true);
        try
        {
            // Mono has no WScript.Shell, so the install stops at the shortcuts, as its comment says.
            Assert.Throws<NotImplementedException>(() => SetupProgram.Install(true));
        }
        finally
        {
            Directory.Delete(Payload, true);
        }
        // The steps before the shortcuts stay done: the executable is in place and settings.json
        // holds an empty Roots list.
        Assert.True(File.Exists(Path.Combine(SetupProgram.InstallDirectory, "WUMViewerFree.exe")));
        Assert.Contains("\"Roots\": []", File.ReadAllText(Path.Combine(SetupProgram.InstallDirectory, "settings.json")));
    }

    [Fact]
    public void FormShowsTheInstallErrorAndAllowsARetry() => OnUiThread(() =>
    {
        using var form = new WumBrowserSetup.SetupForm();
        form.Show();
        // The error box is closed as a user would, once it is up.
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        // Every 50 ms the timer closes each open form except the setup form, which takes care of
        // the error box.
        closer.Tick += (_, _) => { foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray()) open.Close(); };
        closer.Start();

        Get<Button>(form, "_install").PerformClick();
        // The install button is enabled again after the failure; PumpUntil keeps messages flowing
        // so the click handler and the error box can run.
        PumpUntil(() => Get<Button>(form, "_install").Enabled);

        Assert.StartsWith("安装失败：安装包缺少 payload", Get<Label>(form, "_status").Text);
    });

    [Fact]
    public void SilentInstallExitsOneAndLogsTheError()
    {
        var temp = NewFolder();
        var start = new ProcessStartInfo("mono", "WUMViewerFreeSetup.exe --SILENT") { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false };
        // Mono on Unix takes its temp path from TMPDIR, so the setup's error log lands in the
        // scratch folder.
        start.EnvironmentVariables["TMPDIR"] = temp;

        using var process = Process.Start(start)!;
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("FileNotFoundException", File.ReadAllText(Path.Combine(temp, "WUMViewerFreeSetup-error.log")));
    }

    [Fact]
    public void UninstallRemovesTheEntriesAndLeavesAnotherProgramsAssociation()
    {
        // The loop runs twice: first with .wum owned by the viewer's own class, then with .wum
        // owned by another program.
        foreach (var owner in new[] { "SOLVORO.WUMViewerFree", "Other.Viewer" })
        {
            using (var extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.wum")) extension.SetValue("", owner);
            Registry.CurrentUser.CreateSubKey(@"Software\Classes\SOLVORO.WUMViewerFree\shell\open\command").Dispose();
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WUMViewerFree").Dispose();

            // The string array is wrapped in object[] so that Invoke passes it as the single args
            // parameter.
            Assert.Equal(0, Call(typeof(SetupProgram), "Main", new object[] { new[] { "--UNINSTALL" } }));

            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\SOLVORO.WUMViewerFree"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WUMViewerFree"));
            using var left = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.wum");
            // The ?. operator covers both outcomes: a removed .wum key and a removed value each
            // read as null.
            Assert.Equal(owner == "Other.Viewer" ? owner : null, left?.GetValue(null));
        }
    }
}
