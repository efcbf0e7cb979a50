/*
 * Represents the stage the capture flow has reached: plain stages are shared instances compared by
 * name, while each failure gets its own ErrorState carrying a message.
 */
namespace Belvoto.Core.Models;

/// <summary>
/// Which stage the capture flow has currently reached.
/// </summary>
public abstract record CaptureState
{
    public static readonly CaptureState Idle        = new Simple("idle");
    public static readonly CaptureState Selecting   = new Simple("selecting");
    public static readonly CaptureState Capturing   = new Simple("capturing");
    public static readonly CaptureState Recognizing = new Simple("recognizing");
    public static readonly CaptureState Translating = new Simple("translating");
    public static readonly CaptureState ShowingResult = new Simple("showingResult");

    /// <summary>
    /// Being private, this constructor lets only the nested records derive, so no other state kinds
    /// can exist.
    /// </summary>
    private CaptureState()
    {
    }

    public static CaptureState Error(string message) => new ErrorState(message);

    /// <summary>A stable name for the log line.</summary>
    public abstract string LogName { get; }

    /// <summary>
    /// This checks by type because every Error call builds a new instance.
    /// </summary>
    public bool IsError => this is ErrorState;

    private sealed record Simple(string Name) : CaptureState
    {
        public override string LogName => Name;
    }

    /// <summary>Keeps the message reachable.</summary>
    public sealed record ErrorState(string Message) : CaptureState
    {
        /// <summary>
        /// For example, Error("timeout") logs as "error(timeout)".
        /// </summary>
        public override string LogName => "error(" + Message + ")";
    }
}
