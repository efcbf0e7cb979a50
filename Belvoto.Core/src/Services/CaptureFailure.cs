/*
 * Enumerates the two ways a screen capture can be reported as failing.
 */
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public enum CaptureFailure
{
    CaptureFailed,
    SecureDesktop
}
