using System.Reflection;

namespace XEX26.Core;

/// <summary>
/// Identifikácia produktu a verzia odvodená z atribútu
/// <c>AssemblyInformationalVersion</c>, s náhradou podľa verzie assembly.
/// </summary>
public static class ProductInfo
{
    public const string Name = "XEX26";
    public const string Author = "Example Author";

    /// <summary>Verzia aktuálnej inštalácie.</summary>
    public static string Version { get; } = ResolveVersion();

    private static string ResolveVersion()
    {
        var info = typeof(ProductInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Uses the informational version first, then the assembly version, and the fixed string
        // only when both are missing.
        return info ?? typeof(ProductInfo).Assembly.GetName().Version?.ToString() ?? "1.0.10";
    }
}
