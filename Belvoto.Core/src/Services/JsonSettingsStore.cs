/*
 * Reads and writes the app settings as indented camel-case JSON at one path, with enums stored as
 * camel-case strings. Load returns a default AppSettings when the file is absent or cannot be read
 * or parsed, logging the cause. Save logs and swallows IO and permission failures rather than
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvoto.Core.Services;

/// Settings stored as a plain, indented JSON file.
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string path;
    private readonly IAppLog log;

    public JsonSettingsStore(string path, IAppLog log)
    {
        this.path = path;
        this.log = log;
    }

    public Models.AppSettings Load()
    {
        try
        {
            if (!File.Exists(path)) return new Models.AppSettings();
            // A file holding the JSON literal null deserializes to null, so that case also falls
            // back to defaults.
            return JsonSerializer.Deserialize<Models.AppSettings>(File.ReadAllText(path), Options)
                   ?? new Models.AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or JsonException or NotSupportedException)
        {
            log.Error("settings", "Could not read " + path + "; using defaults", e);
            return new Models.AppSettings();
        }
    }

    public void Save(Models.AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            // The JSON goes to a sibling .tmp file first, so a failed write cannot truncate the
            // existing settings file.
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Error("settings", "Could not save " + path, e);
        }
    }
}
