using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Belvoto.Core.Services;

namespace Belvoto.Windows.Services.Translation;

/// <summary>
/// One request to the translator child, on one line of its standard input: the model folders to
/// run in order (one per leg) and the texts. An empty list of texts only loads the models.
/// </summary>
internal sealed record TranslatorRequest(
    [property: JsonPropertyName("models")] IReadOnlyList<string> Models,
    [property: JsonPropertyName("texts")] IReadOnlyList<string> Texts);

/// <summary>
/// The answer, on one line of its standard output: the translations in the order of the texts,
/// or the error that stopped them.
/// </summary>
internal sealed record TranslatorReply(
    [property: JsonPropertyName("texts")] IReadOnlyList<string>? Texts,
    [property: JsonPropertyName("error")] string? Error);

/// <summary>
/// Belvoto.exe --translator [--dll &lt;path&gt;]: the child that <see cref="LiveTranslationEngine"/>
/// starts. It loads the native engine library, answers one JSON line for every JSON line it
/// reads, and exits when its standard input closes. Loaded models are kept until then.
///
/// The library's functions (UTF-8 strings, C calling convention): <c>void* engine_load(const char*
/// model_folder)</c>, <c>char* engine_translate(void* model, const char* text)</c> (NULL on
/// failure), <c>void engine_free_text(char*)</c> and <c>void engine_unload(void*)</c>.
/// </summary>
internal sealed unsafe class TranslatorHost
{
    /// <summary>The library's file name beside the exe when no <c>--dll</c> is given.</summary>
    public const string LibraryName = "bergamot.dll";

    private readonly delegate* unmanaged[Cdecl]<byte*, nint> _load;
    private readonly delegate* unmanaged[Cdecl]<nint, byte*, byte*> _translate;
    private readonly delegate* unmanaged[Cdecl]<byte*, void> _freeText;
    private readonly delegate* unmanaged[Cdecl]<nint, void> _unload;
    private readonly Dictionary<string, nint> _models = [];

    private TranslatorHost(nint library)
    {
        _load = (delegate* unmanaged[Cdecl]<byte*, nint>)NativeLibrary.GetExport(library, "engine_load");
        _translate = (delegate* unmanaged[Cdecl]<nint, byte*, byte*>)NativeLibrary.GetExport(library, "engine_translate");
        _freeText = (delegate* unmanaged[Cdecl]<byte*, void>)NativeLibrary.GetExport(library, "engine_free_text");
        _unload = (delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(library, "engine_unload");
    }

    /// <summary>Serves requests until standard input closes; the exit code is 0, or 1 when the
    /// library cannot be loaded.</summary>
    public static int Run(string[] args, IAppLog log)
    {
        var at = Array.IndexOf(args, "--dll");
        var path = at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(AppContext.BaseDirectory, LibraryName);
        TranslatorHost host;
        try { host = new TranslatorHost(NativeLibrary.Load(path)); }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // Exiting closes the pipe, which the parent reports as a failed translation.
            log.Error("translator", $"the engine library {path} could not be loaded", ex);
            return 1;
        }
        log.Info("translator", $"engine library {path} loaded; serving");

        // A WinExe has no console, but the redirected pipes are there; UTF-8 both ways, no BOM.
        var utf8 = new UTF8Encoding(false);
        using var input = new StreamReader(Console.OpenStandardInput(), utf8);
        using var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        try
        {
            while (input.ReadLine() is { } line)
            {
                TranslatorReply reply;
                try
                {
                    var request = JsonSerializer.Deserialize<TranslatorRequest>(line) ?? throw new InvalidDataException("empty request");
                    reply = new TranslatorReply(host.Translate(request), null);
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException)
                {
                    // The error goes back as the answer, so the parent's next request is still in step.
                    log.Warn("translator", ex.Message);
                    reply = new TranslatorReply(null, ex.Message);
                }
                output.WriteLine(JsonSerializer.Serialize(reply));
            }
        }
        catch (IOException ex)
        {
            // The parent went away mid-answer: there is no one left to serve.
            log.Warn("translator", "the pipe to the parent broke: " + ex.Message);
        }
        foreach (var model in host._models.Values) host._unload(model);
        log.Info("translator", "input closed; exiting");
        return 0;
    }

    /// <summary>Runs every text through each leg's model in turn.</summary>
    private List<string> Translate(TranslatorRequest request)
    {
        var texts = request.Texts.ToList();
        foreach (var folder in request.Models)
        {
            var model = Model(folder);
            for (var i = 0; i < texts.Count; i++)
            {
                byte* result;
                fixed (byte* text = Encoding.UTF8.GetBytes(texts[i] + "\0"))
                    result = _translate(model, text);
                if (result is null) throw new InvalidDataException($"the engine could not translate with {folder}");
                texts[i] = Marshal.PtrToStringUTF8((nint)result) ?? "";
                _freeText(result);
            }
        }
        return texts;
    }

    /// <summary>The folder's loaded model, loaded on first use.</summary>
    private nint Model(string folder)
    {
        if (_models.TryGetValue(folder, out var model)) return model;
        fixed (byte* path = Encoding.UTF8.GetBytes(folder + "\0"))
            model = _load(path);
        if (model == 0) throw new InvalidDataException($"the engine could not load the model in {folder}");
        _models[folder] = model;
        return model;
    }
}
