namespace Belvoto.Core.Services;

/// Local wall-clock time.
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Local time including its UTC offset.
    /// </summary>
    public DateTimeOffset Now => DateTimeOffset.Now;
}
