/*
 * Checks a tool package file and reports errors, which make it invalid, and warnings, which do
 * not. ValidatePackageAsync rejects a missing file or one over 50 MB outright, then opens it as a
 * ZIP. It passes the root manifest.json text to ValidateManifest and merges the findings, then
 * scans every entry for blocked extensions, suspicious paths, uncommon extensions and oversized
 * content, and finally looks for an icon. ValidateManifest can also be called alone on manifest
 * text. The class keeps no state beyond its logger.
 */
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Validates tool packages for security and correctness.
/// </summary>
public class ToolPackageValidator : IToolPackageValidator
{
    private const string ManifestFileName = "manifest.json";
    /// <summary>
    /// This is 50 × 1024 × 1024 bytes. The check is strict, so a file of exactly this size passes.
    /// </summary>
    private const long DefaultMaxPackageSize = 52_428_800; // 50MB

    /// <summary>
    /// Each field must be present and non-null, and a string value must not be blank. A non-string
    /// value such as a number passes.
    /// </summary>
    private static readonly string[] RequiredManifestFields =
    [
        "packageId",
        "toolKey",
        "displayName"
    ];

    /// <summary>
    /// Matching ignores case. An extension outside this set adds only a warning.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".ico",
        ".json", ".xml", ".txt", ".md", ".lottie",
        ".mp4", ".webm", ".mp3", ".wav", ".ogg",
        ".dll", ".pdb", ".xaml", ".config", ".settings"
    };

    /// <summary>
    /// Any entry with one of these extensions makes the package invalid.
    /// </summary>
    private static readonly HashSet<string> DangerousExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".bat", ".cmd", ".ps1", ".sh", ".vbs", ".js", ".msi", ".scr",
        ".html", ".css"
    };

    private readonly ILogger<ToolPackageValidator> _logger;

    public ToolPackageValidator(ILogger<ToolPackageValidator> logger)
    {
        _logger = logger;
    }

    public long MaxPackageSizeBytes => DefaultMaxPackageSize;

    /// <summary>
    /// Fixed at true; ValidatePackageAsync never reads it.
    /// </summary>
    public bool AllowUnsignedPackages => true;

    public async Task<ToolPackageValidationResult> ValidatePackageAsync(
        string packagePath,
        CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        if (!File.Exists(packagePath))
        {
            return ToolPackageValidationResult.Invalid("Package file does not exist.");
        }

        var fileInfo = new FileInfo(packagePath);
        // The message uses integer division, which rounds down: a 52,500,000-byte file exceeds the
        // limit yet reads as 50MB against a 50MB maximum.
        if (fileInfo.Length > MaxPackageSizeBytes)
        {
            return ToolPackageValidationResult.Invalid(
                $"Package size ({fileInfo.Length / 1024 / 1024}MB) exceeds maximum allowed ({MaxPackageSizeBytes / 1024 / 1024}MB).");
        }

        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(packagePath);

            // Check for manifest
            var manifestEntry = archive.GetEntry(ManifestFileName);
            if (manifestEntry is null)
            {
                errors.Add("Package is missing required manifest.json file.");
            }
            else
            {
                // Read and validate manifest
                await using var manifestStream = manifestEntry.Open();
                using var reader = new StreamReader(manifestStream);
                var manifestContent = await reader.ReadToEndAsync(cancellationToken);
                
                // The manifest findings are merged and the entry scan still runs, so one result
                // lists every problem at once.
                var manifestResult = ValidateManifest(manifestContent);
                errors.AddRange(manifestResult.Errors);
                warnings.AddRange(manifestResult.Warnings);
            }

            // Check for dangerous files
            foreach (var entry in archive.Entries)
            {
                // For "bin/Tool.EXE" this gives ".exe". Folder entries and names with no dot give
                // an empty string, which matches neither set.
                var extension = Path.GetExtension(entry.FullName).ToLowerInvariant();
                
                if (DangerousExtensions.Contains(extension))
                {
                    errors.Add($"Package contains potentially dangerous file type: {entry.FullName}");
                }

                // Check for path traversal attempts
                if (entry.FullName.Contains("..") || entry.FullName.StartsWith('/') || entry.FullName.StartsWith('\\'))
                {
                    errors.Add($"Package contains suspicious path: {entry.FullName}");
                }

                // Warn about unexpected file types
                if (!string.IsNullOrEmpty(extension) && !AllowedExtensions.Contains(extension))
                {
                    warnings.Add($"Package contains file with uncommon extension: {entry.FullName}");
                }

                // Check for very large files
                if (entry.Length > 100 * 1024 * 1024) // 100MB
                {
                    warnings.Add($"Package contains very large file: {entry.FullName} ({entry.Length / 1024 / 1024}MB)");
                }
            }

            // Check for icon
            var hasIcon = archive.Entries.Any(e =>
                e.FullName.Equals("icon.png", StringComparison.OrdinalIgnoreCase) ||
                e.FullName.Equals("icon.ico", StringComparison.OrdinalIgnoreCase));
            
            if (!hasIcon)
            {
                warnings.Add("Package is missing icon.png or icon.ico (recommended).");
            }
        }
        catch (InvalidDataException)
        {
            return ToolPackageValidationResult.Invalid("Package is not a valid ZIP archive.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating package: {Path}", packagePath);
            return ToolPackageValidationResult.Invalid($"Error reading package: {ex.Message}");
        }

        return errors.Count > 0
            ? ToolPackageValidationResult.Invalid(errors, warnings)
            : ToolPackageValidationResult.Valid(warnings);
    }

    public ToolPackageValidationResult ValidateManifest(string manifestJson)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            return ToolPackageValidationResult.Invalid("Manifest is empty.");
        }

        try
        {
            // Trailing commas and comments are accepted, so hand-edited manifests parse. A root
            // that is not an object is refused below, before any property is read.
            using var doc = System.Text.Json.JsonDocument.Parse(manifestJson, new System.Text.Json.JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip
            });

            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return ToolPackageValidationResult.Invalid("Manifest must be a JSON object.");
            }

            // Check required fields
            foreach (var field in RequiredManifestFields)
            {
                // Example: {"toolKey": "  "} adds an error, while {"toolKey": 5} passes because
                // only string values are tested for blankness.
                if (!root.TryGetProperty(field, out var value) || 
                    value.ValueKind == System.Text.Json.JsonValueKind.Null ||
                    (value.ValueKind == System.Text.Json.JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString())))
                {
                    errors.Add($"Manifest is missing required field: {field}");
                }
            }

            // Validate packageId format
            if (root.TryGetProperty("packageId", out var packageIdElement) && 
                packageIdElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Non-null because the kind is String. "MyTool" draws both warnings, one for
                // having no dot and one for the uppercase letters.
                var packageId = packageIdElement.GetString()!;
                if (!packageId.Contains('.'))
                {
                    warnings.Add("Package ID should use reverse domain notation (e.g., com.author.tool).");
                }
                if (packageId.Any(char.IsUpper))
                {
                    warnings.Add("Package ID should be lowercase.");
                }
            }

            // Validate version format
            if (root.TryGetProperty("version", out var versionElement) && 
                versionElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var version = versionElement.GetString()!;
                // Only a string that SemanticVersion.TryParse rejects makes the manifest invalid.
                if (!SemanticVersion.TryParse(version, out _))
                {
                    errors.Add($"Invalid version format: {version}. Use semantic versioning (e.g., 1.0.0).");
                }
            }
            else
            {
                // A version that is present but not a string, such as 1, also lands here and gets
                // this warning instead of an error.
                warnings.Add("Manifest is missing version field. Defaulting to 1.0.0.");
            }

            // Validate category
            if (root.TryGetProperty("category", out var categoryElement) && 
                categoryElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var category = categoryElement.GetString()!;
                // Matching against ToolCategory names ignores case, and Enum.TryParse also accepts
                // numeric strings such as "3". A non-string category is not checked.
                if (!Enum.TryParse<ToolCategory>(category, ignoreCase: true, out _))
                {
                    warnings.Add($"Unknown category: {category}. Using 'General'.");
                }
            }

            // Check for author
            if (!root.TryGetProperty("author", out _))
            {
                // Only presence is tested, so an author of null still counts.
                warnings.Add("Manifest is missing author information.");
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Malformed JSON, even under the relaxed options, returns only this error.
            return ToolPackageValidationResult.Invalid($"Invalid JSON in manifest: {ex.Message}");
        }

        return errors.Count > 0
            ? ToolPackageValidationResult.Invalid(errors, warnings)
            : ToolPackageValidationResult.Valid(warnings);
    }
}
