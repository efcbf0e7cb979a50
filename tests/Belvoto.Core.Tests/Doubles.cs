/*
 * Replaces the Windows-facing services with in-memory doubles. Tests set the public state a double
 * reads (Refused, Busy, Fails, Lines, Stills, Pointer) before acting, then inspect what the
 * program left behind (Registered, Calls, Shown, Text, Status). Press raises the same Pressed
 * event the program subscribes to. FakeEngine's answer depends on the model store, because it asks
 * TranslationRoutes to resolve every pair before answering.
 */
using Belvoto.Core.Coordinators;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;

namespace Belvoto.Core.Tests;

/// <summary>Test doubles for what Windows provides; everything else is the program's own.</summary>
internal sealed class TestLog : IAppLog
{
    public List<string> Lines { get; } = [];
    /// <summary>
    /// Each writer locks the list so that log calls from concurrent tasks cannot interleave. Tests
    /// match the "LEVEL [category] message" shape with prefixes such as "WARN [models]".
    /// </summary>
    public void Info(string category, string message) { lock (Lines) Lines.Add($"INFO [{category}] {message}"); }
    public void Warn(string category, string message) { lock (Lines) Lines.Add($"WARN [{category}] {message}"); }
    /// <summary>
    /// A null exception leaves the line ending in a single space after the message.
    /// </summary>
    public void Error(string category, string message, Exception? exception = null) { lock (Lines) Lines.Add($"ERROR [{category}] {message} {exception?.Message}"); }
}

/// <summary>Hotkeys: refuses the combinations in Refused, and lets a test press one.</summary>
internal sealed class FakeHotkeys : IHotkeyService
{
    public HashSet<Shortcut> Refused { get; } = [];
    public Dictionary<ShortcutAction, Shortcut?> Registered { get; } = new();
    public event Action<ShortcutAction>? Pressed;

    public HotkeyRegistration Register(ShortcutAction action, Shortcut? shortcut)
    {
        // Any earlier entry is dropped first, so a later refused or cleared registration leaves
        // the action unregistered and Press no longer fires it.
        Registered.Remove(action);
        if (shortcut is null) return HotkeyRegistration.None(action);
        // A refused combination is reported as failed with an error code and is not stored.
        if (Refused.Contains(shortcut)) return new HotkeyRegistration(action, shortcut, false, 1409);
        Registered[action] = shortcut;
        return new HotkeyRegistration(action, shortcut, true);
    }

    /// <summary>Presses a combination: the action registered under it fires, as WM_HOTKEY would.</summary>
    public void Press(Shortcut shortcut)
    {
        // The snapshot lets a Pressed handler re-register without breaking the enumeration. Every
        // action registered under the combination fires.
        foreach (var (action, registered) in Registered.ToList())
            if (registered == shortcut) Pressed?.Invoke(action);
    }
}

/// <summary>
/// The monitor list is fixed at construction, and the pointer position is whatever the test
/// assigns.
/// </summary>
internal sealed class FakeMonitors(params MonitorInfo[] monitors) : IMonitorService
{
    public PixelPoint Pointer { get; set; }
    public IReadOnlyList<MonitorInfo> Monitors() => monitors;
    public PixelPoint PointerPosition() => Pointer;
    /// <summary>
    /// The empty accessors discard subscriptions, so neither event ever fires.
    /// </summary>
    public event Action? DisplaysChanged { add { } remove { } }
    public event Action<string>? SessionInterrupted { add { } remove { } }
}

internal sealed class FakeWindows : IWindowListService
{
    public List<WindowInfo> Windows { get; } = [];
    public IReadOnlyList<WindowInfo> VisibleWindows() => Windows;
}

internal sealed class FakeCapture : IScreenCaptureService
{
    public Dictionary<string, StillImage> Stills { get; } = new();
    /// <summary>
    /// The same dictionary comes back whatever monitors are asked for, and Harness keys it by
    /// device name.
    /// </summary>
    public IReadOnlyDictionary<string, StillImage> CaptureAll(IReadOnlyList<MonitorInfo> monitors) => Stills;
}

/// <summary>OCR: answers every image with Lines, counting calls.</summary>
internal sealed class FakeOcr : IOcrService
{
    public List<TextLine> Lines { get; set; } = [];
    public int Calls { get; private set; }
    public Task<IReadOnlyList<TextLine>> RecognizeAsync(StillImage image, CancellationToken cancellationToken = default)
    {
        // Every call is counted, and the same Lines list is returned for every image.
        Calls++;
        return Task.FromResult<IReadOnlyList<TextLine>>(Lines);
    }
    public Task PrewarmAsync() => Task.CompletedTask;
}

/// <summary>
/// A translation engine over the program's own model store, as the live one is: a pair that
/// TranslationRoutes cannot resolve fails as it would; a resolved one comes back as
/// "[target] text".
/// </summary>
internal sealed class FakeEngine(IModelStore models) : ITranslationEngine
{
    public List<(string Source, string Target, IReadOnlyList<string> Texts)> Calls { get; } = [];
    public Task<IReadOnlyList<string>> TranslateAsync(IReadOnlyList<string> texts, string source, string target, CancellationToken cancellationToken = default)
    {
        Calls.Add((source, target, texts));
        // The result is discarded, so this call matters only for what Resolve does with a pair the
        // store cannot serve.
        Logic.TranslationRoutes.Resolve(models, source, target);
        // For example, "Hallo" with target "en" comes back as "[en] Hallo".
        return Task.FromResult<IReadOnlyList<string>>(texts.Select(t => $"[{target}] {t}").ToList());
    }
    public Task PrewarmAsync(string? source, string target) => Task.CompletedTask;
}

internal sealed class FakePresenter : ISelectionPresenter
{
    public IReadOnlyList<SelectionViewModel> Shown { get; private set; } = [];
    /// <summary>
    /// Shown is replaced, not appended to, so it always holds only the last set shown.
    /// </summary>
    public void ShowOverlays(IReadOnlyList<SelectionViewModel> viewModels) => Shown = viewModels;
    public void HideOverlays() => Shown = [];
}

/// <summary>Text measured as 0.5 em per character on one line.</summary>
internal sealed class FakeMeasurer : ITextMeasurer
{
    /// <summary>
    /// The width limit is ignored, so text never wraps. "Hello" at size 20 measures 5 × 20 × 0.5 =
    /// 50 wide and 24 high.
    /// </summary>
    public (double Width, double Height) Measure(string text, double fontSize, double width) => (text.Length * fontSize * 0.5, fontSize * 1.2);
}

internal sealed class FakeClipboard : IClipboardService
{
    public string? Text { get; private set; }
    public bool Busy { get; set; }
    public bool Copy(string text)
    {
        // A busy clipboard returns false and leaves Text as it was.
        if (Busy) return false;
        Text = text;
        return true;
    }
}

internal sealed class FakeLoginItems : ILoginItemService
{
    public LoginItemStatus Status { get; set; } = LoginItemStatus.Disabled;
    public bool Fails { get; set; }
    public void SetEnabled(bool enabled)
    {
        // The throw comes before Status changes, so a failed call keeps the previous status.
        if (Fails) throw new UnauthorizedAccessException();
        Status = enabled ? LoginItemStatus.Enabled : LoginItemStatus.Disabled;
    }
    public void OpenSystemSettings() { }
}

/// <summary>A temporary data folder, deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belvoto-test-").FullName;
    /// <summary>
    /// Only an IOException is swallowed, so a file still in use does not fail the test on cleanup.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
