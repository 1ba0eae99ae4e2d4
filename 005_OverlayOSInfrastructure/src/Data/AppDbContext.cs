using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Infrastructure.Data;

/// <summary>
/// The app's SQLite database: tools, their windows, installed packages, the cached Workshop
/// catalog and the sync queue.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    private static readonly ValueConverter<SemanticVersion, string> VersionConverter = new(
        v => v.ToString(),
        s => ParseVersion(s));

    private static readonly ValueConverter<IReadOnlyList<string>, string> StringListConverter = new(
        v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
        s => JsonSerializer.Deserialize<List<string>>(s, (JsonSerializerOptions?)null) ?? new List<string>());

    private static readonly ValueComparer<IReadOnlyList<string>> StringListComparer = new(
        (a, b) => a!.SequenceEqual(b!),
        v => v.Aggregate(0, (hash, item) => HashCode.Combine(hash, item.GetHashCode())),
        v => v.ToList());

    /// <summary>Gets the tool types that window instances refer to.</summary>
    public DbSet<Tool> Tools => Set<Tool>();

    /// <summary>Gets the tool windows placed on layouts.</summary>
    public DbSet<ToolInstance> ToolInstances => Set<ToolInstance>();

    /// <summary>Gets the installed tool packages.</summary>
    public DbSet<ToolPackage> ToolPackages => Set<ToolPackage>();

    /// <summary>Gets the installed tools.</summary>
    public DbSet<InstalledTool> InstalledTools => Set<InstalledTool>();

    /// <summary>Gets the layouts.</summary>
    public DbSet<Layout> Layouts => Set<Layout>();

    /// <summary>Gets the changes waiting to be sent to the server.</summary>
    public DbSet<SyncQueueItem> SyncQueue => Set<SyncQueueItem>();

    /// <summary>Gets the cached Workshop catalog.</summary>
    public DbSet<ToolCatalogEntry> CatalogEntries => Set<ToolCatalogEntry>();

    /// <summary>Gets the catalog sync state (one row).</summary>
    public DbSet<CatalogSyncState> CatalogSyncStates => Set<CatalogSyncState>();

    /// <summary>
    /// Saves, then stops tracking: the repositories read detached copies and write them back with
    /// Update, which would clash with a copy still tracked from an earlier write on this shared
    /// context.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        var count = base.SaveChanges(acceptAllChangesOnSuccess);
        ChangeTracker.Clear();
        return count;
    }

    /// <inheritdoc cref="SaveChanges(bool)" />
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var count = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        ChangeTracker.Clear();
        return count;
    }

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Tool>(b =>
        {
            b.HasKey(x => x.Id);
            b.HasIndex(x => x.Key).IsUnique();
        });

        modelBuilder.Entity<Layout>().HasKey(x => x.Id);

        modelBuilder.Entity<ToolInstance>(b =>
        {
            b.HasKey(x => x.Id);
            b.ComplexProperty(x => x.Position);
            b.ComplexProperty(x => x.Size);
        });

        modelBuilder.Entity<ToolPackage>(b =>
        {
            b.HasKey(x => x.Id);
            b.HasIndex(x => x.PackageId).IsUnique();
            b.Property(x => x.Version).HasConversion(VersionConverter);
            b.Property(x => x.MinAppVersion).HasConversion(VersionConverter).IsRequired(false);
            b.ComplexProperty(x => x.Author);
            StringList(b.Property(x => x.Tags));
            StringList(b.Property(x => x.PreviewImages));
        });

        modelBuilder.Entity<InstalledTool>(b =>
        {
            b.HasKey(x => x.Id);
            b.Property(x => x.InstalledVersion).HasConversion(VersionConverter);
        });

        modelBuilder.Entity<SyncQueueItem>(b =>
        {
            b.ToTable("SyncQueue");
            b.HasKey(x => x.Id);
            // Stored as a number ordered by UTC time, so queries can compare it.
            b.Property(x => x.LastAttemptUtc).HasConversion(new DateTimeOffsetToBinaryConverter());
        });

        modelBuilder.Entity<ToolCatalogEntry>(b =>
        {
            b.HasKey(x => x.Id);
            b.HasIndex(x => x.PackageId).IsUnique();
            b.Property(x => x.LatestVersion).HasConversion(VersionConverter);
            b.Property(x => x.MinAppVersion).HasConversion(VersionConverter);
            b.ComplexProperty(x => x.Author);
            StringList(b.Property(x => x.PreviewUrls));
            StringList(b.Property(x => x.Tags));
        });

        modelBuilder.Entity<CatalogSyncState>().HasKey(x => x.Id);
    }

    private static void StringList(PropertyBuilder<IReadOnlyList<string>> property) =>
        property.HasConversion(StringListConverter, StringListComparer);

    private static SemanticVersion ParseVersion(string text) =>
        SemanticVersion.TryParse(text, out var version) ? version : new SemanticVersion(1, 0, 0);
}

/// <summary>
/// When the Workshop catalog was last synced; kept in the database so it survives a restart.
/// </summary>
public class CatalogSyncState
{
    /// <summary>The id of the only row.</summary>
    public const int SingletonId = 1;

    /// <summary>Gets or sets the row id.</summary>
    public int Id { get; set; } = SingletonId;

    /// <summary>Gets or sets the last sync time in UTC.</summary>
    public DateTime? LastSyncTime { get; set; }
}
