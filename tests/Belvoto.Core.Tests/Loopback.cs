using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Belvoto.Core.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 at a free port, for the jobs that talk to a host: each request is
/// recorded (path and body) before Handle answers it. Unhandled paths get 404.
/// </summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener listener = new();

    public Loopback()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>A port nothing listens on once this returns.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public List<(string Path, string Body)> Requests { get; } = [];

    public int Count(string path) { lock (Requests) return Requests.Count(r => r.Path == path); }

    /// <summary>Answers one request; false leaves it to the 404.</summary>
    public Func<HttpListenerContext, Task<bool>> Handle { get; set; } = _ => Task.FromResult(false);

    public static async Task Send(HttpListenerContext context, byte[] body)
    {
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                    lock (Requests) Requests.Add((context.Request.Url!.AbsolutePath, body));
                    if (!await Handle(context))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
                catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }
            });
        }
    }

    /// <summary>Waits until a condition holds, for work the program starts without awaiting.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            if (waited > 10_000) throw new TimeoutException("condition not met in 10 s");
            await Task.Delay(10);
        }
    }

    public void Dispose() => listener.Close();
}
