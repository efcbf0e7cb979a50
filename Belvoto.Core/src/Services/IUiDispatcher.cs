/*
 * Posts an action for later execution, the usual way to hand work to the UI thread.
 */
using System;

namespace Belvoto.Core.Services;

public interface IUiDispatcher
{
    void Post(Action action);
}
