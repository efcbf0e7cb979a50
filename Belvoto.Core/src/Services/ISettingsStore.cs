/*
 * Loads and saves the whole AppSettings object as one unit.
 */
using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}
