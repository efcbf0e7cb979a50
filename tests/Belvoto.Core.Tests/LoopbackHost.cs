using System.Net;

namespace Belvoto.Core.Tests;

/// <summary>
/// A model host on a Loopback server: serves the files it holds (honouring "Range: bytes=N-" with
/// a 206), answers 404 for anything else, and records every request with its range.
/// </summary>
internal sealed class LoopbackHost : IDisposable
{
    private readonly Loopback _server = new();

    public LoopbackHost() => _server.Handle = ServeAsync;

    public Dictionary<string, byte[]> Files { get; } = new();
    public List<(string Path, string? Range)> Requests { get; } = [];
    public string Url => _server.Url;

    private async Task<bool> ServeAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        var range = context.Request.Headers["Range"];
        lock (Requests) Requests.Add((path, range));
        if (!Files.TryGetValue(path, out var bytes)) return false;
        var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
        if (from > 0)
        {
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
        }
        await Loopback.Send(context, bytes[from..]);
        return true;
    }

    public void Dispose() => _server.Dispose();
}
