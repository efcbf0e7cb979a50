using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;

using Belvoto.Core.Services;

namespace Belvoto.Windows.Services;

/// <summary>
/// Installs a checked update package: unzips it beside the downloads, starts the unzipped
/// Belvoto.exe in apply mode (<see cref="Belvoto.Windows.App.UpdateApplier"/>) with this app's
/// folder and process id, and quits so that the folder can be replaced.
/// </summary>
internal sealed class LiveUpdateInstaller(AppPaths paths, IAppLog log, Action quit) : IUpdateInstaller
{
    /// <summary>The first argument that makes Belvoto run <c>UpdateApplier</c>; the installed folder and the process id follow.</summary>
    public const string ApplyUpdateFlag = "--apply-update";

    /// <summary>The folder the running Belvoto.exe is in: the installed app, or the unzipped update in apply mode.</summary>
    public static string AppFolder => Path.GetDirectoryName(Environment.ProcessPath!)!;

    /// <summary>Where <c>UpdateApplier</c> leaves the message of a failed install for the next launch.</summary>
    public static string FailureFile(AppPaths paths) => Path.Combine(paths.Root, "update-failure.txt");

    public string DownloadFolder => Path.Combine(paths.Root, "updates");

    /// <summary>The unzipped package, inside the download folder so that <see cref="CleanUp"/> removes it too.</summary>
    private string StagingFolder => Path.Combine(DownloadFolder, "staged");

    public string? CannotInstallReason()
    {
        // UpdateApplier moves the app folder aside and writes the new one beside it, so both the
        // folder's parent and the folder itself have to accept a new file and its deletion.
        var folder = AppFolder;
        foreach (var place in new[] { Path.GetDirectoryName(folder)!, folder })
        {
            var probe = Path.Combine(place, $".belvoto-update-{Environment.ProcessId}");
            try
            {
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.Warn("update", $"cannot install: {place} is not writable ({e.GetType().Name})");
                return "Belvoto can’t change the folder it is installed in, so it can’t update itself. " +
                       "Download the new version from Belvoto’s website and run its setup.";
            }
        }
        return null;
    }

    public async Task PrepareAsync(string zipPath, string version, CancellationToken cancellationToken = default)
    {
        // A leftover from an earlier attempt is removed, so no file of another version is mixed in.
        if (Directory.Exists(StagingFolder)) Directory.Delete(StagingFolder, recursive: true);
        await ZipFile.ExtractToDirectoryAsync(zipPath, StagingFolder, cancellationToken);
        log.Info("update", $"{version} unzipped to {StagingFolder}");
    }

    public void InstallAndRelaunch()
    {
        var start = new ProcessStartInfo(Path.Combine(StagingFolder, $"{nameof(Belvoto)}.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = StagingFolder,
        };
        start.ArgumentList.Add(ApplyUpdateFlag);
        start.ArgumentList.Add(AppFolder);
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        Process.Start(start)?.Dispose();
        log.Info("update", $"started the update from {StagingFolder}; quitting");
        // The applier waits for this process to end before it touches the folder.
        quit();
    }

    public string? TakePreviousFailure()
    {
        var file = FailureFile(paths);
        if (!File.Exists(file)) return null;
        try
        {
            var message = File.ReadAllText(file);
            // Deleted once read, so the failure is shown on one launch only.
            File.Delete(file);
            return message;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn("update", $"could not read the last update's failure ({e.GetType().Name})");
            return null;
        }
    }

    /// <summary>Deletes downloaded and unzipped packages.</summary>
    public void CleanUp()
    {
        if (!Directory.Exists(DownloadFolder)) return;
        try
        {
            Directory.Delete(DownloadFolder, recursive: true);
            log.Info("update", "old update packages removed");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An update applier still running from the staged copy holds its files; the next
            // clean-up gets them.
            log.Warn("update", $"could not remove old update packages ({e.GetType().Name})");
        }
    }
}
