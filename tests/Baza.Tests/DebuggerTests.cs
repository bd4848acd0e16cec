using Xunit;

namespace Baza.Tests;

public class DebuggerTests
{
    private const string Program = "код\nbaza:\n    eax <- 1\n    eax <- 2\n    r10d <- 40\n    eax += r10d\n    возврат\n";

    private static (int Code, string Output, string Errors) Debug(string source, string name, params string[] options)
    {
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, name), source);
        File.WriteAllText(Path.Combine(directory, "сценарий.lldb"), "run\nregister read eax\ncontinue\n");
        return Cli.RunIn(directory, null, ["отладить", .. options, "--сценарий", "сценарий.lldb", name]);
    }

    [Fact]
    public void StopsAtALineOfABazaSource()
    {
        var (code, output, _) = Debug(Program, "программа.бз", "--точка", "6");
        Assert.Equal(0, code);
        Assert.Contains("stop reason = breakpoint 1.1", output);
        Assert.Contains("at программа.бз:6", output);
        Assert.Contains("eax = 0x00000002", output);
        Assert.Contains("exited with status = 42", output);
    }

    [Theory]
    [InlineData("Ожидается номер строки или «файл:строка», получено «abc»", "--точка", "abc")]
    [InlineData("Ожидается номер строки или «файл:строка», получено «0»", "--точка", "0")]
    [InlineData("Ожидается номер строки или «файл:строка», получено «программа.бз:»", "--точка", "программа.бз:")]
    [InlineData("Условие точки должно сравнивать имя с целым числом", "--точка", "3", "--условие", "a + 1 == 2")]
    [InlineData("Число в условии точки выходит за диапазон 64 бит", "--точка", "3", "--условие", "a == 9223372036854775808")]
    [InlineData("Укажите одно условие после параметра --точка", "--условие", "a == 1")]
    [InlineData("Неизвестный параметр отладки «--строка»", "--строка", "3")]
    public void RefusesBadBreakpoints(string message, params string[] options)
    {
        var (code, _, errors) = Debug(Program, "программа.бз", options);
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
    }

    [Fact]
    public void RefusesMissingValuesAndSources()
    {
        Assert.Contains("Укажите значение параметра «--точка»", Cli.Run("отладить", "программа.бз", "--точка").Errors);
        Assert.Contains("Укажите для отладки исходники .ф или .бз", Cli.Run("отладить", "--точка", "3").Errors);
    }
}
