/*
 * Serves canned answers to HTTP calls on a loopback port and sets OPENAI_BASE_URL to its /v1
 * address. The constructor starts a background loop that handles one request at a time: it records
 * the body, asks Answer for a status, a body and an optional Retry-After, then writes the reply.
 * Completed and Receipts build completed response bodies, and Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SoltaNex.Tests;

/// <summary>
/// A small listener on 127.0.0.1 that answers as the Responses API does, with OPENAI_BASE_URL
/// pointed at it. Answer decides each reply from the request body; Bodies keeps every request.
/// </summary>
sealed class FakeAi : IDisposable
{
    readonly HttpListener listener = new();
    public readonly List<string> Bodies = [];
    public Func<string, (int Status, string Body, string? RetryAfter)> Answer = _ => (200, Completed("OK"), null);

    public FakeAi()
    {
        // Port 0 lets the system pick a free port. The probe stops at once so that the listener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/v1/"); listener.Start();
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{port}/v1");
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // GetContextAsync fails once Dispose closes the listener, which ends the loop.
            try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
            lock (Bodies) Bodies.Add(body);
            var (status, text, retryAfter) = Answer(body);
            c.Response.StatusCode = status;
            if (retryAfter != null) c.Response.AddHeader("Retry-After", retryAfter);
            var bytes = Encoding.UTF8.GetBytes(text);
            c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
        }
    }

    public static string Completed(string text) =>
        JsonSerializer.Serialize(new { status = "completed", output = new[] { new { type = "message", content = new[] { new { type = "output_text", text } } } } });

    public static string Receipts(params object[] receipts) => Completed(JsonSerializer.Serialize(new { receipts }));

    public void Dispose() => listener.Close();
}
