using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace KShot.Services;

/// <summary>Elevation and start with Windows: a Run value, or a scheduled logon task for elevated starts.</summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "KShot";

    private static string ExePath => Environment.ProcessPath!;

    public static bool IsRunningAsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>False when UAC was declined or the start failed.</summary>
    public static bool RelaunchElevated()
    {
        try
        {
            Process.Start(new ProcessStartInfo(ExePath) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("Elevated relaunch failed", ex);
            return false;
        }
    }

    /// <summary>Each mode removes what the others set; failures are logged, not thrown.</summary>
    public static void Apply(StartupMode mode)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (mode == StartupMode.WithSystem)
                run.SetValue(AppName, $"\"{ExePath}\"");
            else
                run.DeleteValue(AppName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            LogService.Error("Updating the Run value failed", ex);
        }

        try
        {
            int exitCode = 0;
            if (mode == StartupMode.WithSystemAsAdmin)
                exitCode = RunSchtasks($"/Create /TN \"{AppName}\" /TR \"\\\"{ExePath}\\\"\" /SC ONLOGON /RL HIGHEST /F", elevate: true);
            else if (RunSchtasks($"/Query /TN \"{AppName}\"", elevate: false) == 0)
                exitCode = RunSchtasks($"/Delete /TN \"{AppName}\" /F", elevate: true);
            if (exitCode != 0)
                LogService.Warn($"schtasks exited with {exitCode} for startup mode {mode}");
        }
        catch (Exception ex)
        {
            LogService.Error("Updating the logon task failed", ex);
        }
    }

    /// <summary>Runs schtasks hidden, through runas when elevation is needed and missing; returns its exit code.</summary>
    private static int RunSchtasks(string arguments, bool elevate)
    {
        var runas = elevate && !IsRunningAsAdmin();
        var info = new ProcessStartInfo("schtasks.exe", arguments)
        {
            UseShellExecute = runas,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        if (runas) info.Verb = "runas";

        using var process = Process.Start(info) ?? throw new Win32Exception("schtasks did not start");
        process.WaitForExit();
        return process.ExitCode;
    }
}
