/*
 * Loads a tool from a DLL in an install folder into its own collectible ToolLoadContext, finds the
 * first concrete IToolFactory type in it, creates that factory and asks it for the tool. Every
 * outcome comes back as a ToolLoadResult instead of an exception. On success the result carries
 * the tool and the context, which the caller must keep in order to unload it later. On each
 * failure after the context exists, the context is unloaded here.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using OverlayOS.Tools.Contracts;
using Serilog;

namespace OverlayOS.Tools;

/// <summary>
/// Result of attempting to load a tool from disk.
/// </summary>
public sealed class ToolLoadResult
{
    public bool Success { get; init; }
    public ITool? Tool { get; init; }
    public AssemblyLoadContext? LoadContext { get; init; }
    public string? ErrorMessage { get; init; }
    
    public static ToolLoadResult Succeeded(ITool tool, AssemblyLoadContext loadContext)
        => new() { Success = true, Tool = tool, LoadContext = loadContext };
    
    public static ToolLoadResult Failed(string errorMessage)
        => new() { Success = false, ErrorMessage = errorMessage };
}

/// <summary>
/// Loads community tools from installation directories using AssemblyLoadContext isolation.
/// </summary>
public sealed class ToolLoader
{
    private readonly ILogger _logger = Serilog.Log.ForContext<ToolLoader>();
    
    /// <summary>
    /// Load a tool from an installation directory.
    /// Expects an IToolFactory implementation in the assembly.
    /// </summary>
    public ToolLoadResult LoadTool(string installPath, string entryDll)
    {
        // An entryDll of "Clip.dll" yields the assembly name "Clip", which is looked up through
        // the context below.
        var dllPath = Path.Combine(installPath, entryDll);
        
        _logger.Information("Loading Tool from {DllPath}", dllPath);
        
        if (!File.Exists(dllPath))
        {
            _logger.Error("Tool DLL not found: {DllPath}", dllPath);
            return ToolLoadResult.Failed($"Tool DLL not found: {entryDll}");
        }
        
        ToolLoadContext? loadContext = null;
        try
        {
            loadContext = new ToolLoadContext(dllPath);
            
            // Load the assembly using the custom context
            var assemblyName = new AssemblyName(Path.GetFileNameWithoutExtension(dllPath));
            // The context's Load override resolves this name from the plugin's dependency data or,
            // failing that, from the plugin's own directory.
            var assembly = loadContext.LoadFromAssemblyName(assemblyName);
            
            _logger.Debug("Loaded assembly: {AssemblyName}", assembly.FullName);
            
            // Find the IToolFactory implementation
            var factoryType = FindToolFactoryType(assembly);
            if (factoryType == null)
            {
                loadContext.Unload();
                return ToolLoadResult.Failed($"No IToolFactory implementation found in {entryDll}");
            }
            
            _logger.Debug("Found factory type: {FactoryType}", factoryType.FullName);

            // Needs a public parameterless constructor, and if creation or CreateTool throws, the
            // catch below unloads the context.
            var factory = (IToolFactory)Activator.CreateInstance(factoryType)!;
            var tool = factory.CreateTool();
            
            _logger.Information("Tool {ToolKey} loaded successfully", tool.ToolKey);
            
            return ToolLoadResult.Succeeded(tool, loadContext);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load Tool from {DllPath}", dllPath);
            // Unload errors are swallowed so that the result reports the original load failure.
            try { loadContext?.Unload(); } catch { }
            return ToolLoadResult.Failed($"Failed to load Tool: {ex.Message}");
        }
    }
    
    private Type? FindToolFactoryType(Assembly assembly)
    {
        try
        {
            // The first matching type found wins, and any other factories in the assembly are
            // ignored.
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsAbstract && !type.IsInterface &&
                    typeof(IToolFactory).IsAssignableFrom(type))
                {
                    return type;
                }
            }
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Raised when some types fail to load, and ex.Types holds null for those, so only the
            // types that did load are scanned.
            _logger.Warning(ex, "ReflectionTypeLoadException while scanning assembly");
            
            // Try to find Tool types that loaded successfully
            foreach (var type in ex.Types.Where(t => t != null))
            {
                if (!type!.IsAbstract && !type.IsInterface && typeof(IToolFactory).IsAssignableFrom(type))
                    return type;
            }
        }
        
        return null;
    }
}
