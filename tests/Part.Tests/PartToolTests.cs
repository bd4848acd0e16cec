/*
 * Tests for a command-line tool that lists or lowers IL methods, plus the rules its checker and
 * decoder enforce. Each call to ManagedIl.Run in the tests goes through Run, which captures the
 * exit code, standard output and standard error. The small Samples methods are its input: some are
 * lowered, some are described as JSON, and one is refused. One theory compiles a lowered method
 * with the baza tool, runs the program and checks its output. EmitterRulesTests calls
 * BaseEmitter.Check and ManagedIl.Decode directly with hand-built bodies.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text.Json;
using Xunit;

namespace Part.Tests;

public static class Samples
{
    /// <summary>
    /// Its loop over the array is what puts ldelem.i4 into the IL the JSON test looks for;
    /// arguments 1, 2, 3 give 6.
    /// </summary>
    public static int Sum(int[] values)
    {
        var sum = 0;
        for (var i = 0; i < values.Length; i++)
            sum += values[i];
        return sum;
    }

    /// <summary>
    /// Divides only when the first element is larger, so 7, 2 gives 3; 5, 0 reaches a division by
    /// zero and a single argument leaves values[1] out of range, and both cases expect -1.
    /// </summary>
    public static int Ratio(int[] values) => values[0] > values[1] ? values[0] / values[1] : values[1] - values[0];

    public static int Wide(int[] values)
    {
        // Wide keeps a long local, and the tests expect it to be refused with the local-types
        // message.
        long wide = values[0];
        return (int)(wide * 2);
    }
}

public class PartToolTests
{
    private static readonly string Assembly = typeof(Samples).Assembly.Location;

    private static (int Code, string Output, string Errors) Run(params string[] args)
    {
        var output = new StringWriter();
        var errors = new StringWriter();
        // The console writers are process-wide, so the finally block must restore them even when
        // Run throws.
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(errors);
        try
        {
            return (ManagedIl.Run(args), output.ToString(), errors.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    [Fact]
    public void DescribesMethodsAsJsonWithRefusals()
    {
        var (code, output, _) = Run(Assembly);
        Assert.Equal(0, code);
        // ToDictionary throws if two methods share a name, so names must be unique in the listing.
        var methods = JsonDocument.Parse(output).RootElement.EnumerateArray()
            .ToDictionary(method => method.GetProperty("Name").GetString()!);
        var sum = methods["Part.Tests.Samples.Sum"];
        Assert.Equal("Int32 Part.Tests.Samples.Sum(Int32[])", sum.GetProperty("SignatureText").GetString());
        Assert.False(sum.TryGetProperty("unsupported", out _));
        Assert.Contains(sum.GetProperty("IL").EnumerateArray(), instruction => instruction.GetProperty("Op").GetString() == "ldelem.i4");
        Assert.Contains("локальные типы", methods["Part.Tests.Samples.Wide"].GetProperty("unsupported").GetString());
    }

    [Fact]
    public void LowersAMethodIntoANewFileOnly()
    {
        // A fresh GUID name means the file does not exist before the first lowering.
        var path = Path.Combine(Path.GetTempPath(), $"part-{Guid.NewGuid():n}.бз");
        try
        {
            Assert.Equal(0, Run(Assembly, "Part.Tests.Samples.Ratio", path).Code);
            var text = File.ReadAllText(path);
            Assert.Contains("\"Part.Tests.Samples.Ratio\":", text);
            Assert.Contains("инструкция idiv r10d", text);
            Assert.Contains("если r10d == 0 ", text);
            Assert.Contains("раскрутка_форт \"Part.Tests.Samples.Ratio\"", text);

            // Lowering a second method to the same path must fail with code 1 and leave the first
            // listing byte for byte unchanged.
            var (code, _, errors) = Run(Assembly, "Part.Tests.Samples.Sum", path);
            Assert.Equal(1, code);
            Assert.NotEmpty(errors);
            Assert.Equal(text, File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>The lowered listing after запуск.бз, built by `baza проект` for linux64 and run; -1 is the contract's answer.</summary>
    [Theory]
    [InlineData("Sum", "6", "1", "2", "3")]
    [InlineData("Ratio", "3", "7", "2")]
    [InlineData("Ratio", "-1", "5", "0")]
    [InlineData("Ratio", "-1", "5")]
    public void LoweredMethodRunsWithTheStart(string method, string expected, params string[] arguments)
    {
        var directory = Directory.CreateTempSubdirectory("part-run-").FullName;
        Assert.Equal(0, Run(Assembly, "Part.Tests.Samples." + method, Path.Combine(directory, "метод.бз")).Code);
        // Serializing the path produces a quoted, escaped JSON string that can be placed straight
        // into the project text.
        var start = JsonSerializer.Serialize(Path.Combine(AppContext.BaseDirectory, "запуск.бз"));
        // With $$ the single braces stay literal JSON and only {{...}} is interpolated.
        File.WriteAllText(Path.Combine(directory, "форт.проект"), $$"""{ "исходники": [{{start}}, "метод.бз"], "цели": { "linux64": { "выход": "программа" } } }""");
        var (code, _, errors) = Start(Path.Combine(AppContext.BaseDirectory, "baza"), directory, "проект", "форт.проект", "linux64");
        Assert.True(code == 0, errors);
        // The program must exit 0, print exactly the expected value and a newline, and write
        // nothing to standard error.
        Assert.Equal((0, expected + "\n", ""), Start(Path.Combine(directory, "программа"), directory, arguments));

        static (int, string, string) Start(string file, string directory, params string[] args)
        {
            var info = new System.Diagnostics.ProcessStartInfo(file) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using var process = System.Diagnostics.Process.Start(info)!;
            // Standard output is read asynchronously while standard error is read to the end, so a
            // full pipe on either stream cannot stall the child.
            var (output, errors) = (process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEnd());
            process.WaitForExit();
            return (process.ExitCode, output.Result, errors);
        }
    }

    [Theory]
    [InlineData(2, "Использование")]
    [InlineData(1, "не найден", "Part.Tests.Samples.Nothing")]
    [InlineData(1, "локальные типы", "Part.Tests.Samples.Wide")]
    public void RefusesWithAMessageAndExitCode(int expected, string message, params string[] method)
    {
        var path = Path.Combine(Path.GetTempPath(), $"part-{Guid.NewGuid():n}.бз");
        // An empty argument list must give exit code 2 and the usage text; the other rows pass an
        // assembly, a method and a path.
        var (code, _, errors) = Run(method.Length == 0 ? [] : [Assembly, method[0], path]);
        Assert.Equal(expected, code);
        Assert.Contains(message, errors);
        // A refusal must not create the output file.
        Assert.False(File.Exists(path));
    }
}

public class EmitterRulesTests
{
    /// <summary>
    /// A static method returning Int32 with one Int32[] parameter, shared by every check below.
    /// </summary>
    private static readonly ManagedMethod Method = new("T", "M", 0x2050, 0x06000001, MethodAttributes.Static,
        new(new SignatureHeader(SignatureKind.Method, SignatureCallingConvention.Default, SignatureAttributes.None),
            "Int32", 1, 0, ImmutableArray.Create("Int32[]")));

    /// <summary>
    /// Every body built here uses MaxStack 8, so only the given IL and locals decide the outcome.
    /// </summary>
    private static string Refusal(string[] locals, params IlInstruction[] il)
        => Assert.Throws<NotSupportedException>(() => BaseEmitter.Check(Method, new(il, [.. locals], 8, true, 0))).Message;

    [Fact]
    public void AcceptsAnArrayLocalStoredOnEveryPath()
        => BaseEmitter.Check(Method, new([new(0, "ldarg.0", null), new(1, "stloc.0", null), new(2, "ldloc.0", null),
            new(3, "ldlen", null), new(4, "conv.i4", null), new(5, "ret", null)], ["Int32[]"], 8, true, 0));

    [Fact]
    public void RefusesUnsafeFlow()
    {
        // Local 0 is loaded before anything is stored to it, so the array could be null.
        Assert.Contains("null", Refusal(["Int32[]"], new(0, "ldloc.0", null), new(1, "ldlen", null), new(2, "conv.i4", null), new(3, "ret", null)));
        // One path pushes a value before the join, the other does not.
        Assert.Contains("точке ветвления", Refusal([], new(0, "ldc.i4.1", null), new(1, "ldc.i4.0", null), new(2, "ldc.i4.0", null),
            new(3, "beq.s", 6), new(5, "ldc.i4.2", null), new(6, "ret", null)));
        // ldc.i4 takes bytes 0 to 4 (opcode plus a four-byte operand), so a branch to offset 2
        // lands inside it.
        Assert.Contains("внутрь инструкции", Refusal([], new(0, "ldc.i4", 7), new(5, "br.s", 2), new(7, "ret", null)));
        // Thirty-three locals go past the checker's limit, even though each is a plain Int32.
        Assert.Contains("локальные типы", Refusal(Enumerable.Repeat("Int32", 33).ToArray(), new(0, "ldc.i4.0", null), new(1, "ret", null)));
        // Two pushes reach depth 2 while MaxStack is 1.
        Assert.Contains("MaxStack", Assert.Throws<NotSupportedException>(() => BaseEmitter.Check(Method,
            new([new(0, "ldc.i4.0", null), new(1, "ldc.i4.0", null), new(2, "add", null), new(3, "ret", null)], [], 1, true, 0))).Message);
    }

    [Theory]
    [InlineData(new byte[] { 0xfe })]                   // a lone two-byte prefix
    [InlineData(new byte[] { 0x20, 1, 0 })]             // ldc.i4 cut short
    [InlineData(new byte[] { 0x24 })]                   // no such opcode
    [InlineData(new byte[] { 0x45, 2, 0, 0, 0, 1, 0, 0, 0 })] // switch with fewer targets than counted
    public void RejectsMalformedIl(byte[] code)
        => Assert.StartsWith("M: повреждённая инструкция в IL_0000", Assert.Throws<BadImageFormatException>(() => ManagedIl.Decode(code, "M")).Message);
}
