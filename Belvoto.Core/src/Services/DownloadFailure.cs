/*
 * Five reasons a download failure can be classed under, ending in a generic Failed.
 */
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public enum DownloadFailure
{
    Offline,
    NotFoundAtSource,
    HashMismatch,
    DiskFull,
    Failed
}
