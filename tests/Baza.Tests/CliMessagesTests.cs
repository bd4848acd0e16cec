using System.Text.RegularExpressions;
using Xunit;

namespace Baza.Tests;

public class CliMessagesTests
{
    /// <summary>With BAZA_LANG=en a template line fills its capture into the English (exact lines: FirmwareTests).</summary>
    [Fact]
    public void EnglishRunTranslatesATemplateMessage()
    {
        var (code, _, errors) = Cli.RunIn(Cli.TempDirectory(), new Dictionary<string, string> { ["BAZA_LANG"] = "en" },
            "прошивка", "проверить", "pico9", "x.uf2", "abc");
        Assert.Equal(1, code);
        Assert.Equal("Unknown firmware target “pico9”", errors.Trim());
    }

    /// <summary>CliLanguage formats the English with the Russian captures, so it may use no index beyond them.</summary>
    [Fact]
    public void EveryCatalogLineHasATabAndNoExtraEnglishPlaceholders()
    {
        using var reader = new StreamReader(typeof(CompilationException).Assembly.GetManifestResourceStream("CliMessages.en.tsv")!);
        string[] lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.NotEmpty(lines);
        foreach (string line in lines)
        {
            int tab = line.IndexOf('\t');
            Assert.True(tab > 0, line);
            int captures = Regex.Matches(line[..tab], @"\{[0-9]+\}").Count;
            Assert.All(Regex.Matches(line[(tab + 1)..], @"\{([0-9]+)\}"), used => Assert.True(int.Parse(used.Groups[1].Value) < captures, line));
        }
    }
}
