// Stand-in for the Workshop catalog API, for local runs: it serves the .overlayostool packages
// found in a folder (--packages <folder>), reading each one's manifest.json when asked.
//   GET  /v1/catalog                              the catalog, highest version per package id
//   POST /v1/catalog/tools/{identifier}/download  { "downloadUrl": "<base>/files/<file>" }
//   GET  /files/{file}                            the package's bytes
//   GET  /files/{file}/{entry path}               one file from inside the package
// Start: dotnet run --project stubs/CatalogServer -- --urls http://127.0.0.1:5080 --packages <folder>
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var folder = Path.GetFullPath(builder.Configuration["packages"] ?? "packages");
var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip };

app.MapGet("/v1/catalog", (HttpRequest request) =>
    Results.Json(new { tools = LatestPackages().Select(p => ToTool(p, BaseUrl(request))) }));

app.MapPost("/v1/catalog/tools/{identifier}/download", (string identifier, HttpRequest request) =>
{
    var package = LatestPackages().FirstOrDefault(p => string.Equals(p.Manifest.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
    return package is null
        ? Results.NotFound()
        : Results.Json(new { downloadUrl = $"{BaseUrl(request)}/files/{Uri.EscapeDataString(package.FileName)}" });
});

app.MapGet("/files/{file}/{**entry}", (string file, string? entry) =>
{
    var path = PackagePath(file);
    if (path is null)
    {
        return Results.NotFound();
    }

    if (string.IsNullOrEmpty(entry))
    {
        return Results.File(path, "application/octet-stream", file);
    }

    using var zip = ZipFile.OpenRead(path);
    var zipEntry = zip.GetEntry(entry);
    if (zipEntry is null)
    {
        return Results.NotFound();
    }

    using var stream = zipEntry.Open();
    var bytes = new MemoryStream();
    stream.CopyTo(bytes);
    return Results.Bytes(bytes.ToArray(), ContentType(entry));
});

app.Run();

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

string? PackagePath(string file)
{
    var path = Path.GetFullPath(Path.Combine(folder, file));
    return Path.GetDirectoryName(path) == folder && File.Exists(path) ? path : null;
}

// Every readable package, then the highest version of each package id.
IEnumerable<Package> LatestPackages() =>
    (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.overlayostool") : [])
        .Select(ReadPackage)
        .OfType<Package>()
        .GroupBy(p => p.Manifest.PackageId!, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.OrderByDescending(p => ParseVersion(p.Manifest.Version)).First())
        .OrderBy(p => p.Manifest.DisplayName);

Package? ReadPackage(string path)
{
    try
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("manifest.json");
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        var manifest = JsonSerializer.Deserialize<Manifest>(stream, jsonOptions);
        return manifest is { PackageId: not null, DisplayName: not null }
            ? new Package(Path.GetFileName(path), new FileInfo(path), manifest)
            : null;
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
    {
        app.Logger.LogWarning(ex, "Skipping unreadable package {Path}", path);
        return null;
    }
}

object ToTool(Package package, string baseUrl)
{
    var m = package.Manifest;
    var fileUrl = $"{baseUrl}/files/{Uri.EscapeDataString(package.FileName)}";
    var previews = new[] { m.Preview?.Static, m.Preview?.Animated }
        .Concat(m.Preview?.Screenshots ?? [])
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Select(p => $"{fileUrl}/{p}")
        .ToArray();
    return new
    {
        id = m.PackageId,
        identifier = m.PackageId,
        displayName = m.DisplayName,
        shortDescription = m.Description,
        version = m.Version ?? "1.0.0",
        category = m.Category ?? "General",
        iconUrl = string.IsNullOrWhiteSpace(m.Icon) ? null : $"{fileUrl}/{m.Icon}",
        previewUrls = previews,
        tags = m.Tags,
        packageSize = package.Info.Length,
        updatedAt = package.Info.LastWriteTimeUtc,
        author = new { displayName = m.Author?.Name ?? "Unknown" }
    };
}

static Version ParseVersion(string? text) => Version.TryParse(text, out var v) ? v : new Version(0, 0);

static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
{
    ".png" => "image/png",
    ".gif" => "image/gif",
    ".jpg" or ".jpeg" => "image/jpeg",
    ".mp4" => "video/mp4",
    ".json" => "application/json",
    _ => "application/octet-stream"
};

internal sealed record Package(string FileName, FileInfo Info, Manifest Manifest);

internal sealed record Manifest(
    string? PackageId, string? DisplayName, string? Description, string? Version, string? Category,
    string? Icon, string[]? Tags, Author? Author, Preview? Preview);

internal sealed record Author(string? Name);

internal sealed record Preview(string? Static, string? Animated, string[]? Screenshots);
