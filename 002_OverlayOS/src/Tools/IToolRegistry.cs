using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Tools;

/// <summary>
/// The known tool descriptors.
/// </summary>
public interface IToolRegistry
{
    /// <summary>Gets how many tools are registered.</summary>
    int InstalledToolCount { get; }

    /// <summary>Registers or replaces a descriptor.</summary>
    void Register(ToolDescriptor descriptor);

    /// <summary>Removes a tool; false when it was unknown.</summary>
    bool Unregister(string toolKey);

    /// <summary>Gets a tool's descriptor.</summary>
    ToolDescriptor? GetDescriptor(string toolKey);

    /// <summary>Gets every descriptor.</summary>
    IReadOnlyList<ToolDescriptor> GetAllDescriptors();

    /// <summary>Gets the descriptors of available tools.</summary>
    IReadOnlyList<ToolDescriptor> GetAvailableDescriptors();

    /// <summary>Gets the descriptors from one source.</summary>
    IReadOnlyList<ToolDescriptor> GetDescriptorsBySource(ToolSource source);

    /// <summary>Gets the descriptors grouped by category.</summary>
    IReadOnlyDictionary<ToolCategory, IReadOnlyList<ToolDescriptor>> GetDescriptorsByCategory();

    /// <summary>Gets whether a tool is registered.</summary>
    bool IsRegistered(string toolKey);
}
