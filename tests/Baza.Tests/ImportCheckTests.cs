/*
 * Runs the CLI's сверить-перенос command on JSON plans that pair an original program with variants
 * and cases, then reads the JSON report it writes. Check builds a plan whose original is /bin/sh
 * printing привет, with one case, three repetitions and no warmups. It returns the exit code, the
 * parsed report and stderr. An exit code of 0 goes with no differences, and 1 goes with differing
 * output, failed runs or a refused plan.
 */
using System.Text.Json;
using Xunit;

namespace Baza.Tests;

public class ImportCheckTests
{
    /// <summary>
    /// variants is spliced verbatim into the variants array, and extra is placed right after
    /// warmups, so extra must begin with a comma.
    /// </summary>
    private static (int Code, JsonElement Report, string Errors) Check(string variants, string extra = "")
    {
        var directory = Cli.TempDirectory();
        var plan = Path.Combine(directory, "план.json");
        File.WriteAllText(plan, $$"""
            { "original": { "file": "/bin/sh", "arguments": ["-c", "echo привет"] },
              "variants": [ {{variants}} ], "cases": [ { "name": "один" } ], "repetitions": 3, "warmups": 0 {{extra}} }
            """);
        var report = Path.Combine(directory, "отчёт.json");
        var (code, _, errors) = Cli.Run("сверить-перенос", plan, report);
        // When no report file exists, Report is a default JsonElement and any GetProperty on it
        // throws, so only tests that expect a report read it.
        return (code, File.Exists(report) ? JsonDocument.Parse(File.ReadAllText(report)).RootElement : default, errors);
    }

    [Fact]
    public void ReportsVariantsThatPrintTheSameAndOneThatDiffers()
    {
        var same = Check("""{ "file": "/usr/bin/printf", "name": "printf", "arguments": ["привет\\n"] }""");
        Assert.Equal(0, same.Code);
        // The only variant prints the same text as the original, so there are no differences and
        // every rating stays eligible.
        Assert.Empty(same.Report.GetProperty("differences").EnumerateArray());
        Assert.All(same.Report.GetProperty("ratings").EnumerateArray(), rating => Assert.True(rating.GetProperty("eligible").GetBoolean()));

        // The second variant prints пока instead of привет, so every difference entry must name
        // that program and give stdout as the reason.
        var (code, report, _) = Check("""{ "file": "/usr/bin/printf", "name": "printf", "arguments": ["привет\\n"] }, { "file": "/bin/echo", "name": "пока", "arguments": ["пока"] }""");
        Assert.Equal(1, code);
        Assert.All(report.GetProperty("differences").EnumerateArray(), difference =>
        {
            Assert.Equal("пока", difference.GetProperty("program").GetString());
            Assert.Equal("вывод отличается: stdout", difference.GetProperty("reason").GetString());
        });
        // A variant whose output differs is never the recommended one.
        Assert.NotEqual("пока", report.GetProperty("recommended").GetString());
    }

    /// <summary>Programs that end without reading their input are compared like any other, with input and inputFile.</summary>
    [Fact]
    public void ComparesProgramsThatLeaveTheirInputUnread()
    {
        var directory = Cli.TempDirectory();
        // The input file holds 1 << 20 = 1048576 bytes, which /bin/true and /bin/false exit
        // without reading.
        File.WriteAllText(Path.Combine(directory, "ввод.txt"), new string('x', 1 << 20));
        File.WriteAllText(Path.Combine(directory, "план.json"), """
            { "original": { "file": "/bin/true" }, "variants": [ { "file": "/bin/false", "name": "ложь" } ],
              "cases": [ { "name": "строка", "input": "1 2 3\n" }, { "name": "файл", "inputFile": "ввод.txt" } ], "repetitions": 3, "warmups": 0 }
            """);
        var (code, _, errors) = Cli.RunIn(directory, null, "сверить-перенос", "план.json", "отчёт.json");
        // errors is passed as the assertion message, so stderr shows up when the code is not 1.
        Assert.True(code == 1, errors);
        var differences = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "отчёт.json"))).RootElement.GetProperty("differences");
        // 2 cases times 3 repetitions gives 6 entries. Neither program prints anything, so only
        // the exit code can differ.
        Assert.Equal(6, differences.GetArrayLength());
        Assert.All(differences.EnumerateArray(), difference => Assert.Equal("вывод отличается: код завершения", difference.GetProperty("reason").GetString()));
    }

    /// <summary>
    /// sleep 5 runs far past the 300 ms timeoutMs. printf writes Cyrillic text, which cannot be
    /// decoded as the us-ascii declared in stdoutEncoding.
    /// </summary>
    [Theory]
    [InlineData("""{ "file": "/bin/sleep", "arguments": ["5"] }""", ", \"timeoutMs\": 300", "sleep", "больше лимита")]
    [InlineData("""{ "file": "/usr/bin/printf", "arguments": ["привет\\n"], "stdoutEncoding": "us-ascii" }""", "", "printf", "вывод не в объявленной кодировке")]
    public void RecordsATimedOutOrUndecodableRunAsAFailure(string variant, string extra, string program, string error)
    {
        var (code, report, _) = Check(variant, extra);
        Assert.Equal(1, code);
        // The first sample belonging to the failing program is enough, since each of its runs
        // fails the same way.
        var sample = report.GetProperty("samples").EnumerateArray().First(item => item.GetProperty("program").GetString() == program);
        Assert.Equal(error, sample.GetProperty("error").GetString());
        // A failed run records milliseconds as JSON null, not a time.
        Assert.Equal(JsonValueKind.Null, sample.GetProperty("milliseconds").ValueKind);
    }

    /// <summary>
    /// The unknown key лишний must be named in the error. A plan with repetitions 2 is refused with
    /// a message about the number of variants.
    /// </summary>
    [Theory]
    [InlineData(""", "лишний": 1""", "лишний")]
    [InlineData(""", "repetitions": 2""", "Проверьте число вариантов")]
    public void RefusesABadPlan(string extra, string message)
    {
        var directory = Cli.TempDirectory();
        var plan = Path.Combine(directory, "план.json");
        // This plan has no repetitions or warmups unless extra adds them, and extra goes just
        // before the closing brace.
        File.WriteAllText(plan, """{ "original": { "file": "/bin/true" }, "variants": [ { "file": "/bin/true", "name": "t" } ], "cases": [ { "name": "x" } ]""" + extra + "}");
        var (code, _, errors) = Cli.Run("сверить-перенос", plan, Path.Combine(directory, "отчёт.json"));
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
    }
}
