/*
 * These tests drive catalog sync, package updates and the app update check against a TestHandler
 * that answers fixed loopback URLs, so no real network is used. Join wires a WorkshopSyncService
 * over a fresh TestPackages set. The same handler serves both the sync service's HttpClient and
 * the package downloader, so one route table covers the catalog, the download endpoint and the
 * package file. Responders read captured local variables, which lets a test change the next
 * response between calls.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using OverlayOS.Infrastructure.Repositories;
using OverlayOS.Infrastructure.Updates;
using OverlayOS.Infrastructure.Workshop;

namespace OverlayOS.Tests.Infrastructure;

public class WorkshopTests
{
    /// <summary>
    /// The handler matches "GET " plus this exact string, so the sync options must use it
    /// unchanged.
    /// </summary>
    private const string Api = "http://127.0.0.1:5080/v1/catalog";

    /// <summary>
    /// This builds a catalog body in which the display name is the last dot-separated part of the
    /// id, so "com.test.clock" becomes "clock", the name the tests assert on.
    /// </summary>
    private static string Catalog(params (string Id, string Version)[] tools) => JsonSerializer.Serialize(new
    {
        tools = tools.Select(t => new
        {
            id = t.Id,
            identifier = t.Id,
            displayName = t.Id.Split('.')[^1],
            shortDescription = "A tool",
            version = t.Version,
            category = "Utilities",
            previewUrls = new[] { $"http://127.0.0.1:5080/files/{t.Id}/preview.png" },
            packageSize = 100,
            author = new { displayName = "Tester" }
        })
    });

    /// <summary>
    /// When minInterval is omitted it is 15 minutes, so a second unforced sync within one test
    /// always falls inside the interval.
    /// </summary>
    private static (TestPackages Services, WorkshopSyncService Sync, ToolCatalogRepository Catalog) Join(TestHandler handler, TimeSpan? minInterval = null)
    {
        var services = new TestPackages(handler);
        var catalog = new ToolCatalogRepository(services.Context);
        var sync = new WorkshopSyncService(catalog, services.InstalledTools, services.Packages, services.Installer,
            new HttpClient(handler), NullLogger<WorkshopSyncService>.Instance,
            new StoreSyncOptions { CatalogApiUrl = Api, MinSyncInterval = minInterval ?? TimeSpan.FromMinutes(15) });
        return (services, sync, catalog);
    }

    [Fact]
    public async Task Sync_fills_the_cache_skips_inside_the_interval_and_a_forced_sync_counts_changes()
    {
        var body = Catalog(("com.test.clock", "1.0.0"), ("com.test.notes", "1.0.0"));
        // The responder reads body each time it is called, so the reassignment below changes the
        // next response.
        var handler = new TestHandler().On("GET", Api, () => TestHandler.Json(body));
        var (_, sync, catalog) = Join(handler);

        var first = await sync.SyncCatalogAsync();
        Assert.True(first.IsSuccess, first.ErrorMessage);
        Assert.Equal((2, 0, 0), (first.EntriesAdded, first.EntriesUpdated, first.EntriesRemoved));
        Assert.Equal(["clock", "notes"], (await catalog.GetAllAsync()).Select(e => e.DisplayName));

        body = Catalog(("com.test.clock", "1.1.0"), ("com.test.timer", "1.0.0"));
        // This sync falls inside the interval and sends no request: all counts are zero and the
        // handler logged only the first request.
        var skipped = await sync.SyncCatalogAsync();
        Assert.Equal((0, 0, 0), (skipped.EntriesAdded, skipped.EntriesUpdated, skipped.EntriesRemoved));
        Assert.Single(handler.Requests);

        // A forced sync against the new body adds timer, moves clock from 1.0.0 to 1.1.0 and
        // removes notes, giving (1, 1, 1).
        var forced = await sync.SyncCatalogAsync(force: true);
        Assert.Equal((1, 1, 1), (forced.EntriesAdded, forced.EntriesUpdated, forced.EntriesRemoved));
        var entries = await catalog.GetAllAsync();
        Assert.Equal(["clock", "timer"], entries.Select(e => e.DisplayName));
        Assert.Equal("1.1.0", entries[0].LatestVersion.ToString());
    }

    [Fact]
    public async Task A_failed_sync_keeps_the_cached_catalog()
    {
        // After fail is set, the forced sync receives HTTP 500. It reports failure, and the one
        // cached entry stays.
        var fail = false;
        var handler = new TestHandler().On("GET", Api, () => fail
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : TestHandler.Json(Catalog(("com.test.clock", "1.0.0"))));
        var (_, sync, catalog) = Join(handler);
        await sync.SyncCatalogAsync();

        fail = true;
        var result = await sync.SyncCatalogAsync(force: true);

        Assert.False(result.IsSuccess);
        Assert.Single(await catalog.GetAllAsync());
    }

    [Fact]
    public async Task An_installed_tool_with_a_newer_catalog_version_is_flagged_and_updated()
    {
        // A unique key keeps this install from clashing with other tests' tool folders.
        var key = TestPackages.NewKey("clock");
        var id = $"com.test.{key}";
        var v2 = TestPackages.Write(TestPackages.Manifest(id, key, "1.2.0"), "v2");
        // An update takes two requests. A POST to the tool's download endpoint returns a
        // downloadUrl, and a GET to that URL returns the prewritten 1.2.0 package bytes.
        var handler = new TestHandler()
            .On("GET", Api, () => TestHandler.Json(Catalog((id, "1.2.0"))))
            .On("POST", $"{Api}/tools/{id}/download", () => TestHandler.Json("{\"downloadUrl\":\"http://127.0.0.1:5080/files/v2\"}"))
            .On("GET", "http://127.0.0.1:5080/files/v2", () => TestHandler.File(v2));
        var (services, sync, _) = Join(handler);
        // Version 1.0.0 is installed from a local zip first, so the catalog's 1.2.0 is newer.
        Assert.True((await services.Installer.InstallAsync(TestPackages.Write(TestPackages.Manifest(id, key, "1.0.0")))).IsSuccess);

        var check = await sync.CheckForUpdatesAsync();
        var update = Assert.Single(check.AvailableUpdates);
        Assert.Equal(("1.0.0", "1.2.0"), (update.InstalledVersion, update.LatestVersion));

        var result = await sync.UpdatePackageAsync(id);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("1.2.0", (await services.InstalledTools.GetByToolKeyAsync(key))!.InstalledVersion.ToString());
        // After the update the installed version equals the catalog version, so no update is
        // reported.
        Assert.False((await sync.CheckForUpdatesAsync()).HasUpdates);
    }

    [Fact]
    public async Task App_update_check_reads_the_release_feed()
    {
        const string feed = "http://127.0.0.1:5081/release.json";
        var status = HttpStatusCode.OK;
        // The status is captured, so setting it below turns the same route into a 500 response.
        var handler = new TestHandler().On("GET", feed, () =>
            TestHandler.Json("{\"tag_name\":\"v2.1.0\",\"html_url\":\"http://127.0.0.1:5081/r\",\"body\":\"notes\"}", status));
        AppUpdateService Service(string url, bool enabled = true) => new(new HttpClient(handler), NullLogger<AppUpdateService>.Instance,
            new AppUpdateOptions { UpdateCheckUrl = url, DownloadPageUrl = "http://127.0.0.1:5081/download", Enabled = enabled });

        // The tag "v2.1.0" is reported as "2.1.0" and is newer than 2.0.9. DownloadUrl comes from
        // the options' DownloadPageUrl, not from html_url.
        var newer = await Service(feed).CheckForUpdateAsync("2.0.9");
        Assert.True(newer.UpdateAvailable);
        Assert.Equal(("2.1.0", "http://127.0.0.1:5081/download", "notes"), (newer.LatestVersion, newer.DownloadUrl, newer.ReleaseNotes));

        Assert.False((await Service(feed).CheckForUpdateAsync("2.1.0")).UpdateAvailable);

        status = HttpStatusCode.InternalServerError;
        Assert.Equal("HTTP 500", (await Service(feed).CheckForUpdateAsync("2.0.0")).ErrorMessage);

        // A disabled check and a blank URL both return without any request. The request count
        // stays the same, and the blank URL yields no error message.
        var requests = handler.Requests.Count;
        Assert.False((await Service(feed, enabled: false).CheckForUpdateAsync("1.0.0")).UpdateAvailable);
        Assert.Null((await Service(" ").CheckForUpdateAsync()).ErrorMessage);
        Assert.Equal(requests, handler.Requests.Count);
    }
}
