using System;
using System.Reflection;
namespace VariantWeaver;

/// <summary>
/// Looks up types of other mods that may or may not be installed, without a hard reference to them.
/// </summary>
internal static class OptionalIntegration
{
    /// <summary>
    /// The type with this full name from any loaded assembly, or null when no loaded mod has it. Assemblies that fail to
    /// answer are skipped.
    /// </summary>
    internal static Type FindType(string fullName)
    {
        if (string.IsNullOrEmpty(fullName)) return null;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            catch (Exception) { }
        }
        return null;
    }
}
