/*
 * Checks the generated text classes of two language assemblies and the two lookup helpers. Sample
 * properties return their English texts, each class's .resources is embedded under its full name,
 * and no string property is empty. StringManager finds keys from either set and returns the key
 * itself when neither has it. GetLocalisedFile prefers the culture's file, then the language's
 * file, then the plain file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using SolvoZo.Localisation;
using Xunit;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;

namespace SolvoZo.Tests;

public class LocalisationTests
{
    [Fact]
    public void PropertiesReturnTheirTexts()
    {
        Assert.Equal("Above", GoldfishLanguage.Above);
        Assert.Equal("10 minutes", SquidLanguage._10Minutes);
        foreach (var type in new[] { typeof(GoldfishLanguage), typeof(SquidLanguage) })
        {
            // The embedded resource must be named after the class's full name, which is where its
            // ResourceManager looks.
            Assert.Contains(type.FullName + ".resources", type.Assembly.GetManifestResourceNames());
            // The properties are static, so each is read through reflection with a null target.
            foreach (var p in type.GetProperties().Where(p => p.PropertyType == typeof(string)))
                Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), type.FullName + "." + p.Name);
        }
    }

    [Fact]
    public void StringManagerTriesSquidThenGoldfishThenKey()
    {
        Assert.Equal("Connection timeout", StringManager.GetString("ConnectionTimeout"));
        Assert.Equal("10 minutes", StringManager.GetString("_10Minutes"));
        Assert.Equal("NoSuchText", StringManager.GetString("NoSuchText"));
    }

    [Fact]
    public void LookupWithNoCultureSetDoesNotThrow()
    {
        Assert.Null(GoldfishLanguage.Culture);
        // A null culture passed directly makes ResourceManager use the current UI culture, and a
        // missing key must not throw.
        Assert.Null(Record.Exception(() => GoldfishLanguage.ResourceManager.GetString("NoSuchText", null)));
    }

    [Fact]
    public void LocalisedFileFallsBackFromCultureToLanguageToFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string file = Path.Combine(dir, "help.txt"), language = Path.Combine(dir, "help.de.txt"), culture = Path.Combine(dir, "help.de-AT.txt");
        // The files are empty because only their names take part in the choice.
        foreach (var f in new[] { file, language, culture }) File.WriteAllText(f, "");
        var saved = CultureInfo.CurrentCulture;
        // With de-AT the candidates are help.de-AT.txt, help.de.txt and help.txt; deleting each in
        // turn moves the answer one step down.
        CultureInfo.CurrentCulture = new CultureInfo("de-AT");
        try
        {
            Assert.Equal(culture, LocalisationHelper.GetLocalisedFile(file));
            File.Delete(culture);
            Assert.Equal(language, LocalisationHelper.GetLocalisedFile(file));
            File.Delete(language);
            Assert.Equal(file, LocalisationHelper.GetLocalisedFile(file));
        }
        finally
        {
            // The culture is process-wide for this thread, so it is restored even when an
            // assertion fails.
            CultureInfo.CurrentCulture = saved;
            Directory.Delete(dir, true);
        }
    }
}
