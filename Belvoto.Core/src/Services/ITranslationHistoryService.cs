/*
 * Holds translation records as a read-only list and appends new ones through Add.
 */
using System.Collections.Generic;
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface ITranslationHistoryService
{
    IReadOnlyList<TranslationRecord> Records { get; }
    void Add(TranslationRecord record);
}
