/*
 * Checks that DetectWindowsLanguage maps the current UI culture to a language pack. A Mexican
 * Spanish culture falls to the Latin American pack, while Taiwan Chinese and Spain Spanish keep
 * their own.
 */
using System.Globalization;
using ElneNor.App.Services;

namespace ElneNor.App.Tests;

public class LocalizationTests
{
    [Theory]
    [InlineData("zh-TW", "zh-TW")]
    [InlineData("es-MX", "es-419")]
    [InlineData("es-ES", "es-ES")]
    public void Automatic_language_picks_the_pack_for_the_windows_variant(string windows, string expected)
    {
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(windows);
        try { Assert.Equal(expected, LocalizationService.DetectWindowsLanguage()); }
        finally { CultureInfo.CurrentUICulture = before; }
    }
}
