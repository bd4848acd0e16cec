/*
 * Wraps the baza-native.exe command-line compiler for the Studio. It runs the compiler to read its
 * version, compile single sources, run them, build and run projects, offer member completion and
 * launch a debugger. Each call starts a separate process with BAZA_LANG set to the UI language
 * and, except for ReadVersion and Debug, flags like "--диагностика-json" so failures come back on
 * standard error as one JSON object, which ParseDiagnostic turns into a CompilationException. Run
 * paths build into a temp folder, then Execute starts the result and streams its output to a
 * caller callback. Cancellation goes through WaitForProcess, which kills the process tree before
 * rethrowing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Baza.Studio;

internal sealed class NativeStudioCompiler
{
    private readonly string directory;

    public NativeStudioCompiler(string directory)
    {
        this.directory = directory;
        // The forms compiler is given the same directory, so both look for baza-native.exe in one
        // place.
        Forms = new NativeFormsCompiler(this.directory);
    }

    public NativeFormsCompiler Forms { get; }

    public async Task<string> ReadVersion(CancellationToken cancellation)
    {
        ProcessStartInfo startInfo = new(Path.Combine(directory, "baza-native.exe"), "--version")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        startInfo.Environment["BAZA_LANG"] = UiLanguage.Code;
        using Process compiler = Process.Start(startInfo) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить компилятор"));
        // Reading starts before the wait so the child cannot block on a full output pipe.
        Task<string> output = compiler.StandardOutput.ReadToEndAsync(cancellation);
        await WaitForProcess(compiler, cancellation);
        if (compiler.ExitCode != 0)
        {
            throw new IOException(UiLanguage.Localize("Компилятор не сообщил версию"));
        }
        return (await output).Trim();
    }

    public void BuildProtected(ProtectedProject project, string target, string output)
    {
        project.BuildNative(Path.Combine(directory, "baza-native.exe"), target, output, UiLanguage.Code);
    }

    public async Task<int> RunSource(Source source, Action<string> append, CancellationToken cancellation)
    {
        string executable = Path.Combine(directory, "baza-native.exe");
        if (!File.Exists(executable))
        {
            throw new IOException(UiLanguage.Localize("Рядом с редактором отсутствует baza-native.exe"));
        }

        string displayName = Path.GetFullPath(source.Name);
        string workingDirectory = Path.GetDirectoryName(displayName)!;
        DirectoryInfo work = Directory.CreateTempSubdirectory("baza-studio-run-");
        // The temp copy keeps the source's extension, lower-cased, and the real full path is
        // passed separately with --имя-исходника so diagnostics can name it.
        string input = Path.Combine(work.FullName, "исходник" + Path.GetExtension(displayName).ToLowerInvariant());
        string output = Path.Combine(work.FullName, "запуск");
        try
        {
            // Written as UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(input, source.Text, new UTF8Encoding(false), cancellation);
            ProcessStartInfo startInfo = new(executable)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
            };
            startInfo.Environment["BAZA_LANG"] = UiLanguage.Code;
            // "--подготовить" makes the compiler fill the output folder; the program is then
            // expected at программа.exe inside it.
            foreach (string argument in new[] { "--диагностика-json", "запустить", "--подготовить", output, "--имя-исходника", displayName, input })
            {
                startInfo.ArgumentList.Add(argument);
            }

            cancellation.ThrowIfCancellationRequested();
            using (Process compiler = Process.Start(startInfo.WithArgumentList()) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить компилятор")))
            {
                // Standard error is drained while waiting so a long diagnostic cannot stall the
                // compiler; it is awaited on success too so the read finishes before the process
                // is disposed.
                Task<string> diagnostic = compiler.StandardError.ReadToEndAsync();
                await WaitForProcess(compiler, cancellation);
                if (compiler.ExitCode != 0)
                {
                    throw ParseDiagnostic((await diagnostic).Trim(), compiler.ExitCode, displayName, source.Name);
                }

                await diagnostic;
            }

            return await Execute(Path.Combine(output, "программа.exe"), workingDirectory, append, cancellation);
        }
        finally
        {
            // Recursive delete, since the prepared folder holds the built program and whatever
            // else the compiler wrote there.
            work.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Builds the project described by the manifest for the given target, running the compiler from
    /// the manifest's folder. "--выход" is added only when an output path is given. Throws
    /// CompilationException on a non-zero exit.
    /// </summary>
    public async Task BuildProject(string manifest, string target, CancellationToken cancellation,
        string? output = null)
    {
        ProcessStartInfo startInfo = new(Path.Combine(directory, "baza-native.exe"))
        {
            WorkingDirectory = Path.GetDirectoryName(manifest),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        startInfo.Environment["BAZA_LANG"] = UiLanguage.Code;
        foreach (string argument in new[] { "--диагностика-json", "проект", manifest, target })
        {
            startInfo.ArgumentList.Add(argument);
        }
        if (output is not null)
        {
            startInfo.ArgumentList.Add("--выход");
            startInfo.ArgumentList.Add(output);
        }

        cancellation.ThrowIfCancellationRequested();
        using Process compiler = Process.Start(startInfo.WithArgumentList()) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить компилятор"));
        Task<string> diagnostic = compiler.StandardError.ReadToEndAsync();
        await WaitForProcess(compiler, cancellation);
        // The full error text is awaited before the exit code is checked, so it is complete when
        // parsed.
        string errors = await diagnostic;
        if (compiler.ExitCode != 0)
        {
            throw ParseDiagnostic(errors.Trim(), compiler.ExitCode, manifest, manifest);
        }
    }

    /// <summary>
    /// Builds the project for win64 into a temp folder and runs it with the manifest's folder as
    /// working directory; the folder is removed afterwards, even on failure or cancellation.
    /// </summary>
    public async Task<int> RunProject(string manifest, Action<string> append, CancellationToken cancellation)
    {
        DirectoryInfo work = Directory.CreateTempSubdirectory("baza-project-run-");
        try
        {
            string program = Path.Combine(work.FullName, "программа.exe");
            await BuildProject(manifest, "win64", cancellation, program);
            return await Execute(program, Path.GetDirectoryName(manifest)!, append, cancellation);
        }
        finally
        {
            work.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Starts a built program and returns its exit code. Standard output and standard error are
    /// both forwarded to append as they arrive, possibly interleaved.
    /// </summary>
    private static async Task<int> Execute(string executable, string workingDirectory,
        Action<string> append, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        ProcessStartInfo runInfo = new(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        using Process program = Process.Start(runInfo) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить собранную программу"));
        // Input is closed at once, so a program that reads standard input sees end of input
        // instead of waiting.
        program.StandardInput.Close();
        Task streams = Task.WhenAll(
            ReadProgramOutput(program.StandardOutput, append, cancellation),
            ReadProgramOutput(program.StandardError, append, cancellation));
        try
        {
            await WaitForProcess(program, cancellation);
        }
        finally
        {
            // The readers are awaited even when waiting fails, so no output task outlives the
            // Process object.
            await streams;
        }
        return program.ExitCode;
    }

    /// <summary>
    /// Waits for exit; on cancellation it kills the whole process tree, waits for it to be gone,
    /// and rethrows the OperationCanceledException.
    /// </summary>
    private static async Task WaitForProcess(Process process, CancellationToken cancellation)
    {
        try
        {
            await process.WaitForExitAsync(cancellation);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Kill can fail when the process exits on its own just before the call; such
                // errors are ignored only if the process has in fact exited, and anything else
                // propagates.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when ((ex is InvalidOperationException or System.ComponentModel.Win32Exception) && process.HasExited)
            {
            }
            // Waits without a token so the caller does not continue, for example by deleting the
            // temp folder, while the process is still running.
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
    }

    private static async Task ReadProgramOutput(StreamReader reader, Action<string> append, CancellationToken cancellation)
    {
        // Text is forwarded in chunks of up to 4096 characters as soon as they are read, not line
        // by line, so one line can arrive split over two calls.
        char[] buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer, cancellation)) != 0)
        {
            append(new string(buffer, 0, read));
        }
    }

    /// <summary>
    /// Starts the compiler's "отладить" mode with an lldb.exe and the given breakpoints, and
    /// returns without waiting. The process keeps its own console because nothing is redirected;
    /// disposing the Process object at the end only releases the handle.
    /// </summary>
    public void Debug(string source, IReadOnlyList<(int Line, string? Condition)> points)
    {
        string executable = Path.Combine(directory, "baza-native.exe");
        if (!File.Exists(executable))
        {
            throw new IOException(UiLanguage.Localize("Рядом с редактором отсутствует baza-native.exe"));
        }
        // The editor's own folder is searched first, then each PATH entry with surrounding quotes
        // removed; the first folder that holds lldb.exe wins.
        string? lldb = new[] { directory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            .Select(folder => Path.Combine(folder.Trim('"'), "lldb.exe"))
            .FirstOrDefault(File.Exists);
        if (lldb is null)
        {
            throw new IOException(UiLanguage.Localize("Для отладки нужен lldb.exe в PATH или рядом с редактором"));
        }
        ProcessStartInfo info = new(executable)
        {
            WorkingDirectory = Path.GetDirectoryName(source)!,
            UseShellExecute = false,
        };
        info.Environment["BAZA_LANG"] = UiLanguage.Code;
        info.ArgumentList.Add("отладить");
        info.ArgumentList.Add("--отладчик");
        info.ArgumentList.Add(Path.GetFullPath(lldb));
        // Each breakpoint becomes "--точка N", followed by "--условие" and the condition when it
        // has one. For [(12, null), (30, "x>0")] this gives --точка 12 --точка 30 --условие x>0.
        foreach ((int line, string? condition) in points)
        {
            info.ArgumentList.Add("--точка");
            info.ArgumentList.Add(line.ToString(CultureInfo.InvariantCulture));
            if (condition is not null)
            {
                info.ArgumentList.Add("--условие");
                info.ArgumentList.Add(condition);
            }
        }
        info.ArgumentList.Add(source);
        using Process process = Process.Start(info.WithArgumentList()) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить отладчик"));
    }

    /// <summary>
    /// Asks the compiler for completions at a line and column. The current text is fed through
    /// standard input, and the full path only names the source.
    /// </summary>
    public async Task<IReadOnlyList<FortSyntaxCard>> CompleteMembers(Source source, string target, int line, int column)
    {
        string executable = Path.Combine(directory, "baza-native.exe");
        UTF8Encoding utf8 = new(false);
        ProcessStartInfo info = new(executable)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            StandardErrorEncoding = utf8,
        };
        info.Environment["BAZA_LANG"] = UiLanguage.Code;
        foreach (string argument in new[]
        {
            "--дополнить", target,
            line.ToString(CultureInfo.InvariantCulture), column.ToString(CultureInfo.InvariantCulture),
            Path.GetFullPath(source.Name),
        })
        {
            info.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(info.WithArgumentList()) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить нативный компилятор"));
        // Both output streams are read before the text is written, so the compiler cannot block on
        // a full pipe while the text is still being sent.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task diagnostic = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(source.Text);
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        await diagnostic;
        // A failed completion request yields an empty list instead of an exception.
        if (process.ExitCode != 0)
        {
            return [];
        }

        List<FortSyntaxCard> cards = [];
        foreach (string row in (await output).ReplaceLineEndings("\n").Split('\n'))
        {
            // Keeps only rows of exactly four tab-separated fields (name, signature, description,
            // example); blank trailing rows and other lines are skipped.
            if (row.Split('\t') is [string name, string signature, string description, string example])
            {
                cards.Add(new FortSyntaxCard(name, signature, description, example));
            }
        }
        return cards;
    }

    /// <summary>
    /// Compiles one source for a target and returns the binary. With inspect, it also returns the
    /// listing text, optionally limited to a line range; otherwise it returns an empty string.
    /// </summary>
    public (byte[] Binary, string Inspection) Compile(Source source, string target,
        bool inspect, (int Start, int End)? lines)
    {
        string executable = Path.Combine(directory, "baza-native.exe");
        if (!File.Exists(executable))
        {
            throw new IOException(UiLanguage.Localize("Рядом с редактором отсутствует baza-native.exe"));
        }

        string displayName = Path.GetFullPath(source.Name);
        DirectoryInfo work = Directory.CreateTempSubdirectory("baza-studio-compile-");
        string input = Path.Combine(work.FullName, "исходник" + Path.GetExtension(displayName));
        string output = Path.Combine(work.FullName, "результат.bin");
        string listing = Path.Combine(work.FullName, "результат.lst");
        try
        {
            File.WriteAllText(input, source.Text, new UTF8Encoding(false));
            ProcessStartInfo info = new(executable)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
            };
            info.Environment["BAZA_LANG"] = UiLanguage.Code;
            foreach (string argument in new[] { "--диагностика-json", "-target", target, "-o", output, "--имя-исходника", displayName, input })
            {
                info.ArgumentList.Add(argument);
            }

            if (inspect)
            {
                info.ArgumentList.Add("--листинг");
                info.ArgumentList.Add(listing);
                // The range is ignored unless inspect is set, and is passed as "start-end", so (5,
                // 9) becomes "5-9".
                if (lines is var (start, end))
                {
                    info.ArgumentList.Add("--строки");
                    info.ArgumentList.Add(FormattableString.Invariant($"{start}-{end}"));
                }
            }
            using Process compiler = Process.Start(info.WithArgumentList()) ?? throw new IOException(UiLanguage.Localize("Не удалось запустить нативный компилятор"));
            // Only standard error is redirected, so reading it fully before WaitForExit is enough
            // to avoid a stall.
            string diagnostic = compiler.StandardError.ReadToEnd().Trim();
            compiler.WaitForExit();
            if (compiler.ExitCode != 0)
            {
                throw ParseDiagnostic(diagnostic, compiler.ExitCode, displayName, source.Name);
            }

            return (File.ReadAllBytes(output), inspect ? File.ReadAllText(listing) : "");
        }
        finally
        {
            File.Delete(input);
            File.Delete(output);
            File.Delete(listing);
            work.Delete();
        }
    }

    /// <summary>
    /// Turns compiler error output into a CompilationException. Empty output gives a message with
    /// only the exit code, JSON output gives a message with file, line and column, and any other
    /// text becomes the message as it stands.
    /// </summary>
    internal static CompilationException ParseDiagnostic(string diagnostic, int exitCode,
        string displayName, string sourceName)
    {
        if (diagnostic.Length == 0)
        {
            return new CompilationException(
                UiLanguage.Localize($"Нативный компилятор завершился с кодом {exitCode}",
                    $"The native compiler exited with code {exitCode}."));
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(diagnostic);
            JsonElement root = document.RootElement;
            string message = root.GetProperty("message").GetString() ?? diagnostic;
            string? file = root.GetProperty("file").GetString();
            int line = Coordinate(root, "line");
            int column = Coordinate(root, "column");
            // A diagnostic about the full path that was passed to the compiler is reported under
            // the caller's source name; the comparison ignores case.
            if (string.Equals(file, displayName, StringComparison.OrdinalIgnoreCase))
            {
                file = sourceName;
            }
            return new CompilationException(message, file, line, column);
        }
        catch (JsonException)
        {
            return new CompilationException(diagnostic);
        }
    }

    /// <summary>
    /// Returns the property as an int when it is a number that fits in 32 bits; anything else, such
    /// as null or the string "12", gives 0.
    /// </summary>
    private static int Coordinate(JsonElement root, string name)
    {
        JsonElement property = root.GetProperty(name);
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out int value)
            ? value
            : 0;
    }
}
