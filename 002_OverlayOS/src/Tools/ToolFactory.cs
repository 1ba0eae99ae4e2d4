using OverlayOS.Domain.ValueObjects;
using Serilog;

namespace OverlayOS.Tools;

/// <summary>
/// Factory that manages tool descriptors for all available tools.
/// In the new host architecture, there are no built-in tools - all tools are community-installed.
/// </summary>
public sealed class ToolFactory : IToolRegistry
{
    /// <summary>
    /// Keys are case-insensitive, so "Clipboard" and "clipboard" name the same tool.
    /// </summary>
    private readonly Dictionary<string, ToolDescriptor> _descriptors = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger _logger = Serilog.Log.ForContext<ToolFactory>();
    
    public ToolFactory()
    {
        _logger.Information("ToolFactory initialized - pure host mode (no built-in tools)");
    }
    
    /// <summary>
    /// Register a new tool descriptor.
    /// </summary>
    public void Register(ToolDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        
        // Registering an existing key replaces the earlier descriptor without an error.
        _descriptors[descriptor.Key] = descriptor;
        _logger.Debug("Registered tool: {Key} from package {PackageId}", descriptor.Key, descriptor.PackageId);
    }
    
    /// <summary>
    /// Unregister a tool by key.
    /// </summary>
    public bool Unregister(string toolKey)
    {
        // The lookup is only for logging. An unknown key returns false.
        if (_descriptors.TryGetValue(toolKey, out var descriptor))
        {
            _logger.Debug("Unregistering tool: {Key}", toolKey);
            return _descriptors.Remove(toolKey);
        }
        return false;
    }
    
    /// <summary>
    /// Get a descriptor by tool key.
    /// </summary>
    public ToolDescriptor? GetDescriptor(string toolKey)
    {
        return _descriptors.GetValueOrDefault(toolKey);
    }
    
    /// <summary>
    /// Get all registered tool descriptors.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> GetAllDescriptors()
    {
        // Returns a snapshot, so later Register or Unregister calls do not change it. Order
        // follows dictionary enumeration.
        return _descriptors.Values.ToList();
    }
    
    /// <summary>
    /// Get all available tool descriptors.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> GetAvailableDescriptors()
    {
        return _descriptors.Values.Where(d => d.IsAvailable).ToList();
    }
    
    /// <summary>
    /// Get all tool descriptors filtered by source.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> GetDescriptorsBySource(ToolSource source)
    {
        // Unavailable descriptors are excluded even when their source matches.
        return _descriptors.Values
            .Where(d => d.Source == source && d.IsAvailable)
            .ToList();
    }
    
    /// <summary>
    /// Get all tool descriptors grouped by category.
    /// </summary>
    public IReadOnlyDictionary<ToolCategory, IReadOnlyList<ToolDescriptor>> GetDescriptorsByCategory()
    {
        // Only available tools are grouped. A category with no available tool has no entry at all.
        return _descriptors.Values
            .Where(d => d.IsAvailable)
            .GroupBy(d => d.Category)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ToolDescriptor>)g.ToList());
    }

    public bool IsRegistered(string toolKey) => _descriptors.ContainsKey(toolKey);

    /// <summary>
    /// Get the count of installed tools.
    /// </summary>
    public int InstalledToolCount => _descriptors.Count;
}
