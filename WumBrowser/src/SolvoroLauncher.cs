/*
 * Finds the analysis program at fixed install paths and starts it on a model file.
 */
using System.Diagnostics;

namespace WumBrowser;

static class SolvoroLauncher
{
    public static string? FindExecutable()
        => new[] { @"D:\SOLVORO\WUFEAcode\Solvoro\x64\Release\solvoro.exe", @"D:\SOLVORO\WUFEAcode\Solvoro\x64\ReleaseDialog\solvoro.exe", @"D:\SOLVORO\WUFEAexe\solvoro.exe" }
            .FirstOrDefault(File.Exists);

    public static bool Open(string? executable, string modelPath)
    {
        // Only null triggers the search; an empty string fails the check below.
        executable ??= FindExecutable();
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return false;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = $"\"{modelPath}\"",
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = true
            });
            return true;
        }
        catch { return false; }
    }
}
