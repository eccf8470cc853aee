/*
 * A local HTTP server for the updater tests, started once by the static constructor. Each
 * request's path, Range header and body are recorded under a lock on Seen, and the request is then
 * handed to whatever answer the current test has set. Json and Serve are the answers tests reuse.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BellaLor.Updater;

namespace BellaLor.Tests.Updater;

/// <summary>
/// An HttpListener on 127.0.0.1 that the updater's Api is pointed at through DMX_API_URL, which
/// Api reads once; each test sets how it answers and reads what it was sent.
/// </summary>
internal static class VersionServer
{
    public static readonly List<(string Path, string? Range, string Body)> Seen = [];
    private static Action<HttpListenerContext> _answer = c => c.Response.Abort();

    static VersionServer()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released for the
        // HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The URL is set before Api's static constructor is forced to run, so Api holds this
        // server's address.
        Environment.SetEnvironmentVariable("DMX_API_URL", $"http://127.0.0.1:{port}");
        RuntimeHelpers.RunClassConstructor(typeof(Api).TypeHandle);

        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await listener.GetContextAsync();
                // The body is read in full before recording, so tests see it even if the answer
                // aborts the connection.
                var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                lock (Seen)
                    Seen.Add((c.Request.Url!.AbsolutePath, c.Request.Headers["Range"], body));
                // Each answer runs on its own task, so a slow one, such as the partial download
                // that sleeps, doesn't hold up the next request. The answer in force when the
                // request arrives is used.
                _ = Task.Run(() => _answer(c));
            }
        });
    }

    public static void Answer(Action<HttpListenerContext> answer)
    {
        // Clearing under the same lock as the recorder keeps To from seeing a half-updated list.
        lock (Seen)
            Seen.Clear();
        _answer = answer;
    }

    public static List<(string Path, string? Range, string Body)> To(string path)
    {
        lock (Seen)
            return Seen.Where(s => s.Path == path).ToList();
    }

    public static void Json(HttpListenerContext c, string json)
    {
        c.Response.ContentType = "application/json";
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        c.Response.OutputStream.Write(bytes);
        c.Response.Close();
    }

    /// <summary>The file, or the byte range the request asks for as a 206.</summary>
    public static void Serve(HttpListenerContext c, byte[] file)
    {
        var (from, last) = (0, file.Length - 1);
        if (c.Request.Headers["Range"] is { } range)
        {
            // "bytes=1000-2999" gives 1000 and 2999, a 206 with 2000 bytes. An open end such as
            // "bytes=1000-" runs to the last byte, and an end past the file is cut to the last
            // byte.
            var ends = range["bytes=".Length..].Split('-');
            from = int.Parse(ends[0]);
            last = ends[1].Length > 0 ? Math.Min(int.Parse(ends[1]), last) : last;
            c.Response.StatusCode = 206;
        }
        c.Response.ContentLength64 = last - from + 1;
        c.Response.OutputStream.Write(file, from, last - from + 1);
        c.Response.Close();
    }
}
