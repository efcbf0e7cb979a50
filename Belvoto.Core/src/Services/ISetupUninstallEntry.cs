/*
 * Reads install location and displayed version, either possibly null, and sets a new displayed
 * version.
 */
namespace Belvoto.Core.Services;

public interface ISetupUninstallEntry
{
    string? InstallLocation { get; }
    string? DisplayVersion { get; }
    void SetDisplayVersion(string version);
}
