using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace KShot.Services;

/// <summary>Compares the program's files with the server's update manifest, stages the changed ones and restarts onto them.</summary>
public static class AutoUpdateService
{
    private const string ScriptName = "apply-update.cmd";
    private static readonly HttpClient Http = new();

    /// <summary>Where downloaded files wait until ApplyUpdateAndRestart copies them over the program.</summary>
    internal static string StagingFolder => Path.Combine(Path.GetTempPath(), "KShot_Update");

    /// <summary>Paths whose SHA-256 differs from the file under AppContext.BaseDirectory, or that are missing there.</summary>
    public static async Task<List<string>> CheckForUpdatesAsync()
    {
        // A short timeout keeps a missing server from holding up the start.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var json = await Http.GetStringAsync(ServerUri("update/manifest.json"), timeout.Token);
        using var doc = JsonDocument.Parse(json);

        var changed = new List<string>();
        foreach (var file in doc.RootElement.GetProperty("files").EnumerateArray())
        {
            var path = file.GetProperty("path").GetString()!;
            var local = Path.Combine(AppContext.BaseDirectory, path);
            if (!File.Exists(local) ||
                !string.Equals(Sha256(local), file.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                changed.Add(path);
        }
        return changed;
    }

    /// <summary>Downloads each file into the staging folder, keeping relative paths; progress(n, total, path) after file n.</summary>
    public static async Task DownloadUpdatesAsync(List<string> files, Action<int, int, string> progress)
    {
        if (Directory.Exists(StagingFolder))
            Directory.Delete(StagingFolder, recursive: true);

        for (int i = 0; i < files.Count; i++)
        {
            var path = files[i];
            var escaped = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
            var bytes = await Http.GetByteArrayAsync(ServerUri("update/files/" + escaped));
            var target = Path.Combine(StagingFolder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, bytes);
            progress(i + 1, files.Count, path);
        }
    }

    /// <summary>Starts a hidden script that waits for this process to exit, copies the staged files over the program and starts it again.</summary>
    public static void ApplyUpdateAndRestart()
    {
        var pid = Environment.ProcessId;
        var staging = StagingFolder.TrimEnd('\\');
        var target = AppContext.BaseDirectory.TrimEnd('\\');
        var script = Path.Combine(staging, ScriptName);

        Directory.CreateDirectory(staging);
        File.WriteAllText(script, $"""
            @echo off
            :wait
            tasklist /FI "PID eq {pid}" 2>NUL | find "{pid}" >NUL
            if not errorlevel 1 (
                timeout /t 1 /nobreak >NUL
                goto wait
            )
            robocopy "{staging}" "{target}" /E /XF {ScriptName} >NUL
            start "" "{Environment.ProcessPath}"
            cd /d "%TEMP%"
            (goto) 2>NUL & rmdir /s /q "{staging}"
            """);

        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    private static Uri ServerUri(string relative) => new(new Uri(AppSettings.Instance.ServerUrl), relative);

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
