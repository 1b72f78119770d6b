/*
 * Checks that a Portuguese Windows UI culture, even pt-PT, starts the installer in pt-BR, and that
 * other cultures or null give en.
 */
using NorriRel.Bootstrapper;

namespace NorriRel.Bootstrapper.Tests;

public class InstallerLanguageTests
{
    [Theory]
    [InlineData("pt-PT", "pt-BR")]
    [InlineData("en-US", "en")]
    [InlineData(null, "en")]
    public void InitialLanguageFollowsTheWindowsUiCulture(string? culture, string expected)
    {
        Assert.Equal(expected, InstallerLanguage.ResolveInitialLanguage(culture));
    }
}
