using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using AudioSupervisor.Core.Data;
using AudioSupervisor.WPF.Controllers;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;

namespace AudioSupervisor.WPF.Services;

/// <summary>
/// Serveur web intégré (Kestrel) : l'API REST des contrôleurs de cet assembly, la connexion
/// qui délivre le cookie sessionId, et le tableau de bord à "/". Les textes de statut portent ✅
/// ou ❌, dont ConfigWindow tire sa couleur.
/// </summary>
public class WebServerService
{
    private WebApplication? _app;

    public bool IsRunning => _app != null;
    public int Port { get; private set; }

    public event EventHandler<string>? StatusChanged;

    public async Task StartAsync(int port, bool allowExternal)
    {
        if (IsRunning) return;

        StatusChanged?.Invoke(this, $"Démarrage du serveur sur le port {port}...");
        WebApplication? app = null;
        try
        {
            // Creates the database before the first request needs it.
            DatabaseService.CreateContext().Dispose();

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(options =>
            {
                if (allowExternal)
                    options.ListenAnyIP(port);
                else
                    options.ListenLocalhost(port);
            });
            builder.Services.AddControllers().ConfigureApplicationPartManager(
                manager => manager.ApplicationParts.Add(new ControllersPart()));
            builder.Services.AddDbContext<AudioSupervisorDbContext>(DatabaseService.Configure);
            // The controllers answer Forbid() themselves after checking the sessionId cookie;
            // this scheme only turns that into a plain 403.
            builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options => options.Events.OnRedirectToAccessDenied = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                });

            app = builder.Build();
            app.MapControllers();
            app.MapPost("/api/auth/login", (LoginRequest login, HttpResponse response) =>
            {
                var token = AuthService.Login(login.Username, login.Password);
                if (token == null)
                    return Results.Json(new { message = "Identifiants invalides" }, statusCode: StatusCodes.Status401Unauthorized);

                response.Cookies.Append("sessionId", token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
                return Results.Ok(new { message = $"Connecté en tant que {login.Username}" });
            });
            app.MapGet("/", () => Results.Stream(
                typeof(WebServerService).Assembly.GetManifestResourceStream("dashboard.html")!, "text/html; charset=utf-8"));

            await app.StartAsync();
            _app = app;
            Port = port;

            string access = allowExternal ? "accès réseau autorisé" : "accès local uniquement";
            StatusChanged?.Invoke(this, $"✅ Serveur démarré sur le port {port} ({access})");
            Logger.Info($"Serveur web démarré sur le port {port} ({access})");
        }
        catch (Exception ex)
        {
            if (app != null)
                await app.DisposeAsync();
            StatusChanged?.Invoke(this, $"❌ Impossible de démarrer le serveur : {ex.Message}");
            Logger.Error("Démarrage du serveur web impossible", ex);
        }
    }

    public async Task StopAsync()
    {
        if (_app == null) return;

        var app = _app;
        _app = null;
        await app.StopAsync();
        await app.DisposeAsync();

        StatusChanged?.Invoke(this, "Serveur arrêté");
        Logger.Info("Serveur web arrêté");
    }

    private record LoginRequest(string Username, string Password);

    /// <summary>
    /// This assembly's controllers, named one by one: they are found whatever the entry assembly,
    /// and no other type of the assembly is loaded to look for them.
    /// </summary>
    private class ControllersPart : ApplicationPart, IApplicationPartTypeProvider
    {
        public override string Name => "AudioSupervisor.Controllers";

        public IEnumerable<TypeInfo> Types { get; } = new[]
        {
            typeof(SourcesController).GetTypeInfo(),
            typeof(StatusController).GetTypeInfo()
        };
    }
}
