/*
 * Two-value hint, Leading or Center, for how text is aligned.
 */
namespace Belvoto.Core.Models;

public enum TextAlignmentHint
{
    Leading,
    Center
}
