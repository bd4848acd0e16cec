/*
 * Checks the English catalog CliMessages.en.tsv, embedded beside CompilationException, and the way
 * the tool reports refusals. Two tests run the tool: one with BAZA_LANG=en, and one with commands
 * that must fail with a single line and exit code 1. One test reads the catalog's format. The last
 * parses every C# file under 001_Baza/src and stubs with Roslyn and requires a matching catalog
 * line for each Russian message.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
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
            // Each line is the Russian template, a tab and the English; a tab at position 0 would
            // leave the Russian side empty.
            int tab = line.IndexOf('\t');
            Assert.True(tab > 0, line);
            // Worked example: a Russian side with {0} and {1} counts 2 captures, so the English
            // may use {0} and {1} but not {2}. The count is of occurrences, not of distinct
            // indexes.
            int captures = Regex.Matches(line[..tab], @"\{[0-9]+\}").Count;
            Assert.All(Regex.Matches(line[(tab + 1)..], @"\{([0-9]+)\}"), used => Assert.True(int.Parse(used.Groups[1].Value) < captures, line));
        }
    }

    /// <summary>A missing file or folder, a tool that does not start, output that does not decode and a malformed catalog: one line, exit 1.</summary>
    [Fact]
    public void RefusalsAtRunTimeAreMessages()
    {
        var directory = Cli.TempDirectory();
        Directory.CreateDirectory(Path.Combine(directory, "каталог"));
        File.WriteAllText(Path.Combine(directory, "каталог", "проверки.json"), "[{");
        Directory.CreateDirectory(Path.Combine(directory, "py"));
        File.WriteAllText(Path.Combine(directory, "py", "main.py"), "print(1)\n");
        // The plan runs /bin/echo with a Cyrillic argument while declaring us-ascii output, which
        // gives the output that does not decode.
        File.WriteAllText(Path.Combine(directory, "план.json"), """
            { "original": { "file": "/bin/echo", "arguments": ["Привет"], "stdoutEncoding": "us-ascii" }, "variants": [ { "file": "/bin/true" } ],
              "cases": [ { "name": "x" } ], "repetitions": 3, "warmups": 0 }
            """);
        // In order: a missing key file, a missing project, the malformed проверки.json catalog, a
        // python tool that does not exist, and the plan above.
        foreach (string[] command in new[] { ["защита", "ключ", "нет/к.бключ"], ["проект", "нет/форт.проект", "linux64"], ["--проверить-примеры", "каталог"],
            ["перенести", "py", "--язык", "python", "--инструмент", "/нет/python3"], new[] { "сверить-перенос", "план.json", "отчёт.json" } })
        {
            var (code, _, errors) = Cli.RunIn(directory, null, command);
            Assert.True(code == 1 && errors.Trim().Split('\n').Length == 1, string.Join(" ", command) + ": " + errors);
        }
        // With --диагностика-json first, standard error carries one JSON object whose message
        // names the missing key file.
        var json = Cli.RunIn(directory, null, "--диагностика-json", "защита", "проверить", "п.бпроект", "--ключ", "нет.бключ");
        Assert.Contains("нет.бключ", JsonDocument.Parse(json.Errors).RootElement.GetProperty("message").GetString());
    }

    /// <summary>
    /// Every Russian message of 001_Baza/src and stubs/ is translated by the table: the first argument of a
    /// new …Exception(…) and the argument "message" of a method that returns CompilationException, with
    /// interpolations and joined values as {0}, each branch of a ?: on its own.
    /// </summary>
    [Fact]
    public void EveryMessageOfTheSourcesHasAnEnglishLine()
    {
        using var reader = new StreamReader(typeof(CompilationException).Assembly.GetManifestResourceStream("CliMessages.en.tsv")!);
        // Each Russian line matched as CliLanguage does: its placeholders stand for any text.
        Regex[] table = reader.ReadToEnd().Split('\n').Select(line => new Regex(
            "\\A" + string.Join("(.*?)", Regex.Split(line.Split('\t')[0], @"\{[0-9]+\}").Select(Regex.Escape)) + "\\z", RegexOptions.Singleline)).ToArray();
        // Here gives this file's compile-time path, so two levels above its folder is the folder
        // that holds 001_Baza and stubs.
        string root = Path.Combine(Path.GetDirectoryName(Here())!, "..", "..");
        var missing = new List<string>();
        foreach (string file in Directory.EnumerateFiles(Path.Combine(root, "001_Baza", "src"), "*.cs")
            .Concat(Directory.EnumerateFiles(Path.Combine(root, "stubs"), "*.cs", SearchOption.AllDirectories)))
        {
            SyntaxNode tree = CSharpSyntaxTree.ParseText(File.ReadAllText(file)).GetRoot();
            // Maps each method and local function of this file that returns CompilationException
            // to the position of its parameter named message, or -1 when there is none. TryAdd
            // keeps the first of equal names.
            var helpers = new Dictionary<string, int>();
            foreach (var (type, name, list) in tree.DescendantNodes().OfType<MethodDeclarationSyntax>().Select(m => (m.ReturnType, m.Identifier, m.ParameterList))
                .Concat(tree.DescendantNodes().OfType<LocalFunctionStatementSyntax>().Select(f => (f.ReturnType, f.Identifier, f.ParameterList))))
                if (type.ToString() == "CompilationException") helpers.TryAdd(name.Text, list.Parameters.IndexOf(p => p.Identifier.Text == "message"));
            foreach (SyntaxNode node in tree.DescendantNodes())
            {
                // A message is either the first argument of a new …Exception(…) or, taken by
                // position, the argument at a helper's recorded message index; -1 or a shorter
                // call gives nothing.
                ExpressionSyntax? message = node switch
                {
                    ObjectCreationExpressionSyntax { ArgumentList.Arguments: [var first, ..] } creation when creation.Type.ToString().EndsWith("Exception") => first.Expression,
                    InvocationExpressionSyntax { Expression: IdentifierNameSyntax name, ArgumentList.Arguments: var arguments }
                        when helpers.TryGetValue(name.Identifier.Text, out int index) && index >= 0 && index < arguments.Count => arguments[index].Expression,
                    _ => null
                };
                // Only texts that hold a Cyrillic letter are checked, so a message built only from
                // variables, which Texts turns into {0}, needs no catalog line.
                foreach (string text in message is null ? [] : Texts(message))
                    if (Regex.IsMatch(text, "[А-Яа-яЁё]") && !table.Any(line => line.IsMatch(text))) missing.Add(Path.GetFileName(file) + ": " + text);
            }
        }
        Assert.True(missing.Count == 0, string.Join("\n", missing));
    }

    private static string Here([CallerFilePath] string path = "") => path;

    /// <summary>
    /// Lists the texts an expression can produce, for example: $"Файл «{output}»" gives Файл «{0}»,
    /// and "a" + (c ? "b" : "d") gives ab and ad. Any other expression gives {0}, which any
    /// template placeholder matches.
    /// </summary>
    private static IEnumerable<string> Texts(ExpressionSyntax expression) => expression switch
    {
        LiteralExpressionSyntax { Token.Value: string text } => [text],
        InterpolatedStringExpressionSyntax interpolated => [string.Concat(interpolated.Contents.Select(part => part is InterpolatedStringTextSyntax piece ? piece.TextToken.ValueText : "{0}"))],
        BinaryExpressionSyntax add when add.IsKind(SyntaxKind.AddExpression) => from left in Texts(add.Left) from right in Texts(add.Right) select left + right,
        ConditionalExpressionSyntax choice => Texts(choice.WhenTrue).Concat(Texts(choice.WhenFalse)),
        ParenthesizedExpressionSyntax inner => Texts(inner.Expression),
        _ => ["{0}"]
    };
}
