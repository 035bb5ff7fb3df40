using System;
using System.IO;
using AudioSupervisor.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace AudioSupervisor.WPF.Services;

/// <summary>
/// The one place that builds the context options: a SQLite file in LocalAppData\AudioSupervisor,
/// created with its seed data (admin user, settings) on first use.
/// </summary>
public static class DatabaseService
{
    private static readonly object _lock = new();
    private static bool _created;

    public static string DatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AudioSupervisor", "audiosupervisor.db");

    public static void Configure(DbContextOptionsBuilder options)
    {
        options.UseSqlite($"Data Source={DatabasePath}");
    }

    public static AudioSupervisorDbContext CreateContext()
    {
        var builder = new DbContextOptionsBuilder<AudioSupervisorDbContext>();
        Configure(builder);
        var context = new AudioSupervisorDbContext(builder.Options);

        lock (_lock)
        {
            if (!_created)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
                context.Database.EnsureCreated();
                _created = true;
            }
        }
        return context;
    }
}
