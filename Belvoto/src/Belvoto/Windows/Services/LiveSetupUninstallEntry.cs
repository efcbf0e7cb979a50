using System.IO;

using Belvoto.Core.Services;

using Microsoft.Win32;

namespace Belvoto.Windows.Services;

/// <summary>
/// The setup's entry under HKLM\…\Uninstall, which Settings › Apps reads. Inno Setup writes it in
/// the registry view of its installer's bitness, so the 64-bit view is tried first and then the
/// 32-bit one. Access and I/O failures are left to the caller.
/// </summary>
internal sealed class LiveSetupUninstallEntry : ISetupUninstallEntry
{
    public string? InstallLocation => Read("InstallLocation");

    public string? DisplayVersion => Read("DisplayVersion");

    public void SetDisplayVersion(string version)
    {
        using var key = Open(writable: true)
            ?? throw new IOException($@"HKLM\{SetupRegistration.UninstallKey} is not there");
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
    }

    private static string? Read(string name)
    {
        using var key = Open(writable: false);
        return key?.GetValue(name) as string;
    }

    private static RegistryKey? Open(bool writable)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            if (machine.OpenSubKey(SetupRegistration.UninstallKey, writable) is { } key)
            {
                return key;
            }
        }

        return null;
    }
}
