/*
 * Declares a single method through which callers obtain an ITool.
 */
namespace OverlayOS.Tools.Contracts;

public interface IToolFactory
{
    ITool CreateTool();
}
