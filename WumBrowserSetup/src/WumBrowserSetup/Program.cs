/*
 * Installs the viewer for the current user from a "payload" folder next to the setup executable,
 * either silently from the command line or through the setup form, and uninstalls it with
 * --uninstall. Install stops any running
 * copies, mirrors the payload into a per-user program folder, then writes settings, shortcuts, a
 * PowerShell uninstall script, the uninstall registry entry and, optionally, the .wum association.
 * Uninstall removes the shortcuts and registry entries but leaves the files. The generated script
 * also deletes the install folder. Optional steps swallow their own failures, so a partial install
 * still completes.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace WumBrowserSetup;

internal static class Program
{
    private const string ProductName = "WUM Viewer Free";
    private const string ProductVersion = "1.0.0";

    /// <summary>
    /// The form and the WScript.Shell COM object both run on this thread, which needs a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // "--silent" anywhere in the arguments, in any case, installs with the .wum association
        // and no UI; the exit code is 0 on success and 1 on any exception.
        if (args.Contains("--silent", StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                Install(true);
                return 0;
            }
            catch (Exception ex)
            {
                // Silent mode has no window, so failure details go to a log in the temp folder; a
                // failure writing the log is ignored so that 1 is still returned.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "WUMViewerFreeSetup-error.log"), ex.ToString()); } catch { }
                return 1;
            }
        }
        // "--uninstall" anywhere in the arguments, in any case, removes the shortcuts, the
        // uninstall entry and the association with no UI, and exits 0.
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
        {
            Uninstall();
            return 0;
        }
        // Without either flag the form drives installation, and the exit code is always 0
        // whatever happens there.
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupForm());
        return 0;
    }

    /// <summary>
    /// Per-user target under LocalApplicationData\Programs\WUMViewerFree; Install, the shortcuts
    /// and the uninstall entry all derive their paths from it.
    /// </summary>
    public static string InstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WUMViewerFree");

    /// <summary>
    /// The payload check comes first, so nothing on the machine changes when the package is
    /// incomplete. Running instances are stopped before copying so their files are not locked.
    /// </summary>
    public static void Install(bool associateWum)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "payload");
        if (!File.Exists(Path.Combine(source, "WUMViewerFree.exe")))
        {
            throw new FileNotFoundException("安装包缺少 payload\\WUMViewerFree.exe。", Path.Combine(source, "WUMViewerFree.exe"));
        }

        // Each instance is asked to close its main window and gets 2.5 s to exit before its whole
        // process tree is killed; processes that already exited or refuse access are skipped.
        foreach (var process in Process.GetProcessesByName("WUMViewerFree"))
        {
            try
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(2_500))
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        }

        var target = InstallDirectory;
        Directory.CreateDirectory(target);
        // Files are overwritten in place; files from an earlier install that the payload no longer
        // contains stay behind.
        CopyDirectory(source, target);
        // settings.json is rewritten on every install, replacing any previous contents.
        WriteDefaultSettings(target);
        CreateShortcuts(target);
        CreateUninstaller(target);
        // A failure writing the uninstall entry does not abort the install.
        try
        {
            RegisterUninstall(target);
        }
        catch
        {
        }
        if (associateWum)
        {
            try
            {
                RegisterWumAssociation(target);
            }
            catch
            {
                // If the registry writes fail, an equivalent .reg file is left in the install
                // folder so the association can be imported by hand.
                File.WriteAllText(Path.Combine(target, "关联WUM文件.reg"), BuildAssociationRegistration(target));
            }
        }
    }

    /// <summary>
    /// Kills processes immediately rather than asking them to close. It removes shortcuts and
    /// registry entries but, unlike Uninstall.ps1, never deletes the install folder.
    /// </summary>
    public static void Uninstall()
    {
        foreach (var process in Process.GetProcessesByName("WUMViewerFree"))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }

        // Both desktop candidates are tried because Install keeps only whichever one succeeded
        // first.
        foreach (var desktop in DesktopCandidates())
        {
            DeleteShortcut(Path.Combine(desktop, "WUM Viewer Free.lnk"));
        }
        DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), ProductName, "WUM Viewer Free.lnk"));
        DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), ProductName, "卸载 WUM Viewer Free.lnk"));

        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SOLVORO.WUMViewerFree", throwOnMissingSubKey: false);
            using var extension = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.wum", writable: true);
            // The .wum default value is cleared only while it still names this product's ProgID,
            // so an association since taken by another program survives.
            if (extension?.GetValue(null) as string == "SOLVORO.WUMViewerFree")
            {
                extension.DeleteValue(string.Empty, throwOnMissingValue: false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WUMViewerFree", throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Roots keeps only the listed folders that exist and may be an empty array. SolvoroExecutable
    /// is the first existing solver path, or null when none exists. ThumbnailWidth is fixed at 250.
    /// </summary>
    private static void WriteDefaultSettings(string target)
    {
        var roots = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "WUM模型"),
            @"D:\SOLVORO\华东院例子\100个典型案例_WUM1.0_正式交付_v4",
            @"D:\SOLVORO\模型文件"
        }.Where(Directory.Exists).ToArray();
        var solver = new[]
        {
            @"D:\SOLVORO\WUFEAcode\Solvoro\x64\Release\solvoro.exe",
            @"D:\SOLVORO\WUFEAcode\Solvoro\x64\ReleaseDialog\solvoro.exe"
        }.FirstOrDefault(File.Exists);
        // No naming policy is set, so the JSON keys keep the PascalCase names written here.
        var settings = new { Roots = roots, SolvoroExecutable = solver, ThumbnailWidth = 250 };
        File.WriteAllText(Path.Combine(target, "settings.json"), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void CreateShortcuts(string target)
    {
        var exe = Path.Combine(target, "WUMViewerFree.exe");
        // If WScript.Shell cannot be created, Install throws here, after the files have already
        // been copied.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell unavailable");
        var shell = Activator.CreateInstance(shellType)!;
        // Only the first desktop that accepts the shortcut gets one: the break skips the all-users
        // desktop once the user's own desktop works.
        foreach (var desktop in DesktopCandidates())
        {
            try
            {
                Directory.CreateDirectory(desktop);
                CreateShortcut(shell, Path.Combine(desktop, "WUM Viewer Free.lnk"), exe, "", target);
                break;
            }
            catch
            {
            }
        }
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), ProductName);
        Directory.CreateDirectory(folder);
        CreateShortcut(shell, Path.Combine(folder, "WUM Viewer Free.lnk"), exe, "", target);
        // The uninstall shortcut runs the generated script through PowerShell with the execution
        // policy bypassed, so local policy does not block it.
        CreateShortcut(shell, Path.Combine(folder, "卸载 WUM Viewer Free.lnk"), "powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(target, "Uninstall.ps1") + "\"", target);
    }

    /// <summary>
    /// Late-binds to the COM shortcut object. The icon comes from the target's first icon resource,
    /// so the uninstall shortcut shows PowerShell's icon.
    /// </summary>
    private static void CreateShortcut(dynamic shell, string shortcutPath, string targetPath, string arguments, string workingDirectory)
    {
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Description = "WUM 1.0 模型浏览器";
        shortcut.Save();
    }

    private static void CreateUninstaller(string target)
    {
        // Errors are silenced so every removal step runs even when earlier ones find nothing. Only
        // the user's desktop is cleaned here. The script moves to TEMP before deleting its own
        // folder so its working directory does not hold that folder open.
        var script = """
$ErrorActionPreference = 'SilentlyContinue'
$install = Split-Path -Parent $MyInvocation.MyCommand.Path
$desktop = [Environment]::GetFolderPath('Desktop')
$startMenu = [Environment]::GetFolderPath('StartMenu')
Get-Process WUMViewerFree | Stop-Process -Force
Remove-Item (Join-Path $desktop 'WUM Viewer Free.lnk') -Force
Remove-Item (Join-Path $startMenu 'WUM Viewer Free') -Recurse -Force
Remove-Item 'HKCU:\Software\Classes\SOLVORO.WUMViewerFree' -Recurse -Force
Remove-Item 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\WUMViewerFree' -Recurse -Force
$ext = Get-Item 'HKCU:\Software\Classes\.wum' -ErrorAction SilentlyContinue
if ($ext -and $ext.GetValue('') -eq 'SOLVORO.WUMViewerFree') { Remove-ItemProperty 'HKCU:\Software\Classes\.wum' -Name '(default)' -Force }
Set-Location $env:TEMP
Remove-Item $install -Recurse -Force
""";
        File.WriteAllText(Path.Combine(target, "Uninstall.ps1"), script);
    }

    private static void RegisterUninstall(string target)
    {
        // The key name matches the one that Uninstall and the script delete. NoModify and NoRepair
        // hide those actions in the Windows uninstall list.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WUMViewerFree")!;
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", ProductVersion);
        key.SetValue("Publisher", "SOLVORO");
        key.SetValue("InstallLocation", target);
        key.SetValue("DisplayIcon", Path.Combine(target, "WUMViewerFree.exe"));
        key.SetValue("UninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(target, "Uninstall.ps1") + "\"");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// .wum points at the ProgID, whose open command wraps both the exe and "%1" in quotes, so
    /// paths containing spaces arrive as single arguments.
    /// </summary>
    private static void RegisterWumAssociation(string target)
    {
        var exe = Path.Combine(target, "WUMViewerFree.exe");
        using var extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.wum")!;
        extension.SetValue(string.Empty, "SOLVORO.WUMViewerFree");
        using var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\SOLVORO.WUMViewerFree")!;
        progId.SetValue(string.Empty, "WUM 1.0 模型");
        using (var icon = progId.CreateSubKey("DefaultIcon")!) icon.SetValue(string.Empty, exe + ",0");
        using var command = progId.CreateSubKey(@"shell\open\command")!;
        command.SetValue(string.Empty, "\"" + exe + "\" \"%1\"");
    }

    private static string BuildAssociationRegistration(string target)
    {
        // .reg string values use backslash as an escape, so every backslash is doubled; for
        // example, C:\Users becomes C:\\Users.
        var exe = Path.Combine(target, "WUMViewerFree.exe").Replace("\\", "\\\\");
        return $"""
Windows Registry Editor Version 5.00

[HKEY_CURRENT_USER\Software\Classes\.wum]
@="SOLVORO.WUMViewerFree"

[HKEY_CURRENT_USER\Software\Classes\SOLVORO.WUMViewerFree]
@="WUM 1.0 模型"

[HKEY_CURRENT_USER\Software\Classes\SOLVORO.WUMViewerFree\DefaultIcon]
@="{exe},0"

[HKEY_CURRENT_USER\Software\Classes\SOLVORO.WUMViewerFree\shell\open\command]
@="\"{exe}\" \"%1\""
""";
    }

    /// <summary>
    /// Yields the user's desktop when it resolves to a non-blank path, then always the all-users
    /// desktop at a fixed path.
    /// </summary>
    private static IEnumerable<string> DesktopCandidates()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop)) yield return desktop;
        yield return @"C:\Users\Public\Desktop";
    }

    /// <summary>
    /// Copies every file recursively while keeping its relative path, so payload\x\y.dll becomes
    /// target\x\y.dll. Subfolders that contain no files are not recreated.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Any failure to delete a shortcut, such as access being denied, is ignored so removal
    /// continues.
    /// </summary>
    private static void DeleteShortcut(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
