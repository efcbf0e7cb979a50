using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belvoto.Core.Coordinators;
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;

namespace Belvoto.Core.Tests;

/// <summary>
/// The program's Core pieces joined as AppContainer joins them, over a temporary data folder, with
/// doubles only for what Windows provides.
/// </summary>
internal sealed class Harness : IDisposable
{
    public static readonly MonitorInfo Screen =
        new(@"\\.\DISPLAY1", new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), 96, true);

    /// <summary>Lingua's models take a while to load, so every test shares one detector.</summary>
    public static readonly LinguaLanguageDetector Detector = new(new TestLog());

    public static readonly string[] Pairs = ["deen", "ende", "fren", "enfr"];

    public TempFolder Data { get; } = new();
    public TestLog Log { get; } = new();
    public AppPaths Paths { get; }
    public JsonSettingsStore Settings { get; }
    public FakeHotkeys Hotkeys { get; } = new();
    public ShortcutRegistrar Registrar { get; }
    public FakeMonitors Monitors { get; } = new(Screen);
    public FakeWindows Windows { get; } = new();
    public FakePresenter Presenter { get; } = new();
    public FakeCapture Capture { get; } = new();
    public FakeOcr Ocr { get; } = new();
    public HttpClient Http { get; } = new();
    public ModelStore Models { get; }
    public ModelLanguagePacks Packs { get; }
    public FakeEngine Engine { get; }
    public InMemoryTranslationHistory History { get; } = new();
    public PillViewModel Pill { get; }
    public FakeClipboard Clipboard { get; } = new();
    public CaptureCoordinator Coordinator { get; }

    public Harness(string modelHost = "http://127.0.0.1:9/", bool showOcrBoxes = false)
    {
        Paths = new AppPaths(Data.Path);
        Settings = new JsonSettingsStore(Paths.SettingsFile, Log);
        Registrar = new ShortcutRegistrar(Hotkeys, Log);
        Models = new ModelStore(Manifest(modelHost), Path.Combine(Paths.Root, "models"), Http, Log)
        {
            Delays = [TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10)],
        };
        Packs = new ModelLanguagePacks(Models);
        Engine = new FakeEngine(Models);
        Pill = new PillViewModel(History, Settings, Packs);
        Coordinator = new CaptureCoordinator(Hotkeys, Log, Presenter, Monitors, Windows, Settings, Capture, Ocr,
            Engine, Detector, Packs, new FakeMeasurer(), Clipboard, showOcrBoxes, Pill, History);
        Capture.Stills[Screen.Device] = Still(Screen.Bounds.Width, Screen.Bounds.Height, 255);
    }

    /// <summary>The stand-in content of a pair's model file.</summary>
    public static byte[] ModelBytes(string pair) => Encoding.UTF8.GetBytes($"stand-in model {pair}\n");

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>A manifest offering the four pairs, each one file under the host.</summary>
    public static ModelManifest Manifest(string host) => new(Pairs.Select(p =>
        new ManifestPair(p[..2] + "-" + p[2..], p[..2], p[2..], true, null, "stand-in",
            [new ManifestFile("model", $"model.{p}.bin", $"{host}model.{p}.bin", false, ModelBytes(p).Length, Sha256(ModelBytes(p)))])).ToList());

    /// <summary>Puts a pair on disk as a finished download leaves it.</summary>
    public void Install(string pair)
    {
        var folder = Path.Combine(Models.Root, pair);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, $"model.{pair}.bin"), ModelBytes(pair));
        File.WriteAllText(Path.Combine(folder, ModelStore.InstalledMarker),
            JsonSerializer.Serialize(new Dictionary<string, string> { [$"model.{pair}.bin"] = Sha256(ModelBytes(pair)) }));
    }

    /// <summary>A still of one grey level.</summary>
    public static StillImage Still(int width, int height, byte level)
    {
        var pixels = new byte[width * height * 4];
        Array.Fill(pixels, level);
        return new StillImage(width, height, pixels);
    }

    /// <summary>One OCR line at a position in the crop, 20 px high.</summary>
    public static TextLine Line(string text, double x, double y) => new(text, new ImageBox(x, y, text.Length * 9, 20), 1f);

    public void Dispose()
    {
        Http.Dispose();
        Data.Dispose();
    }
}
