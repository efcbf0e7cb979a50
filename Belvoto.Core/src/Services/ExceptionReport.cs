using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Belvoto.Core.Services;

/// <summary>
/// Shapes a caught exception the way PostHog reads one: <c>$exception_list</c> with a
/// <c>raw</c> stack and a <c>mechanism</c>, <c>platform: custom</c>, inner exceptions as flat
/// siblings, and file:line:function. Nothing from the exception's message, its
/// <c>ToString()</c> or any source line is included.
/// </summary>
public static class ExceptionReport
{
    /// <summary>At most 10 exceptions and 50 frames per exception are sent.</summary>
    public const int MaxExceptions = 10;
    public const int MaxFrames = 50;
    public const int MaxDepth = 4;

    /// <summary>The properties an <c>$exception</c> event carries.</summary>
    public static Dictionary<string, object?> Properties(Exception exception, string source, bool handled, bool fatal)
    {
        var list = new List<object?>();
        // The outermost exception is the one not chained, and so the only one carrying "handled".
        AddException(exception, 0, false, handled, source, list);
        return new()
        {
            ["$exception_list"] = list,
            ["$exception_level"] = fatal ? "fatal" : "error",
            ["error_source"] = source,
        };
    }

    /// <summary>
    /// The frames a runtime reported, outermost first, each carrying <c>platform: custom</c> and
    /// <c>function</c>/<c>module</c>/<c>filename</c>/<c>lineno</c>/<c>colno</c>. <c>filename</c> is
    /// the bare file name, never a path, so no folder name is sent.
    /// </summary>
    public static List<object?> Frames(Exception exception)
    {
        var frames = new List<object?>();
        var trace = new StackTrace(exception, fNeedFileInfo: true);
        // The first 50 frames are taken before frames without a method are skipped, so fewer than
        // 50 may be sent.
        foreach (var frame in trace.GetFrames().Take(MaxFrames))
        {
            var method = frame.GetMethod();
            if (method is null)
            {
                continue;
            }
            // A method with no declaring type gets an empty module and so is never marked in_app.
            var type = method.DeclaringType?.FullName ?? "";
            var properties = new Dictionary<string, object?>
            {
                ["platform"] = "custom",
                ["lang"] = "dotnet",
                ["function"] = method.Name,
                ["module"] = type,
                // frames outside Belvoto's own code belong to the framework
                ["in_app"] = type.StartsWith(nameof(Belvoto), StringComparison.Ordinal),
            };
            if (frame.GetFileName() is { Length: > 0 } file)
            {
                // Only the file name is kept, e.g. a full source path becomes "Foo.cs".
                properties["filename"] = Path.GetFileName(file);
            }
            // Zero means the line is unknown, and then the key is left out rather than sent as 0.
            if (frame.GetFileLineNumber() is var line and > 0)
            {
                properties["lineno"] = line;
            }
            if (frame.GetFileColumnNumber() is var column and > 0)
            {
                properties["colno"] = column;
            }
            frames.Add(properties);
        }
        // Outermost first is the order the cloud draws a trace in.
        frames.Reverse();
        return frames;
    }
    private static void AddException(Exception exception, int depth, bool chained, bool handled, string source, List<object?> list)
    {
        // The depth limit allows five levels, 0 to 4; the count limit covers every exception in
        // the list, siblings included.
        if (list.Count >= MaxExceptions || depth > MaxDepth)
        {
            return;
        }
        var mechanism = new Dictionary<string, object?>
        {
            ["type"] = chained ? "chained" : "generic",
            // Never synthetic: this is a real throw being caught, not one being described.
            ["synthetic"] = false,
        };
        if (!chained)
        {
            mechanism["handled"] = handled;
        }
        list.Add(new Dictionary<string, object?>
        {
            ["type"] = exception.GetType().FullName ?? exception.GetType().Name,
            ["value"] = source,
            ["mechanism"] = mechanism,
            ["stacktrace"] = new Dictionary<string, object?>
            {
                ["type"] = "raw",
                ["frames"] = Frames(exception),
            },
        });
        // Inner exceptions follow as flat siblings, marked as chained.
        if (exception is AggregateException aggregate)
        {
            // Each inner exception of an aggregate is walked one level deeper, and its own inner
            // exceptions follow it in order.
            foreach (var inner in aggregate.InnerExceptions)
            {
                AddException(inner, depth + 1, true, handled, source, list);
            }
        }
        else if (exception.InnerException is { } inner)
        {
            AddException(inner, depth + 1, true, handled, source, list);
        }
    }
}
