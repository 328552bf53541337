/*
 * Isolates test data and serves fake HTTP for the tests. A module initializer points XDG_DATA_HOME
 * at a fresh temp folder, which is deleted at process exit. LocalHttpServer listens on a free
 * loopback port and runs the caller's handler for each request on its own task, then closes the
 * response. Feed builds a handler that answers with fixed JSON carrying the given version.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace GarteDex.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Settings, stats and logs go to LocalApplicationData, which on Linux follows XDG_DATA_HOME:
    /// the tests get a folder of their own.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateAppData()
    {
        // A module initializer runs before other code in this assembly, so the variable is set
        // before tests touch LocalApplicationData.
        var folder = Directory.CreateTempSubdirectory("gartedex-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
}

/// <summary>
/// HTTP on 127.0.0.1 for the update tests; each request goes to the handler.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public LocalHttpServer(Func<HttpListenerContext, Task> handler)
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // When Dispose closes the listener, the pending wait fails and the accept loop
                // returns.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Each request gets its own task, so a slow handler does not hold up later
                // requests.
                _ = Task.Run(async () =>
                {
                    try { await handler(context); }
                    catch { }
                    finally { try { context.Response.Close(); } catch { } }
                });
            }
        });
    }

    public static async Task Send(HttpListenerContext context, byte[] body, string type = "application/json")
    {
        context.Response.ContentType = type;
        // The length is set before writing because headers go out with the first write.
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    public static Func<HttpListenerContext, Task> Feed(string version) => context =>
        Send(context, Encoding.UTF8.GetBytes(
            $$"""{"version":"{{version}}","releaseNotes":"notes","htmlUrl":"https://app.example/r","downloadUrl":"https://app.example/setup.exe"}"""));

    public void Dispose() => _listener.Close();
}
