/*
 * Holds the outcome of checking a tool package as a validity flag plus error and warning lists;
 * the factory methods replace omitted warnings with an empty array.
 */
namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Result of validating a tool package.
/// </summary>
public record ToolPackageValidationResult
{
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Errors keep their empty default here, so a valid result lists no errors.
    /// </summary>
    public static ToolPackageValidationResult Valid(IReadOnlyList<string>? warnings = null) =>
        new() { IsValid = true, Warnings = warnings ?? Array.Empty<string>() };

    public static ToolPackageValidationResult Invalid(IReadOnlyList<string> errors, IReadOnlyList<string>? warnings = null) =>
        new() { IsValid = false, Errors = errors, Warnings = warnings ?? Array.Empty<string>() };

    /// <summary>
    /// Wraps the single error in a one-element list, and warnings keep their empty default.
    /// </summary>
    public static ToolPackageValidationResult Invalid(string error) =>
        new() { IsValid = false, Errors = [error] };
}
