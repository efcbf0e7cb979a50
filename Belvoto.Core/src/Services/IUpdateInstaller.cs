/*
 * Update installer contract: check whether installing is blocked, prepare a downloaded zip for a
 * version, then install and relaunch.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Belvoto.Core.Services;

public interface IUpdateInstaller
{
    string DownloadFolder { get; }
    string? CannotInstallReason();
    Task PrepareAsync(string zipPath, string version, CancellationToken cancellationToken = default);
    void InstallAndRelaunch();
    string? TakePreviousFailure();
}
