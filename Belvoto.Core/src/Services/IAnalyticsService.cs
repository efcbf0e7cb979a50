/*
 * Contract for recording analytics events and exception data as a property dictionary whose values
 * may be null, plus an on/off switch.
 */
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface IAnalyticsService
{
    void Capture(AnalyticsEvent analyticsEvent);
    void CaptureException(System.Collections.Generic.IReadOnlyDictionary<string, object?> exceptionProperties);
    void SetEnabled(bool enabled);
    bool IsSending { get; }
}
