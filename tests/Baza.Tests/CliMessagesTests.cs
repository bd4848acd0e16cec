using System.Text.RegularExpressions;
using Xunit;

namespace Baza.Tests;

public class CliMessagesTests
{
    /// <summary>With BAZA_LANG=en a template line fills its capture into the English; an exact line is looked up.</summary>
    [Theory]
    [InlineData("pico9", "Unknown firmware target “pico9”")]
    [InlineData("pico2-arm", "Expected a SHA-256 checksum of 64 hexadecimal digits")]
    public void EnglishRunTranslatesTheMessage(string target, string english)
    {
        var (code, _, errors) = Cli.Run(Cli.TempDirectory(), new Dictionary<string, string> { ["BAZA_LANG"] = "en" },
            "прошивка", "проверить", target, "x.uf2", "abc");
        Assert.Equal(1, code);
        Assert.Equal(english, errors.Trim());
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
