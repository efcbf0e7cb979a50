/*
 * Two-valued choice, ClickOutsideOrEsc or EscOnly, for how a shown surface may be dismissed.
 */
namespace Belvoto.Core.Models;

public enum DismissBehavior
{
    ClickOutsideOrEsc,
    EscOnly
}
