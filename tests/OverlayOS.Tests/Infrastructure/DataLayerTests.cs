/*
 * Exercises the SQLite data layer through the repositories and the bootstrapper, each test on its
 * own TestDb. Most tests write with one context and read with a fresh one. That way the assertions
 * see what reached the database, not entities still tracked in memory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Data;
using OverlayOS.Infrastructure.Repositories;

namespace OverlayOS.Tests.Infrastructure;

public class DataLayerTests
{
    /// <summary>
    /// Shared builder, also used by PackageTests. An unparsable version throws at once, the
    /// download URL has the /v1/catalog/tools/{id}/download form, and every entry gets the same two
    /// preview URLs.
    /// </summary>
    internal static ToolCatalogEntry Entry(string packageId, string name, string version = "1.0.0", params string[] tags) =>
        new(Guid.NewGuid(), packageId, name, $"{name} description", SemanticVersion.TryParse(version, out var v) ? v : throw new ArgumentException(version),
            $"http://127.0.0.1/v1/catalog/tools/{packageId}/download",
            new ToolCatalogEntryOptions { Author = ToolAuthor.Unknown, Category = ToolCategory.Utilities, Tags = tags, PreviewUrls = ["a.png", "b.gif"] });

    [Fact]
    public async Task Catalog_upsert_of_a_known_package_id_updates_the_row()
    {
        var db = new TestDb();
        using (var context = db.NewContext())
        {
            var repository = new ToolCatalogRepository(context);
            // The upsert with "COM.test.clock" must land on the existing clock row, so package ids
            // match case-insensitively and no third row appears.
            await repository.UpsertManyAsync([Entry("com.test.clock", "Clock"), Entry("com.test.notes", "Notes")]);
            await repository.UpsertAsync(Entry("COM.test.clock", "Clock Pro", "1.1.0"));
        }

        using var fresh = db.NewContext();
        var all = await new ToolCatalogRepository(fresh).GetAllAsync();
        // Two rows are expected, in this order: the clock row renamed to Clock Pro with its new
        // version, then Notes.
        Assert.Equal(["Clock Pro", "Notes"], all.Select(e => e.DisplayName));
        Assert.Equal("1.1.0", all[0].LatestVersion.ToString());
        // Preview URLs and the author must survive the round trip, with ToolAuthor.Unknown read
        // back under the name "Unknown".
        Assert.Equal(["a.png", "b.gif"], all[0].PreviewUrls);
        Assert.Equal("Unknown", all[1].Author.Name);
    }

    [Fact]
    public async Task Catalog_search_matches_name_description_and_tags_and_empty_gives_all()
    {
        using var context = new TestDb().NewContext();
        var repository = new ToolCatalogRepository(context);
        await repository.UpsertManyAsync([Entry("com.test.clock", "Clock", "1.0.0", "time"), Entry("com.test.notes", "Notes")]);

        // Tags match case-insensitively ("TIME" finds "time"), and "notes desc" matches inside
        // "Notes description". A whitespace-only query returns every entry.
        Assert.Equal(["Clock"], (await repository.SearchAsync("TIME")).Select(e => e.DisplayName));
        Assert.Equal(["Notes"], (await repository.SearchAsync("notes desc")).Select(e => e.DisplayName));
        Assert.Equal(2, (await repository.SearchAsync(" ")).Count);
    }

    [Fact]
    public async Task Catalog_last_sync_time_survives_a_new_context()
    {
        var db = new TestDb();
        var time = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc);
        using (var context = db.NewContext())
        {
            var repository = new ToolCatalogRepository(context);
            // A new database has no sync time.
            Assert.Null(await repository.GetLastSyncTimeAsync());
            // Setting twice must leave only the last value, read back equal through a new context.
            await repository.SetLastSyncTimeAsync(time.AddDays(-1));
            await repository.SetLastSyncTimeAsync(time);
        }

        using var fresh = db.NewContext();
        Assert.Equal(time, await new ToolCatalogRepository(fresh).GetLastSyncTimeAsync());
    }

    [Fact]
    public async Task Instances_are_found_by_tool_key_through_the_tool_row()
    {
        var db = new TestDb();
        var layout = new Layout(Guid.NewGuid(), "Default", isDefault: true);
        var tool = new Tool(Guid.NewGuid(), "clock", "clock", isInstalled: true);
        var instance = new ToolInstance(Guid.NewGuid(), tool.Id, layout.Id, new ToolPosition(10, 20), new ToolSize(300, 200));
        using (var context = db.NewContext())
        {
            context.AddRange(layout, tool, instance);
            await context.SaveChangesAsync();
        }

        using var fresh = db.NewContext();
        var repository = new ToolInstanceRepository(fresh);
        // "Clock" finds the instance of tool key "clock", so the lookup ignores case and goes
        // through the Tool row that the instance's ToolId points to.
        var found = Assert.Single(await repository.GetByToolKeyAsync("Clock"));
        Assert.Equal(instance.Id, found.Id);
        // The position value object must read back equal to the one written.
        Assert.Equal(new ToolPosition(10, 20), found.Position);
        // A key with no tool row gives an empty list, not an error.
        Assert.Empty(await repository.GetByToolKeyAsync("notes"));
        Assert.Single(await repository.GetByLayoutAsync(layout.Id));
    }

    [Fact]
    public async Task Package_id_and_tool_key_lookups_match_the_whole_id_not_a_pattern()
    {
        using var context = new TestDb().NewContext();
        var packages = new ToolPackageRepository(context);
        var installed = new InstalledToolRepository(context);
        var package = new ToolPackage(Guid.NewGuid(), "com.example.cpu-meter", "cpu-meter", "CPU Meter", "", new SemanticVersion(1, 0, 0),
            new ToolPackageOptions { Source = ToolSource.Community });
        await packages.AddAsync(package);
        await installed.AddAsync(new InstalledTool(Guid.NewGuid(), package.Id, "cpu-meter", "CPU Meter", ToolSource.Community, package.Version));

        // "_" and "%" are SQL LIKE wildcards, and these lookups must match the whole id literally,
        // so "cpu_meter" does not find "cpu-meter". Case still does not matter, as the last two
        // assertions show.
        Assert.Null(await packages.GetByPackageIdAsync("com.example.cpu_meter"));
        Assert.False(await packages.ExistsAsync("com.example.cpu%"));
        Assert.Null(await packages.GetByToolKeyAsync("cpu_meter"));
        Assert.Null(await installed.GetByToolKeyAsync("cpu_meter"));
        Assert.False(await installed.IsInstalledAsync("cpu%"));
        Assert.Equal(package.Id, (await packages.GetByPackageIdAsync("COM.example.cpu-meter"))?.Id);
        Assert.True(await installed.IsInstalledAsync("CPU-meter"));
    }

    [Fact]
    public async Task Sync_queue_last_attempt_compares_inside_the_query()
    {
        var db = new TestDb();
        var old = new SyncQueueItem(Guid.NewGuid(), "Update", "Tool", "clock");
        // old was attempted an hour ago and recent just now. With the threshold 30 minutes back,
        // only old qualifies, and the never-attempted item fails the null check, giving a count of
        // 1.
        old.MarkAttempt(DateTimeOffset.UtcNow.AddHours(-1));
        var recent = new SyncQueueItem(Guid.NewGuid(), "Update", "Tool", "notes");
        recent.MarkAttempt(DateTimeOffset.UtcNow);
        using (var context = db.NewContext())
        {
            context.SyncQueue.AddRange(old, recent, new SyncQueueItem(Guid.NewGuid(), "Create", "Tool", "timer"));
            await context.SaveChangesAsync();
        }

        using var fresh = db.NewContext();
        var threshold = DateTimeOffset.UtcNow.AddMinutes(-30);
        // CountAsync translates this predicate to SQL, so LastAttemptUtc is compared by SQLite,
        // not in memory. EF Core throws if it cannot translate the comparison.
        Assert.Equal(1, await fresh.SyncQueue.CountAsync(i => i.LastAttemptUtc != null && i.LastAttemptUtc < threshold));
    }

    [Fact]
    public void Bootstrapper_creates_a_missing_table_and_keeps_the_rows_of_the_others()
    {
        var db = new TestDb();
        using (var before = db.NewContext())
        {
            before.Tools.Add(new Tool(Guid.NewGuid(), "clock", "Clock", isInstalled: true));
            before.SaveChanges();
        }

        // The table is dropped through a raw connection, so the EF model still maps Layouts while
        // the file lacks it.
        using (var connection = new SqliteConnection($"Data Source={db.Path}"))
        {
            connection.Open();
            using var drop = connection.CreateCommand();
            drop.CommandText = "DROP TABLE Layouts;";
            drop.ExecuteNonQuery();
        }

        // Initialize runs against the existing file, which still holds the Tools row.
        new DataBootstrapper(db.Factory).Initialize();

        using var context = db.NewContext();
        // Assert.Subset requires every table the model maps to exist in the file. Extra tables in
        // the file do not fail it.
        var expected = context.Model.GetEntityTypes().Select(e => e.GetTableName()).ToHashSet();
        using var connection2 = new SqliteConnection($"Data Source={db.Path}");
        connection2.Open();
        using var command = connection2.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
        using var reader = command.ExecuteReader();
        var tables = new HashSet<string?>();
        while (reader.Read())
        {
            tables.Add(reader.GetString(0));
        }

        Assert.Subset(tables, expected);
        Assert.Contains("Layouts", tables);
        // The Tools row written before the drop must survive, so a missing table is added without
        // recreating the database.
        Assert.Equal("clock", Assert.Single(context.Tools).Key);
    }
}
