using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

using Belvoto.Core.Logic;
using Belvoto.Core.Services;

namespace Belvoto.Windows.Services.Translation;

/// <summary>
/// Translates through a child copy of the program (<c>--translator</c>, see
/// <see cref="TranslatorHost"/>) that holds the native engine, so a crash in the engine does not
/// take the app down. The child is started once and kept; requests go one at a time, each a JSON
/// line on its standard input answered by a JSON line on its standard output.
/// </summary>
internal sealed class LiveTranslationEngine(IModelStore models, IAppLog log, string exePath, string[] args)
    : ITranslationEngine, IDisposable
{
    /// <summary>How long one answer may take before the child is ended and the request times out.</summary>
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _child;
    private bool _disposed;

    public async Task<IReadOnlyList<string>> TranslateAsync(IReadOnlyList<string> texts, string source, string target, CancellationToken cancellationToken = default)
    {
        // Not downloaded and unsupported pairs leave here with Resolve's own exception.
        var folders = TranslationRoutes.Resolve(models, source, target);
        // The same language has no legs: there is nothing to translate.
        if (folders.Count == 0 || texts.Count == 0) return texts;
        return await AskAsync(new TranslatorRequest(folders, texts), source, target, cancellationToken);
    }

    /// <summary>Starts the child and has it load a downloaded pair's models; anything else is left
    /// for the first translation to report.</summary>
    public async Task PrewarmAsync(string? source, string target)
    {
        if (source is null) return;
        IReadOnlyList<string> folders;
        try { folders = TranslationRoutes.Resolve(models, source, target); }
        catch (TranslationException) { return; }
        if (folders.Count == 0) return;
        try
        {
            // Off the calling (UI) thread, since starting the child blocks.
            await Task.Run(() => AskAsync(new TranslatorRequest(folders, []), source, target, CancellationToken.None));
            log.Info("translate", $"engine warmed for {source} → {target}");
        }
        catch (TranslationException ex)
        {
            log.Warn("translate", $"warming the engine for {source} → {target} failed ({ex.Reason}): {ex.Message}");
        }
    }

    private async Task<IReadOnlyList<string>> AskAsync(TranslatorRequest request, string source, string target, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var child = Start(source, target);
            var exchange = ExchangeAsync(child, JsonSerializer.Serialize(request));
            string? line;
            try { line = await exchange.WaitAsync(AnswerTimeout, cancellationToken); }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
            {
                // An answer still on its way would be read as the next request's, so the child is
                // ended and the next request starts a new one. The abandoned exchange is observed so
                // its broken pipe is not reported as an unobserved error.
                Stop(child);
                _ = exchange.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                if (ex is OperationCanceledException) throw;
                log.Warn("translate", $"no answer from the translator in {AnswerTimeout.TotalSeconds:F0} s; ended it");
                throw new TranslationException(TranslationFailure.TimedOut, "The translator did not answer in time", source, target, ex);
            }
            catch (IOException ex)
            {
                Stop(child);
                throw new TranslationException(TranslationFailure.Failed, "The translator's pipe broke: " + ex.Message, source, target, ex);
            }
            if (line is null)
            {
                var exited = child.WaitForExit(1000) ? $" with code {child.ExitCode}" : "";
                Stop(child);
                throw new TranslationException(TranslationFailure.Failed, $"The translator exited{exited}", source, target);
            }
            TranslatorReply? reply;
            try { reply = JsonSerializer.Deserialize<TranslatorReply>(line); }
            catch (JsonException ex) { throw new TranslationException(TranslationFailure.Failed, "The translator's answer was not readable", source, target, ex); }
            if (reply?.Texts is not { } texts || texts.Count != request.Texts.Count)
                throw new TranslationException(TranslationFailure.Failed, reply?.Error ?? "The translator's answer did not fit the request", source, target);
            return texts;
        }
        finally { _gate.Release(); }
    }

    private static async Task<string?> ExchangeAsync(Process child, string line)
    {
        await child.StandardInput.WriteLineAsync(line);
        await child.StandardInput.FlushAsync();
        return await child.StandardOutput.ReadLineAsync();
    }

    /// <summary>The running child, or a new one when there is none or it has exited.</summary>
    private Process Start(string source, string target)
    {
        if (_disposed) throw new TranslationException(TranslationFailure.Failed, "The translator is closed", source, target);
        if (_child is { HasExited: false }) return _child;
        _child?.Dispose();
        _child = null;
        var info = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            _child = Process.Start(info) ?? throw new InvalidOperationException("no process was started");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log.Error("translate", $"the translator could not start ({exePath})", ex);
            throw new TranslationException(TranslationFailure.Failed, "The translator could not start: " + ex.Message, source, target, ex);
        }
        log.Info("translate", $"translator started (pid {_child.Id}): {string.Join(' ', args)}");
        return _child;
    }

    /// <summary>Ends the child, if it is still running, and forgets it.</summary>
    private void Stop(Process child)
    {
        try { if (!child.HasExited) child.Kill(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
        child.Dispose();
        if (_child == child) _child = null;
    }

    /// <summary>Closing its input lets the child unload its models and exit; one that has not
    /// gone within a second is ended.</summary>
    public void Dispose()
    {
        _disposed = true;
        if (_child is not { } child) return;
        try
        {
            child.StandardInput.Close();
            if (!child.WaitForExit(1000)) child.Kill();
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException) { }
        child.Dispose();
        _child = null;
    }
}
