/*
 * Shared helpers for the tests, plus a minimal local HTTP server used in place of radio streams
 * and the Discord webhook. The helpers work directly on the program's process-wide state: the
 * database through DatabaseService, the settings file through AppSettings, and the alert channels
 * through AlertSettings. LocalHttpServer answers every request with a fixed reply and records each
 * request body, so tests count requests and inspect webhook payloads through Bodies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AudioSupervisor.Common.Configuration;
using AudioSupervisor.Core.Models;
using AudioSupervisor.WPF;
using AudioSupervisor.WPF.Services;
using Xunit;

// The program's settings, database and licence are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioSupervisor.Tests;

static class TestSupport
{
    /// <summary>
    /// Test data files are read from a Data folder next to the test binaries.
    /// </summary>
    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port. That port is read and then released for
    /// the caller to use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Clears both events and sources, then saves them in a single SaveChanges call.
    /// </summary>
    public static void ResetDatabase()
    {
        using var db = DatabaseService.CreateContext();
        db.Events.RemoveRange(db.Events);
        db.Sources.RemoveRange(db.Sources);
        db.SaveChanges();
    }

    /// <summary>
    /// Url and Location both get the URL. The returned entity has its Id filled in once SaveChanges
    /// has run, which callers use to attach events.
    /// </summary>
    public static Source AddSource(string name, string url)
    {
        using var db = DatabaseService.CreateContext();
        var source = new Source { Name = name, Type = SourceType.Stream, Location = url, Url = url, CodecHint = "ogg" };
        db.Sources.Add(source);
        db.SaveChanges();
        return source;
    }

    /// <summary>Writes settings.json as ConfigWindow does, then applies it as its callback does.</summary>
    public static void WriteSettings(DetectionSettingsData settings)
    {
        // File.WriteAllText does not create folders, so the settings directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.SettingsFilePath)!);
        File.WriteAllText(AppSettings.SettingsFilePath,
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        AppSettings.Load();
    }

    /// <summary>Only Discord, pointed at the given listener.</summary>
    public static void UseDiscordOnly(string webhookUrl)
    {
        AlertSettings.EmailEnabled = false;
        AlertSettings.TelegramEnabled = false;
        AlertSettings.DiscordEnabled = true;
        AlertSettings.DiscordWebhookUrl = webhookUrl;
    }

    /// <summary>
    /// Polls every 50 ms until the condition holds. On timeout it returns without throwing, and the
    /// caller's later asserts report the failure.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end)
            await Task.Delay(50);
    }
}

/// <summary>
/// An HTTP server on 127.0.0.1 that answers every request with one fixed response and keeps the
/// request bodies it received.
/// </summary>
sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _bodies = new();

    public LocalHttpServer(int status, string contentType, byte[] body)
    {
        // The URL ends with a slash, which HttpListener requires for its prefixes.
        Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Requests are served one at a time on a background task until Dispose closes the
        // listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                // The request body is read fully before replying. An empty GET body is also
                // recorded, so Bodies.Count equals the number of requests.
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    string received = await reader.ReadToEndAsync();
                    lock (_bodies) _bodies.Add(received);
                }
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                try
                {
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away before the end of the body.
                }
            }
        });
    }

    /// <summary>
    /// 204 with no body is the reply a Discord webhook gives to a successful post.
    /// </summary>
    public static LocalHttpServer Discord() => new(204, "application/json", Array.Empty<byte>());

    public string Url { get; }

    public List<string> Bodies
    {
        // Returns a copy taken under the lock, so callers can enumerate it while the server loop
        // keeps adding bodies.
        get { lock (_bodies) return _bodies.ToList(); }
    }

    public void Dispose() => _listener.Close();
}
