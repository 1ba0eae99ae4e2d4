/*
 * These are shared fixtures. TestPackages builds the package repositories, installer and
 * uninstaller over one context from a new TestDb. The static helpers write tool package zips whose
 * entries match the manifest's entry and preview names. TestHandler fakes HTTP by an exact "METHOD
 * url" match and logs every request. The assembly attribute turns off xUnit parallel runs, so
 * tests that share the redirected folders and stores run one at a time.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using OverlayOS.Application.Abstractions;
using OverlayOS.Infrastructure.Data;
using OverlayOS.Infrastructure.Packages;
using OverlayOS.Infrastructure.Repositories;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverlayOS.Tests;

/// <summary>
/// Writes tool package zips and joins the package services on one shared context, as
/// ServiceLocator does.
/// </summary>
internal sealed class TestPackages
{
    /// <summary>
    /// The downloader gets an HttpClient over the handler only when one is given. Otherwise it
    /// receives null.
    /// </summary>
    public TestPackages(HttpMessageHandler? handler = null)
    {
        // One context is shared by every repository and the unit of work, so all of them see the
        // same tracked entities.
        Context = new TestDb().NewContext();
        Packages = new ToolPackageRepository(Context);
        InstalledTools = new InstalledToolRepository(Context);
        Instances = new ToolInstanceRepository(Context);
        var unitOfWork = new UnitOfWork(Context);
        Pending = new PendingDeletionService(NullLogger<PendingDeletionService>.Instance);
        Installer = new ToolPackageInstaller(
            new ToolPackageLoader(NullLogger<ToolPackageLoader>.Instance),
            new ToolPackageValidator(NullLogger<ToolPackageValidator>.Instance),
            Packages,
            InstalledTools,
            unitOfWork,
            new ToolPackageDownloader(NullLogger<ToolPackageDownloader>.Instance, handler is null ? null : new HttpClient(handler)),
            new OrphanedToolRecoveryService(Packages, InstalledTools, NullLogger<OrphanedToolRecoveryService>.Instance),
            NullLogger<ToolPackageInstaller>.Instance);
        // The uninstaller receives the same PendingDeletionService that is exposed as Pending, so
        // tests can inspect what it queued.
        Uninstaller = new ToolPackageUninstaller(Packages, InstalledTools, Instances, unitOfWork, Pending,
            NullLogger<ToolPackageUninstaller>.Instance);
    }

    public AppDbContext Context { get; }
    public ToolPackageRepository Packages { get; }
    public InstalledToolRepository InstalledTools { get; }
    public ToolInstanceRepository Instances { get; }
    public PendingDeletionService Pending { get; }
    public ToolPackageInstaller Installer { get; }
    public ToolPackageUninstaller Uninstaller { get; }

    /// <summary>A tool key no other test uses, so the shared Community folder never clashes.</summary>
    public static string NewKey(string name) => $"{name}{Guid.NewGuid():N}"[..16];

    /// <summary>The manifest a package holds.</summary>
    public static string Manifest(string packageId, string toolKey, string version, string displayName = "Test Tool") =>
        JsonSerializer.Serialize(new
        {
            packageId,
            toolKey,
            displayName,
            description = "A test tool",
            version,
            category = "Utilities",
            entry = "tool.dll",
            author = new { name = "Tester" },
            defaultSize = new { width = 320, height = 240 },
            preview = new { @static = "preview.png" }
        });

    /// <summary>Writes a package zip; a null manifest leaves it out.</summary>
    public static string Write(string? manifest, string dllText = "v1", string? folder = null)
    {
        // Without a folder, each package gets a new folder. The random file name keeps several
        // packages written to one folder from colliding.
        var path = Path.Combine(folder ?? TestFolders.NewFolder(), Guid.NewGuid().ToString("N") + ".overlayostool");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Leaving out the manifest yields a package with no manifest.json.
        if (manifest is not null)
        {
            Add(zip, "manifest.json", manifest);
        }

        // The entry names match the manifest's entry ("tool.dll") and static preview
        // ("preview.png"). Differing dllText lets two versions of a package differ in content.
        Add(zip, "tool.dll", dllText);
        Add(zip, "icon.png", "png");
        Add(zip, "preview.png", "png");
        // The archive is disposed when the method exits, so the zip file is complete by the time
        // the caller uses the returned path.
        return path;
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // Disposing the writer closes the entry stream. This is required before the next
        // CreateEntry, because an archive in Create mode allows only one open entry at a time.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
        writer.Write(text);
    }
}

/// <summary>
/// Answers HTTP requests from a map of "METHOD url" to a responder.
/// </summary>
internal sealed class TestHandler : HttpMessageHandler
{
    /// <summary>
    /// Routes are keyed by "METHOD url". Calling On again with the same key replaces the earlier
    /// responder.
    /// </summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> _routes = new();

    /// <summary>
    /// Every request is logged in arrival order, whether or not it matched a route.
    /// </summary>
    public List<string> Requests { get; } = new();

    public TestHandler On(string method, string url, Func<HttpResponseMessage> respond)
    {
        _routes[$"{method} {url}"] = respond;
        return this;
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The whole file is read into memory when this is called, which happens inside a responder at
    /// request time.
    /// </summary>
    public static HttpResponseMessage File(string path) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(System.IO.File.ReadAllBytes(path)) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The key must match a route exactly, and an unmatched request gets 404 rather than an
        // exception.
        var key = $"{request.Method} {request.RequestUri}";
        Requests.Add(key);
        return Task.FromResult(_routes.TryGetValue(key, out var respond) ? respond() : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
