/*
 * Attribute that carries a key and a display name; it can be applied at most once per class and is
 * not inherited by subclasses.
 */
using System;

namespace OverlayOS.Tools.Contracts;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ToolAttribute : Attribute
{
    public string ToolKey { get; }
    public string DisplayName { get; }

    public ToolAttribute(string toolKey, string displayName)
    {
        ToolKey = toolKey;
        DisplayName = displayName;
    }
}
