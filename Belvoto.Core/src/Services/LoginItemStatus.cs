/*
 * Four states for start-at-login, including turned off by the system and unavailable.
 */
namespace Belvoto.Core.Services;

public enum LoginItemStatus
{
    Enabled,
    Disabled,
    TurnedOffBySystem,
    Unavailable
}
