/*
 * Runs the CLI's "отладить" command on a Baza or Fort source with a fixed lldb script (run, read
 * eax, show frame variables, continue) and checks the transcript: where the breakpoint stopped,
 * what registers and variables held there, and the exit status. Debug writes the source and script
 * into a fresh directory and places the test's options before --сценарий and the source name. The
 * same helper checks the CLI's refusals of bad --точка and --условие values.
 */
using Xunit;

namespace Baza.Tests;

public class DebuggerTests
{
    private const string Program = "код\nbaza:\n    eax <- 1\n    eax <- 2\n    r10d <- 40\n    eax += r10d\n    возврат\n";

    private static (int Code, string Output, string Errors) Debug(string source, string name, params string[] options)
    {
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, name), source);
        File.WriteAllText(Path.Combine(directory, "сценарий.lldb"), "run\nregister read eax\nframe variable\ncontinue\n");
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

    private const string Fort = "метод Шаг(x: число): число\n    пер y: число = x * 2\n    вернуть y\n;\nпер счёт: число = 0\nпока счёт < 5\n    счёт = счёт + 1\n    сообщить(Шаг(счёт))\n;\n";

    [Fact]
    public void StopsAtAFortLineAndShowsItsVariables()
    {
        var (code, output, _) = Debug(Fort, "счёт.ф", "--точка", "3");
        Assert.Equal(0, code);
        Assert.Contains("at счёт.ф:3", output);
        Assert.Contains("program`ф.Шаг", output);
        Assert.Contains("(long) x = 1", output);
    }

    [Fact]
    public void StopsOnlyWhenTheConditionHolds()
    {
        // A quote in the file name is escaped inside the lldb command and still resolves.
        var (code, output, _) = Debug(Fort, "с\"чётом.ф", "--точка", "с\"чётом.ф:8", "--условие", "счёт == 2");
        Assert.Equal(0, code);
        // The breakpoint command the CLI prints escapes the quote in the file name with a
        // backslash and gives the integer the LL suffix.
        Assert.Contains("с\\\"чётом.ф\" --line 8 --condition \"счёт == 2LL\"", output);
        Assert.Contains("(long) счёт = 2", output);
        // Exactly one stop is expected, because the condition holds only on the loop's second
        // pass.
        Assert.Single(output.Split('\n'), line => line.Contains("stop reason = breakpoint"));
        Assert.Contains("exited with status = 0", output);

        (_, output, _) = Debug(Fort, "счёт.ф", "--точка", "8", "--условие", "счёт != -9223372036854775808");
        // The smallest 64-bit value is written as -9223372036854775807LL - 1, because
        // 9223372036854775808 alone does not fit a signed 64-bit literal. счёт never equals it, so
        // the condition holds and the breakpoint stops.
        Assert.Contains("--condition \"счёт != (-9223372036854775807LL - 1)\"", output);
        Assert.Contains("stop reason = breakpoint", output);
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
        // Each bad option set is tried against Program and must end with exit code 1 and its
        // message on the error stream.
        var (code, _, errors) = Debug(Program, "программа.бз", options);
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
    }

    [Fact]
    public void RefusesMissingValuesAndSources()
    {
        // A trailing --точка with no value, and a command with no .ф or .бз source, each get their
        // own message.
        Assert.Contains("Укажите значение параметра «--точка»", Cli.Run("отладить", "программа.бз", "--точка").Errors);
        Assert.Contains("Укажите для отладки исходники .ф или .бз", Cli.Run("отладить", "--точка", "3").Errors);
    }
}
