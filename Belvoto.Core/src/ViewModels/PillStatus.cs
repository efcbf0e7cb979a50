namespace Belvoto.Core.ViewModels;

/// <summary>
/// What the monitor pill announces during a run. The private constructor keeps the set closed to
/// the nested records.
/// </summary>
public abstract record PillStatus
{
    private PillStatus()
    {
    }

    /// <summary>A drag is awaited.</summary>
    public sealed record Selecting : PillStatus;

    /// <summary>Window mode: a click takes the window under the pointer.</summary>
    public sealed record PickingWindow : PillStatus;

    /// <summary>A step of the run, in its own progress words.</summary>
    public sealed record Working(string Step) : PillStatus;

    /// <summary>The title of the error on screen.</summary>
    public sealed record Error(string Message) : PillStatus;

    /// <summary>A translation is up.</summary>
    public sealed record Done : PillStatus;
}
