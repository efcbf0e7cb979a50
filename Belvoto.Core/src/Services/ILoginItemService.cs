/*
 * Controls whether the app starts at login, reports its status, and opens system settings.
 */
namespace Belvoto.Core.Services;

public interface ILoginItemService
{
    LoginItemStatus Status { get; }
    void SetEnabled(bool enabled);
    void OpenSystemSettings();
}
