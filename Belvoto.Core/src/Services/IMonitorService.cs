/*
 * Lists monitors and the pointer position, and raises events when displays change or a session is
 * interrupted, the latter carrying a string.
 */
using System;
using System.Collections.Generic;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface IMonitorService
{
    IReadOnlyList<MonitorInfo> Monitors();
    PixelPoint PointerPosition();
    event Action? DisplaysChanged;
    event Action<string>? SessionInterrupted;
}
