using System.Reflection;

namespace Headend.LiveTv;

/// <summary>Ce declara serverul TaldeRo care ruleaza.</summary>
public static class TalderoServer
{
    private static readonly HashSet<string> Features = (Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>() ?? [])
        .Where(a => a.Key == "TaldeRo.Feature" && a.Value != null)
        .Select(a => a.Value!)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>True doar daca serverul declara functia (atributul <c>AssemblyMetadata("TaldeRo.Feature", ...)</c>); Jellyfin nu declara niciuna.</summary>
    public static bool Has(string feature) => Features.Contains(feature);
}
