using System.Net;
using System.Net.Sockets;

namespace Belvoto.Core.Tests;

/// <summary>
/// A model host on a free loopback port: serves the files it holds (honouring "Range: bytes=N-"
/// with a 206), answers 404 for anything else, and records every request.
/// </summary>
internal sealed class LoopbackHost : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();
    public List<(string Path, string? Range)> Requests { get; } = [];
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";

    public LoopbackHost()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A port nothing listens on once this returns.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            var range = context.Request.Headers["Range"];
            lock (Requests) Requests.Add((path, range));
            var response = context.Response;
            if (!Files.TryGetValue(path, out var bytes))
                response.StatusCode = 404;
            else
            {
                var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
                if (from > 0)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
                }
                response.ContentLength64 = bytes.Length - from;
                await response.OutputStream.WriteAsync(bytes.AsMemory(from));
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
