/*
 * Compiles .ф or .бз sources into an x64 object file, links it into a debug executable and runs
 * LLDB on it, returning LLDB's exit code. Run parses the options, turns each breakpoint position
 * and its optional condition into an LLDB command through Breakpoint, and builds inside a
 * temporary folder. Linking and the LLDB run both go through Execute. On Linux a small entry
 * module is compiled and linked next to the program, while on Windows the linker enters at baza
 * directly. The temporary folder and its files are removed whether the run succeeds or not.
 */
namespace Baza;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>Собирает программу для отладчика и запускает LLDB на исходниках.</summary>
static class SourceDebugger
{
    /// <summary>Кратчайший Linux entry, совместимый с отладчиком: вызвать корневую процедуру и передать её код через SYSCALL.</summary>
    const string LinuxEntry = "экспорт _start\nвнешний baza\n_start:\n    вызов baza\n    edi <- eax\n    eax <- 60\n    система";

    /// <summary>Запускает LLDB на x64 PE/COFF или ELF после компиляции исходников в объектный модуль.</summary>
    internal static int Run(string[] arguments)
    {
        // The check is on the machine's architecture and OS, not the process's, so it runs before
        // any argument parsing.
        if (RuntimeInformation.OSArchitecture != Architecture.X64 || (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())) throw new CompilationException("Отладка доступна на Windows x64 и Linux x64");
        var windows = OperatingSystem.IsWindows();
        string debugger = windows ? "lldb.exe" : "lldb", linker = windows ? "link.exe" : "ld";
        string? scriptPath = null;
        var inputs = new List<string>();
        var points = new List<(string Position, string? Condition)>();
        for (int i = 0; i < arguments.Length; ++i)
        {
            string option = arguments[i];
            if (!option.StartsWith("--", StringComparison.Ordinal)) { inputs.Add(option); continue; }
            // Every "--" option takes the next argument as its value, so the index skips past it;
            // a trailing option with no value is rejected.
            if (++i == arguments.Length) throw new CompilationException("Укажите значение параметра «" + option + "»");
            string value = arguments[i];
            switch (option)
            {
                case "--точка":
                    points.Add((value, null));
                    break;
                case "--условие":
                    // A condition attaches to the most recent --точка, and each point may carry
                    // only one.
                    if (points.Count == 0 || points[^1].Condition != null) throw new CompilationException("Укажите одно условие после параметра --точка");
                    points[^1] = (points[^1].Position, value);
                    break;
                case "--компоновщик":
                    linker = value;
                    break;
                case "--отладчик":
                    debugger = value;
                    break;
                case "--сценарий":
                    scriptPath = Path.GetFullPath(value);
                    break;
                default:
                    throw new CompilationException("Неизвестный параметр отладки «" + option + "»");
            }
        }
        // Extensions are compared case-insensitively, so "A.Ф" is accepted.
        if (inputs.Count == 0 || inputs.Any(static path => Path.GetExtension(path).ToLowerInvariant() is not (".ф" or ".бз"))) throw new CompilationException("Укажите для отладки исходники .ф или .бз");
        // Breakpoints are built before compiling, so a malformed position or condition fails
        // without a build; positions without a file refer to the first input.
        string[] commands = points.Select(point => Breakpoint(inputs[0], point.Position, point.Condition)).ToArray();

        string artifactTarget = windows ? "win64-obj" : "linux64-obj";
        var options = new BuildOptions(artifactTarget) { ReadFortImport = SourceFiles.ReadFortImport };
        var application = Compiler.Compile(inputs.Select(path => SourceFiles.Read(Path.GetFullPath(path))).ToArray(), options);
        var directory = Directory.CreateTempSubdirectory("baza-debug-");
        string executable = Path.Combine(directory.FullName, windows ? "program.exe" : "program");
        string appObject = Path.Combine(directory.FullName, windows ? "program.obj" : "program.o");
        string entryObject = Path.Combine(directory.FullName, "entry.o");
        string pdb = Path.Combine(directory.FullName, "program.pdb");
        try
        {
            // The application object is written first because both link command lines name it.
            SourceFiles.WriteArtifact(appObject, artifactTarget, application, true);
            string[] linkArguments;
            if (windows)
            {
                linkArguments = ["/nologo", "/nodefaultlib", "/incremental:no", "/debug", "/entry:baza", "/subsystem:console", "/out:" + executable, "/pdb:" + pdb, appObject];
            }
            else
            {
                // On Linux the linker needs _start as its entry, so this one-file program is
                // compiled separately and put before the application object.
                var entry = new List<Source> { new("вход-linux.бз", LinuxEntry) };
                SourceFiles.WriteArtifact(entryObject, artifactTarget, Compiler.Compile(entry, new BuildOptions(artifactTarget, 0, false)), true);
                linkArguments = ["-static", "-e", "_start", "-o", executable, entryObject, appObject];
            }
            if (Execute(linker, linkArguments) != 0) throw new CompilationException("Компоновщик не создал отладочную программу");

            var debuggerArguments = new List<string> { "--no-lldbinit", "--file", executable };
            // Each breakpoint becomes its own --one-line command and is applied after LLDB loads
            // the executable.
            foreach (string command in commands) { debuggerArguments.Add("--one-line"); debuggerArguments.Add(command); }
            // With --batch, LLDB exits after the script instead of staying interactive.
            if (scriptPath != null) { debuggerArguments.Add("--batch"); debuggerArguments.Add("--source"); debuggerArguments.Add(scriptPath); }
            return Execute(debugger, debuggerArguments);
        }
        finally
        {
            // Runs even when linking or LLDB fails, so no temporary build output is left behind.
            foreach (var file in directory.EnumerateFiles()) file.Delete();
            directory.Delete();
        }
    }

    /// <summary>Создаёт команду LLDB для `файл:строка` и опционального условия сравнения целого числа.</summary>
    static string Breakpoint(string primary, string position, string? condition)
    {
        // The last colon is used so that a Windows path such as C:\p\a.ф:7 splits into "C:\p\a.ф"
        // and "7".
        int colon = position.LastIndexOf(':');
        string file = colon < 0 ? primary : position[..colon];
        string line = colon < 0 ? position : position[(colon + 1)..];
        if (file.Length == 0 || file.Contains('\n') || file.Contains('\r') || !int.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out int lineNumber) || lineNumber < 1)
            throw new CompilationException("Ожидается номер строки или «файл:строка», получено «" + position + "»");
        string full = Path.GetFullPath(file);
        if (full.Contains('\n') || full.Contains('\r')) throw new CompilationException("Путь точки останова не может содержать перевод строки");
        // LLDB gets forward slashes on Windows, so backslash escaping below only matters on Linux
        // paths.
        if (OperatingSystem.IsWindows()) full = full.Replace('\\', '/');
        // Backslashes are doubled before quotes are escaped, which keeps each added quote escape
        // from being doubled again inside the quoted --file argument.
        string escaped = full.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
        string command = "breakpoint set --file \"" + escaped + "\" --line " + lineNumber.ToString(CultureInfo.InvariantCulture);
        if (condition == null) return command;

        // Accepts one identifier, one comparison and one integer with optional spaces; for example
        // "  x>= -5 " yields groups x, >=, -5 and becomes the condition "x >= -5LL".
        Match match = Regex.Match(condition, "\\A[ \\t]*([\\p{L}_][\\p{L}\\p{Nd}_]*)[ \\t]*(==|!=|<=|>=|<|>)[ \\t]*(-?[0-9]+)[ \\t]*\\z", RegexOptions.CultureInvariant);
        if (!match.Success) throw new CompilationException("Условие точки должно сравнивать имя с целым числом, например счёт == 2");
        if (!long.TryParse(match.Groups[3].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value)) throw new CompilationException("Число в условии точки выходит за диапазон 64 бит");
        // In C-style expressions 9223372036854775808LL overflows before it is negated, so the
        // minimum is written as a subtraction.
        string literal = value == long.MinValue ? "(-9223372036854775807LL - 1)" : value.ToString(CultureInfo.InvariantCulture) + "LL";
        return command + $" --condition \"{match.Groups[1].Value} {match.Groups[2].Value} {literal}\"";
    }

    /// <summary>Запускает программу с аргументами без shell-интерпретации и возвращает код завершения.</summary>
    static int Execute(string executable, IEnumerable<string> arguments)
    {
        // Without the shell and with ArgumentList, each argument reaches the program verbatim,
        // spaces and quotes included.
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить «" + executable + "»");
        process.WaitForExit();
        return process.ExitCode;
    }

}
