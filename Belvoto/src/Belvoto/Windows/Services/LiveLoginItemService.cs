using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Belvoto.Core.Services;

using Microsoft.Win32;

namespace Belvoto.Windows.Services;

/// <summary>
/// The per-user Run key plus the StartupApproved value — the two places Task
/// Manager consults — so the toggle agrees with what the OS reports.
/// </summary>
internal sealed class LiveLoginItemService(IAppLog log, string exePath) : ILoginItemService
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    public const string ValueName = "Belvoto";

    private bool _loggedFlags;

    /// <summary>
    /// Quoted so a path containing spaces is launched as one program from the Run key.
    /// </summary>
    private string Command => $"\"{exePath}\"";

    public LoginItemStatus Status
    {
        get
        {
            // A binary launched from the temp folder would leave a
            // registration behind that points at a path that exists only
            // until the folder is cleaned up.
            if (string.IsNullOrEmpty(exePath) ||
                exePath.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                return LoginItemStatus.Unavailable;
            }

            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            if (run?.GetValue(ValueName) is not string value)
            {
                return LoginItemStatus.Disabled;
            }

            // The registration names this app but a different binary —
            // an old build location, a rename. Toggling must be able to
            // correct it, which a bare "enabled" could not.
            if (!string.Equals(value, Command, StringComparison.OrdinalIgnoreCase))
            {
                return LoginItemStatus.Disabled;
            }

            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            var flags = approved?.GetValue(ValueName) as byte[];
            // Logged only once per instance, since Status is read repeatedly.
            if (flags is { Length: > 0 } && !_loggedFlags)
            {
                _loggedFlags = true;
                log.Info("login", "StartupApproved flags " + Convert.ToHexString(flags));
            }

            // Value layout is undocumented: the first byte being odd means
            // the item is disabled. Anything else is treated as enabled, so
            // an unfamiliar value can under-report disabled, never enabled.
            return flags is { Length: > 0 } && (flags[0] & 1) == 1
                ? LoginItemStatus.TurnedOffBySystem
                : LoginItemStatus.Enabled;
        }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            // Opens the key writable, creating it if it is missing.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (enabled)
            {
                run.SetValue(ValueName, Command, RegistryValueKind.String);
            }
            else
            {
                // Turning off when no value exists does nothing rather than throwing.
                run.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            // Reading Status back logs what the OS will now report. That includes
            // TurnedOffBySystem, since writing the Run value leaves StartupApproved untouched.
            log.Info("login", $"open at sign-in {(enabled ? "on" : "off")}: {Status}");
        }
        catch (Exception error)
        {
            log.Error("login", $"open at sign-in could not be turned {(enabled ? "on" : "off")}", error);
            // Rethrown after logging, so the caller still sees the failure.
            throw;
        }
    }

    public void OpenSystemSettings()
    {
        try
        {
            // UseShellExecute is required for the ms-settings URI to be handed to the shell; in
            // .NET it defaults to false.
            Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
        }
        catch (Win32Exception error)
        {
            // A failed handoff is only logged, not surfaced as a dialog.
            log.Warn("login", "could not open Startup apps: " + error.Message);
        }
    }
}
