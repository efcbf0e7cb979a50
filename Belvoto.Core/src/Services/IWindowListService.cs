/*
 * Returns the currently visible windows as a read-only list of WindowInfo.
 */
using System.Collections.Generic;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface IWindowListService
{
    IReadOnlyList<WindowInfo> VisibleWindows();
}
