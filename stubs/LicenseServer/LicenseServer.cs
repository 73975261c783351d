// Stand-in for the licence server, which can't be had here. It listens on this machine only
// and refuses every activation and validation with HTTP 403 and a JSON message giving the
// reason. It never accepts a key.
using System;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VCardVcfViewer.Stubs;

public sealed class LicenseServer : IDisposable
{
    public const string DefaultAddress = "http://localhost:5087/";
    public const string Reason = "This licence server stand-in refuses every activation and validation.";
    private readonly HttpListener listener = new();

    public LicenseServer(string address = DefaultAddress)
    {
        listener.Prefixes.Add(address);
        listener.Start();
        _ = ServeAsync();
    }

    public static async Task Main(string[] args)
    {
        using var server = new LicenseServer(args.Length > 0 ? args[0] : DefaultAddress);
        Console.WriteLine("Licence server stand-in listening on " + (args.Length > 0 ? args[0] : DefaultAddress) + "; it refuses every key. Ctrl+C stops it.");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { message = Reason });
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
