/*
 * Logging contract with info, warning and error levels, each tagged by a category; only errors may
 * carry an exception, which defaults to null.
 */
using System;

namespace Belvoto.Core.Services;

public interface IAppLog
{
    void Info(string category, string message);
    void Warn(string category, string message);
    void Error(string category, string message, Exception? exception = null);
}
