/*
 * Captures the given monitors in one call, returning images keyed by a string per monitor.
 */
using System.Collections.Generic;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface IScreenCaptureService
{
    IReadOnlyDictionary<string, StillImage> CaptureAll(IReadOnlyList<MonitorInfo> monitors);
}
