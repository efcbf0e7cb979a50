/*
 * Four reasons a translation can be reported as failing, from missing downloads to timeouts.
 */
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public enum TranslationFailure
{
    NotDownloaded,
    UnsupportedPair,
    TimedOut,
    Failed
}
