namespace Belvoto.Core.Services;

/// <summary>
/// Where Belvoto keeps its own files.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string root) => Root = root;
    public string Root { get; }
    /// <summary>
    /// Both paths are built from Root on each read, so they always follow the folder chosen at
    /// construction.
    /// </summary>
    public string SettingsFile => System.IO.Path.Combine(Root, "settings.json");
    public string LogDirectory => System.IO.Path.Combine(Root, "logs");

    /// <summary>
    /// <c>%LOCALAPPDATA%\Belvoto</c> unless <c>BELVOTO_DATA_DIR</c> names another folder, which
    /// keeps a run apart from the real one.
    /// </summary>
    public static AppPaths Default()
    {
        var configured = Environment.GetEnvironmentVariable("BELVOTO_DATA_DIR");
        // A variable that is empty or only whitespace counts as unset, so the root falls back to
        // the Belvoto folder under LocalApplicationData.
        return new AppPaths(string.IsNullOrWhiteSpace(configured)
            ? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Belvoto")
            : configured);
    }
}
