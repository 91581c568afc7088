using Microsoft.Win32;

namespace TorvoTec.Settings;

public sealed record StartupRegistrationStatus(
    bool DesiredEnabled,
    bool IsRegistered,
    string? ActualCommand,
    string? ExpectedCommand,
    string? Error
);

public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string BackgroundLaunchArg = "--background";

    /// <summary>
    /// Makes the Run entry match the preferences: removed unless onboarding is finished and
    /// launch-at-startup is on, otherwise rewritten to point at the current executable.
    /// </summary>
    public static StartupRegistrationStatus SyncRegistration()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (key is null)
            {
                IxvetoLog.App("Startup registration sync failed: Could not open the Windows startup registry key.");
                return GetRegistrationStatus("Could not open the Windows startup registry key.");
            }
            var cur = key.GetValue(AppConfig.StartupRunValueName) as string;

            // Both flags are required, so the app never starts at login before onboarding
            // completes.
            if (!UserSettings.Current.OnboardingCompleted || !UserSettings.Current.LaunchAtStartup)
            {
                key.DeleteValue(AppConfig.StartupRunValueName, false);
                if (cur is not null)
                    IxvetoLog.App("Startup registration removed (launch-at-startup disabled or onboarding incomplete)");
                return GetRegistrationStatus();
            }

            var desired = ExpectedCommand();
            if (string.IsNullOrWhiteSpace(desired))
            {
                IxvetoLog.App("Startup registration sync failed: Could not resolve the current Ixveto executable path.");
                return GetRegistrationStatus("Could not resolve the current Ixveto executable path.");
            }

            // Writes even when unchanged so a moved or updated executable path is picked up; only
            // a real change is logged.
            key.SetValue(AppConfig.StartupRunValueName, desired, RegistryValueKind.String);
            if (!string.Equals(cur, desired, StringComparison.OrdinalIgnoreCase))
                IxvetoLog.App("Startup registration written for current executable");
            return GetRegistrationStatus();
        }
        catch (Exception ex)
        {
            IxvetoLog.App($"Startup registration sync failed: {ex.Message}");
            return GetRegistrationStatus(ex.Message);
        }
    }

    public static void RemoveRegistration()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            key?.DeleteValue(AppConfig.StartupRunValueName, false);
        }
        catch (Exception ex)
        {
            IxvetoLog.App($"Startup registration removal failed: {ex.Message}");
        }
    }

    public static StartupRegistrationStatus GetRegistrationStatus(string? error = null)
    {
        // Status re-reads the registry rather than trusting the write, so the reported state is
        // what is actually stored.
        var desired = UserSettings.Current.OnboardingCompleted && UserSettings.Current.LaunchAtStartup;
        var expected = ExpectedCommand();

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            var actual = key?.GetValue(AppConfig.StartupRunValueName) as string;
            // Registered only when the stored command matches this executable, case-insensitively
            // as Windows paths are.
            var registered = !string.IsNullOrWhiteSpace(expected) &&
                string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);

            return new StartupRegistrationStatus(
                desired,
                registered,
                actual,
                expected,
                error);
        }
        catch (Exception ex)
        {
            return new StartupRegistrationStatus(
                desired,
                false,
                null,
                expected,
                error ?? ex.Message);
        }
    }

    private static string? ExpectedCommand()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe)) return null;
        // Quotes the path so spaces in it survive, and adds the background flag so a login launch
        // starts without a window.
        return $"\"{exe}\" {BackgroundLaunchArg}";
    }
}
