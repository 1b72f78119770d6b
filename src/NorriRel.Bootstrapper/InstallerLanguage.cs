/*
 * Maps a UI culture name starting with "pt" to pt-BR, and any other value, including null, to en.
 */
using System;

namespace NorriRel.Bootstrapper;

public static class InstallerLanguage
{
    public static string ResolveInitialLanguage(string? windowsUiCulture)
    {
        return windowsUiCulture?.StartsWith("pt", StringComparison.OrdinalIgnoreCase) == true
            ? "pt-BR"
            : "en";
    }
}
