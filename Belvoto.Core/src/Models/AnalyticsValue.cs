/*
 * Models a parameter value as a closed set of text, number or flag records; strings and bools
 * convert implicitly, and Raw unwraps whichever record it holds.
 */
namespace Belvoto.Core.Models;

/// <summary>A parameter value: text, a number or a flag.</summary>
public abstract record AnalyticsValue
{
    /// <summary>
    /// Private, so only the records nested here can derive.
    /// </summary>
    private AnalyticsValue()
    {
    }

    public static implicit operator AnalyticsValue(string value) => new Text(value);

    public static implicit operator AnalyticsValue(bool value) => new Flag(value);

    public sealed record Text(string Value) : AnalyticsValue;

    /// <summary>
    /// Numbers have no implicit conversion, so a long must be wrapped explicitly, as new Number(5).
    /// </summary>
    public sealed record Number(long Value) : AnalyticsValue;

    public sealed record Flag(bool Value) : AnalyticsValue;

    public object Raw => this switch
    {
        Text t => t.Value,
        Number n => n.Value,
        Flag f => f.Value,
        _ => ""
    };
}
