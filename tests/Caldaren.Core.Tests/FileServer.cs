/*
 * Test HTTP server for downloads. The constructor picks a free loopback port and starts an
 * HttpListener on it. A background loop answers each request with the bytes stored in Files under
 * the URL's absolute path, or with 404. Tests fill Files, build URLs from Root, and dispose the
 * server to close the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace Caldaren.Core.Tests;

/// <summary>Serves <see cref="Files"/> by path from a free port of 127.0.0.1, for the model and update downloads.</summary>
sealed class FileServer : IDisposable
{
    readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = [];
    public string Root { get; }

    public FileServer()
    {
        // Port 0 lets the operating system choose a free port. The probe listener is stopped again
        // so that HttpListener can bind the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Keys are matched against AbsolutePath, so they carry the leading slash, e.g.
                // "/a.bin" for Root + "a.bin".
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
