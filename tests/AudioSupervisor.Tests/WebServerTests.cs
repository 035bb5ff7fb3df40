/*
 * Exercises the embedded web server over real HTTP on a free loopback port. The tests cover
 * start-up and release of the port, the error path when the port is taken, the admin session that
 * guards source creation together with the licence cap, and how recent events change the overall
 * status. One test builds the EF Core model twice and checks that the migrations differ finds no
 * difference, so seed data must come out the same each time. Servers are stopped in finally
 * blocks, and the static SourceCommandRequested subscription is removed there too, because both
 * outlive a single test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using AudioSupervisor.Core.Data;
using AudioSupervisor.Core.Models;
using AudioSupervisor.WPF.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace AudioSupervisor.Tests;

public class WebServerTests
{
    /// <summary>
    /// Starts a server on a free port and requires a running state plus a "✅" status. The collected
    /// statuses are included in the failure message. The client keeps cookies so that a later login
    /// session is sent on each request.
    /// </summary>
    private static async Task<(WebServerService server, HttpClient client)> StartServer()
    {
        var server = new WebServerService();
        var statuses = new List<string>();
        server.StatusChanged += (_, text) => statuses.Add(text);
        int port = TestSupport.FreePort();

        await server.StartAsync(port, allowExternal: false);

        Assert.True(server.IsRunning, string.Join(" | ", statuses));
        Assert.Contains(statuses, s => s.Contains("✅"));
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}")
        };
        return (server, client);
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task ServerAnswersStatusAndDashboardThenFreesThePort()
    {
        TestSupport.ResetDatabase();
        var (server, client) = await StartServer();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/status/health")).StatusCode);
        var status = await Json(await client.GetAsync("/api/status"));
        // With the database emptied, the overall status is NO_SOURCES.
        Assert.Equal("NO_SOURCES", status.GetProperty("overall").GetString());
        var dashboard = await client.GetAsync("/");
        Assert.Equal("text/html", dashboard.Content.Headers.ContentType?.MediaType);
        // The dashboard page is served as HTML and calls the sources API.
        Assert.Contains("/api/sources", await dashboard.Content.ReadAsStringAsync());

        var port = server.Port;
        await server.StopAsync();

        Assert.False(server.IsRunning);
        // Start throws if the port were still held, so binding it again shows that StopAsync
        // released it.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listener.Stop();
    }

    [Fact]
    public async Task PortInUseEndsInAnErrorText()
    {
        // The OS picks the port for this listener, which then keeps it busy while the server tries
        // to start on it.
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var server = new WebServerService();
        string? last = null;
        server.StatusChanged += (_, text) => last = text;

        // StartAsync is expected to return instead of throwing, reporting the failure through a
        // "❌" status and a stopped state.
        await server.StartAsync(((IPEndPoint)busy.LocalEndpoint).Port, allowExternal: false);
        busy.Stop();

        Assert.False(server.IsRunning);
        Assert.Contains("❌", last);
    }

    [Fact]
    public async Task AdminSessionGuardsTheApiAndTheLicenceLimitsIt()
    {
        TestSupport.ResetDatabase();
        AuthService.SetUser("admin", "motdepasse", "admin");
        Assert.Contains(("admin", "admin"), AuthService.GetAllUsers());
        var (server, client) = await StartServer();
        var commands = new List<(int, SourceCommand)>();
        Action<int, SourceCommand> subscriber = (id, command) => commands.Add((id, command));
        SourceMonitoringService.SourceCommandRequested += subscriber;
        try
        {
            var radio = new { name = "Radio", type = 1, location = "http://radio.test/live", url = "http://radio.test/live" };

            // Without a session, creating a source is refused with 403, and a wrong password gets
            // 401.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/sources", radio)).StatusCode);
            var wrongLogin = await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "mauvais" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrongLogin.StatusCode);

            var login = await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "motdepasse" });
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            // The session arrives as an httponly sessionId cookie, which the client's container
            // then sends on later requests.
            Assert.Contains(login.Headers.GetValues("Set-Cookie"), c => c.StartsWith("sessionId=") && c.Contains("httponly"));

            var created = await client.PostAsJsonAsync("/api/sources", radio);
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            int id = (await Json(created)).GetProperty("id").GetInt32();
            Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/api/sources", radio)).StatusCode);

            // Two sources are created, and the third exceeds the free licence limit of 2, giving
            // 400 with LICENSE_LIMIT_REACHED.
            var third = await client.PostAsJsonAsync("/api/sources", radio);
            Assert.Equal(HttpStatusCode.BadRequest, third.StatusCode);
            Assert.Equal("LICENSE_LIMIT_REACHED", (await Json(third)).GetProperty("error").GetString());

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/sources/{id}/start", null)).StatusCode);
            // The start request is forwarded as a command carrying the new source's Id through the
            // static SourceCommandRequested event.
            Assert.Equal([(id, SourceCommand.Start)], commands);
        }
        finally
        {
            SourceMonitoringService.SourceCommandRequested -= subscriber;
            await server.StopAsync();
        }
    }

    [Fact]
    public void ModelBuiltTwiceHasTheSameSeed()
    {
        // No shared service provider, so each context builds its own model.
        static AudioSupervisorDbContext NewContext() => new(new DbContextOptionsBuilder<AudioSupervisorDbContext>()
            .UseSqlite("Data Source=:memory:").EnableServiceProviderCaching(false).Options);
        using var first = NewContext();
        var firstModel = first.GetService<IDesignTimeModel>().Model;
        // The 50 ms gap gives the two models different build times, so any seed value that depends
        // on the clock would show up as a difference.
        Thread.Sleep(50);
        using var second = NewContext();
        var secondModel = second.GetService<IDesignTimeModel>().Model;

        Assert.False(first.GetService<IMigrationsModelDiffer>()
            .HasDifferences(firstModel.GetRelationalModel(), secondModel.GetRelationalModel()));
    }

    [Fact]
    public async Task RecentCriticalEventsDegradeTheStatus()
    {
        TestSupport.ResetDatabase();
        var source = TestSupport.AddSource("Radio", "http://radio.test/live");
        var (server, client) = await StartServer();
        try
        {
            async Task<string?> Overall() => (await Json(await client.GetAsync("/api/status"))).GetProperty("overall").GetString();
            void AddEvents(int count, EventKind kind, EventLevel level)
            {
                using var db = DatabaseService.CreateContext();
                for (int i = 0; i < count; i++)
                    db.Events.Add(new Event { SourceId = source.Id, Kind = kind, Level = level, Message = "test" });
                db.SaveChanges();
            }

            // Info-level SilenceEnd events leave the status HEALTHY. A single Error event, even at
            // Info level, gives WARNING.
            AddEvents(3, EventKind.SilenceEnd, EventLevel.Info);
            Assert.Equal("HEALTHY", await Overall());
            AddEvents(1, EventKind.Error, EventLevel.Info);
            Assert.Equal("WARNING", await Overall());
            // Four critical SilenceStart events keep it at WARNING, while one critical FluxDown is
            // enough to turn it to DEGRADED.
            AddEvents(4, EventKind.SilenceStart, EventLevel.Critical);
            Assert.Equal("WARNING", await Overall());
            AddEvents(1, EventKind.FluxDown, EventLevel.Critical);
            Assert.Equal("DEGRADED", await Overall());
        }
        finally
        {
            await server.StopAsync();
        }
    }
}
