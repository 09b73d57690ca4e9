/*
 * Tests L, the process-wide language setting. Init picks the language. T maps Spanish source text
 * through the embedded English dictionary and returns unknown text as it is, and F translates and
 * then formats. Every English value must keep its key's placeholders. Auto resolves Spanish
 * cultures to "es" and all others to "en".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using EvsaZo.Localization;

namespace EvsaZo.Tests;

/// <summary>L holds the language for the whole process, so these tests run alone.</summary>
[CollectionDefinition("Localization", DisableParallelization = true)]
public class LocalizationCollection { }

[Collection("Localization")]
public class LocalizationTests
{
    [Fact]
    public void EnglishTranslatesThroughTheEmbeddedDictionaryAndSpanishPassesThrough()
    {
        try
        {
            L.Init("en");
            Assert.Equal("Settings saved successfully.", L.T("Configuración guardada correctamente."));
            Assert.Equal("Lap 3/10", L.F("Vuelta {0}/{1}", 3, 10));
            Assert.Equal("Texto que nadie ha traducido", L.T("Texto que nadie ha traducido"));

            L.Init("es");
            Assert.Equal("Configuración guardada correctamente.", L.T("Configuración guardada correctamente."));
            Assert.Equal("Vuelta 3/10", L.F("Vuelta {0}/{1}", 3, 10));
        }
        finally
        {
            // Restores Spanish even when an assertion fails, so later tests see the default
            // language.
            L.Init("es");
        }
    }

    [Fact]
    public void EveryEnglishTextKeepsThePlaceholdersOfItsKey()
    {
        // Collects the {n} placeholders, with any format part, and sorts them, so moving a
        // placeholder within a translation still matches its key.
        static string Holes(string s) =>
            string.Join(",", Regex.Matches(s, @"\{\d+[^}]*\}").Select(m => m.Value).Order());

        var english = L.LoadEnglish();
        Assert.NotEmpty(english);
        Assert.All(english, pair => Assert.Equal(Holes(pair.Key), Holes(pair.Value)));
    }

    [Theory]
    [InlineData("es-ES", "es")]
    [InlineData("en-US", "en")]
    [InlineData("de-DE", "en")]
    public void AutoFollowsTheSystemLanguage(string culture, string expected)
    {
        // German has no dictionary of its own here and falls back to English.
        Assert.Equal(expected, L.Resolve(L.Auto, CultureInfo.GetCultureInfo(culture)));
    }
}
