/*
 * Abstracts the current time as a DateTimeOffset behind an interface, so it can be injected.
 */
using System;

namespace Belvoto.Core.Services;

public interface IClock
{
    DateTimeOffset Now { get; }
}
