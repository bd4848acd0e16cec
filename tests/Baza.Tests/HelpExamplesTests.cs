/*
 * Finds every fenced форт and база block in the Studio's help Markdown files and compiles each one
 * for linux64. Examples yields one theory row per block, and ExampleCompiles passes only if the
 * compiler returns a non-empty image.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Baza.Tests;

/// <summary>Every ```форт and ```база example of the Studio's course and reference compiles.</summary>
public class HelpExamplesTests
{
    /// <summary>
    /// CallerFilePath fills here with this source file's path at compile time, so the help folder
    /// is found relative to the source tree and not the test output directory.
    /// </summary>
    private static string HelpFolder([CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "002_BazaStudio", "resources", "help"));

    public static TheoryData<string, int, string, string> Examples()
    {
        var data = new TheoryData<string, int, string, string>();
        // Files are sorted ordinally and blocks are numbered within each file, so every row keeps
        // the same file and index from run to run.
        foreach (var file in Directory.GetFiles(HelpFolder(), "*.md").Order(StringComparer.Ordinal))
            foreach (var (match, index) in Regex.Matches(File.ReadAllText(file), "```(форт|база)\n(.*?)```", RegexOptions.Singleline).Select((match, index) => (match, index)))
                data.Add(Path.GetFileName(file), index, match.Groups[1].Value == "форт" ? ".ф" : ".бз", match.Groups[2].Value);
        return data;
    }

    [Theory]
    [MemberData(nameof(Examples))]
    public void ExampleCompiles(string file, int index, string extension, string code)
    {
        // The source name joins file, index and an extension taken from the fence tag, so the
        // third база block of a.md becomes a.md-2.бз.
        var image = Compiler.Compile([new Source($"{file}-{index}{extension}", code)], new BuildOptions("linux64"));
        Assert.NotEmpty(image);
    }
}
