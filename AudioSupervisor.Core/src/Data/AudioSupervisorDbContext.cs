/*
 * Entity Framework Core context for sources, events, alerts, alert channels, users and settings.
 * Model building adds lookup indexes, stores enum properties as their names, and seeds a default
 * admin user and three settings.
 */
using Microsoft.EntityFrameworkCore;
using AudioSupervisor.Core.Models;

namespace AudioSupervisor.Core.Data;

/// <summary>
/// Entity Framework DbContext for Audio Supervisor
/// </summary>
public class AudioSupervisorDbContext : DbContext
{
    /// <summary>
    /// The provider and connection come entirely from the options passed in, usually through
    /// dependency injection.
    /// </summary>
    public AudioSupervisorDbContext(DbContextOptions<AudioSupervisorDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access rather than holding a stored set.
    /// </summary>
    public DbSet<Source> Sources => Set<Source>();
    public DbSet<Event> Events => Set<Event>();
    public DbSet<Alert> Alerts => Set<Alert>();
    public DbSet<AlertChannel> AlertChannels => Set<AlertChannel>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base configuration runs first, so the index and conversion rules below are applied
        // on top of it.
        base.OnModelCreating(modelBuilder);

        // Configure indices
        modelBuilder.Entity<Source>()
            .HasIndex(s => s.Type);

        modelBuilder.Entity<Source>()
            .HasIndex(s => s.Enabled);

        modelBuilder.Entity<Event>()
            .HasIndex(e => e.SourceId);

        modelBuilder.Entity<Event>()
            .HasIndex(e => e.Timestamp);

        // This composite index covers queries that filter by source and then sort or range on
        // time. Its leading column repeats the separate SourceId index.
        modelBuilder.Entity<Event>()
            .HasIndex(e => new { e.SourceId, e.Timestamp });

        modelBuilder.Entity<Alert>()
            .HasIndex(a => a.EventId);

        modelBuilder.Entity<Alert>()
            .HasIndex(a => a.AlertChannelId);

        modelBuilder.Entity<Alert>()
            .HasIndex(a => a.Timestamp);

        // Because this index is unique, saving a second user with an existing Username fails in
        // the database.
        modelBuilder.Entity<User>()
            .HasIndex(u => u.Username)
            .IsUnique();

        // Configure enums as strings
        modelBuilder.Entity<Source>()
            .Property(s => s.Type)
            .HasConversion<string>();

        // With string conversion the column holds the member name, so reordering enum members is
        // harmless. Renaming one stops existing rows from mapping back.
        modelBuilder.Entity<Event>()
            .Property(e => e.Level)
            .HasConversion<string>();

        modelBuilder.Entity<Event>()
            .Property(e => e.Kind)
            .HasConversion<string>();

        modelBuilder.Entity<Alert>()
            .Property(a => a.Status)
            .HasConversion<string>();

        modelBuilder.Entity<AlertChannel>()
            .Property(ac => ac.Type)
            .HasConversion<string>();

        // Seed values are fixed, so the model is the same each time it is built.
        var seedDate = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Seed data: default admin user, with no password until one is set for it
        modelBuilder.Entity<User>().HasData(new User
        {
            Id = 1,
            Username = "admin",
            PasswordHash = string.Empty,
            Role = "admin",
            CreatedAt = seedDate
        });

        // Seed default settings
        modelBuilder.Entity<Setting>().HasData(
            new Setting { Key = "alert_cooldown_seconds", Value = "900", UpdatedAt = seedDate },
            new Setting { Key = "retention_days", Value = "90", UpdatedAt = seedDate },
            new Setting { Key = "alert_batching", Value = "true", UpdatedAt = seedDate }
        );
    }
}
