// A plain stand-in for the Nature Remo device, not the device itself: it answers the two calls of
// the device's local HTTP API that N-Remo makes, on a loopback port. A signal posted to it is
// printed and kept instead of being sent as infrared light, and the signal that it "received" from
// a remote is read from a JSON file.
using System.Net;
using System.Text;
using System.Text.Json;

namespace NatureRemo;

public sealed class NatureRemoDevice : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string? receivedSignalPath;

    /// <summary>The body of the last signal that was accepted by POST /messages.</summary>
    public string? LastSent { get; private set; }

    public NatureRemoDevice(int port, string? receivedSignalPath)
    {
        this.receivedSignalPath = receivedSignalPath;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;

            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            (int status, string body) = Answer(context.Request);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        if (request.Url?.AbsolutePath != "/messages")
            return (404, "{\"message\":\"not found\"}");

        if (request.Headers["X-Requested-With"] == null)
            return (400, "{\"message\":\"X-Requested-With header is required\"}");

        if (request.HttpMethod == "GET")
        {
            if (receivedSignalPath == null || !File.Exists(receivedSignalPath))
                return (404, "{\"message\":\"no signal received\"}");

            return (200, File.ReadAllText(receivedSignalPath));
        }

        if (request.HttpMethod != "POST")
            return (405, "{\"message\":\"method not allowed\"}");

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string signal = reader.ReadToEnd();

        if (!IsSignal(signal))
            return (400, "{\"message\":\"invalid signal\"}");

        Console.WriteLine("sent: " + signal);
        LastSent = signal;
        return (200, "");
    }

    /// <summary>A signal is a JSON object with format, freq and a data array.</summary>
    private static bool IsSignal(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;

            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("format", out _) &&
                root.TryGetProperty("freq", out _) &&
                root.TryGetProperty("data", out JsonElement data) &&
                data.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
