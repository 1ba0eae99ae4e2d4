using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Serilog;

namespace OverlayOS.Tools;

/// <summary>
/// Isolated AssemblyLoadContext for loading community tool plugins.
/// Ensures proper isolation of tool assemblies with their own dependency trees.
/// </summary>
public sealed class ToolLoadContext : AssemblyLoadContext
{
    private readonly string _pluginPath;
    private readonly AssemblyDependencyResolver _resolver;
    private readonly ILogger _logger = Serilog.Log.ForContext<ToolLoadContext>();
    
    /// <summary>
    /// Collectible, so Unload can release the plug-in assemblies once nothing references them.
    /// </summary>
    public ToolLoadContext(string pluginPath) : base(isCollectible: true)
    {
        _pluginPath = pluginPath;
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }
    
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Skip loading OverlayOS.Tools.Contracts - use the host's version
        if (assemblyName.Name == "OverlayOS.Tools.Contracts")
        {
            _logger.Debug("Skipping load of {AssemblyName} - using host version", assemblyName.Name);
            return null;
        }
        
        // The resolver reads the plug-in's .deps.json beside the entry DLL.
        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath != null)
        {
            _logger.Debug("Loading {AssemblyName} from {Path}", assemblyName.Name, assemblyPath);
            return LoadFromAssemblyPath(assemblyPath);
        }
        
        // Fall back to same directory as plugin
        var pluginDir = Path.GetDirectoryName(_pluginPath);
        if (pluginDir != null)
        {
            var fallbackPath = Path.Combine(pluginDir, assemblyName.Name + ".dll");
            if (File.Exists(fallbackPath))
            {
                _logger.Debug("Loading {AssemblyName} from fallback path {Path}", assemblyName.Name, fallbackPath);
                return LoadFromAssemblyPath(fallbackPath);
            }
        }
        
        // Let the default context handle it (which will search the host)
        _logger.Debug("Could not resolve {AssemblyName}, delegating to default context", assemblyName.Name);
        // Returning null makes the runtime try the default context.
        return null;
    }
    
    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath != null)
        {
            return LoadUnmanagedDllFromPath(libraryPath);
        }
        
        // Zero lets the runtime fall back to its default native library probing.
        return IntPtr.Zero;
    }
}
