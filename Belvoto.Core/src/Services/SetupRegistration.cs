using System.IO;
using System.Security;

namespace Belvoto.Core.Services;

/// <summary>Keeps the version that Settings › Apps shows for the setup's Uninstall entry in line
/// with the running build.</summary>
public static class SetupRegistration
{
    /// <summary>Inno Setup's fixed AppId, braces included: it names the Uninstall subkey.</summary>
    public const string AppId = "{1207DB9A-BE67-49C4-AAD0-08181FF06081}";

    /// <summary>The same key, without <c>HKLM\</c>. Naming it in three places invites the three to
    /// drift apart, and a key that moved is one Settings › Apps can never find again.</summary>
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1";

    /// <summary>Comparable spellings only, never the filesystem: this has to answer for a folder
    /// during an upgrade, when neither may exist, and the two must agree before it is written over.</summary>
    public static bool IsSameFolder(string a, string b)
        => string.Equals(a.Trim().TrimEnd('\\', '/'), b.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Brings Settings › Apps' reading into line. Best-effort, and false where nothing is
    /// written: a folder that is not ours, or a version that is already shown.</summary>
    /// <remarks>Run once, and not watched: an edit made to the entry afterwards, from any program,
    /// is left as it is.</remarks>
    public static bool RefreshVersion(ISetupUninstallEntry entry, string appFolder, string version, IAppLog log)
    {
        // Only failures of access or I/O are caught; any other exception from the entry reaches
        // the caller.
        try
        {
            // Only an entry whose recorded location matches this app's folder is touched, so
            // another installation of the same AppId keeps its version; an empty or missing
            // location counts as not ours.
            if (entry.InstallLocation is not { Length: > 0 } held || !IsSameFolder(held, appFolder))
                return false;
            // An exact string match counts as already current, so nothing is written and nothing
            // is logged.
            if (entry.DisplayVersion == version)
                return false;
            log.Info("setup", $"Settings \u203A Apps showed {entry.DisplayVersion ?? "no version"}; now {version}");
            entry.SetDisplayVersion(version);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // The failure is logged and reported as false, never thrown, so an entry that cannot
            // be written does not stop the app.
            log.Warn("setup", $"could not update the version in Settings \u203A Apps: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
