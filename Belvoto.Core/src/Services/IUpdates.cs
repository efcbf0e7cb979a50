/*
 * Reports whether an update is available and its pending version, and starts a check.
 */
namespace Belvoto.Core.Services;

public interface IUpdates
{
    bool IsAvailable { get; }
    string? PendingUpdateVersion { get; }
    void CheckForUpdates();
}
