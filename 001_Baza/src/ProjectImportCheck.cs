/*
 * Reads a JSON plan naming an original program and one to seven variants, then validates the plan,
 * the commands, the input cases and the output encodings before anything runs. Variants given as a
 * .ф source are compiled first by BuildVariants, which also replaces their File entries in the
 * shared variants array. Each round runs every case for every variant in a rotating order, and
 * each run's exit code and hashed stdout and stderr are stored as samples. Measured samples are
 * compared with the original's sample for the same case and round, and any mismatch makes that
 * variant ineligible. Eligible variants are rated by weighted median time, and the result is
 * written as a JSON report.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Baza;

internal static class ProjectImportCheck
{
    /// <summary>
    /// Comments in the plan are allowed, but any JSON property without a matching record member
    /// fails deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private static readonly JsonSerializerOptions ReportOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private sealed record Plan(Command Original, Command[] Variants, Case[] Cases,
        int Repetitions = 5, int Warmups = 1, int TimeoutMs = 30000, bool NormalizeLineEndings = false);
    private sealed record Command(string? File = null, string? Name = null, string[]? Arguments = null,
        string? FortSource = null, string? Optimization = null, string? StdoutEncoding = null, string? StderrEncoding = null);
    private sealed record Case(string Name, string[]? Arguments = null, string? Input = null, string? InputFile = null,
        string? Directory = null, double Weight = 1);
    /// <summary>
    /// Holds the case with its working directory already resolved to a full path and its stdin
    /// already loaded as bytes.
    /// </summary>
    private sealed record PreparedCase(Case Spec, string Directory, byte[] Input);
    /// <summary>
    /// Stdout and Stderr hold SHA-256 hex digests from Digest, not the text itself.
    /// </summary>
    private sealed record Output(int ExitCode, string Stdout, string Stderr);
    /// <summary>
    /// Output and Milliseconds are both null when the build failed, the run timed out or the output
    /// would not decode; Error then gives the reason.
    /// </summary>
    private sealed record Sample(string Case, int Round, bool Warmup, string Program, Output? Output,
        double? Milliseconds, string? Error);
    private sealed record Difference(string Case, int Round, string Program, string Reason);
    private sealed record Rating(string? Name, string File, string[] Arguments, bool Eligible,
        double? WeightedMedianMs, string? FortSource, string? Optimization, string? StdoutEncoding, string? StderrEncoding);

    internal static int Run(string[] args)
    {
        // Exactly two arguments are accepted, the plan path and the report path. The async check
        // is then waited on synchronously.
        if (args is not [var file, var report]) throw new CompilationException(
            "Использование: baza-native сверить-перенос ПРОВЕРКА.json ОТЧЁТ.json");
        return Check(Path.GetFullPath(file), Path.GetFullPath(report)).GetAwaiter().GetResult();
    }

    private static async Task<int> Check(string file, string report)
    {
        Plan? plan;
        try { plan = JsonSerializer.Deserialize<Plan>(File.ReadAllText(file), ReadOptions); }
        catch (JsonException ex) { throw new CompilationException(ex.Message, file, ex.LineNumber is long l ? checked((int)l) + 1 : 0); }
        var root = Path.GetDirectoryName(file) ?? ".";
        if (plan is null || plan.Variants is null || plan.Cases is null || plan.Variants.Length is < 1 or > 7 || plan.Cases.Length is < 1 or > 100
            || plan.Repetitions is < 3 or > 101 || plan.Warmups is > 100 or < 0
            || plan.TimeoutMs is < 1 or > 600000) throw new CompilationException(
            "Проверьте число вариантов, случаев, повторений, прогревов и лимит времени.", file);
        // The original is prepended at index 0, so index 0 always means the original below. A
        // command must set exactly one of File or FortSource, and the original cannot be a source.
        // Optimization is only allowed on sources, as auto or none, and arguments may not be null
        // or contain NUL.
        var variants = plan.Variants.Prepend(plan.Original).Select((command, index) =>
        {
            if (command is null || command.File is null == (command.FortSource is null) || index == 0 && command.FortSource is not null
                || command.File is not null && (string.IsNullOrWhiteSpace(command.File) || command.Optimization is not null)
                || command.FortSource is not null && command.Optimization is not (null or "auto" or "none")
                || command.Arguments is { } arguments && arguments.Any(argument => argument is null || argument.Contains('\0')))
                throw new CompilationException("Команда должна содержать file или fortSource. Для исходника доступны auto и none.", file);
            if (command.File is { } path)
            {
                var full = Path.GetFullPath(path, root);
                // A value without a slash that does not exist relative to the plan folder is
                // passed on unchanged as a bare program name.
                var target = path.IndexOfAny(['/', '\\']) >= 0 || File.Exists(full) ? full : path;
                return command with { File = target, Name = command.Name ?? (index == 0 ? "оригинал" : Path.GetFileName(target)) };
            }
            var fort = Path.GetFullPath(command.FortSource!, root);
            if (Path.GetExtension(fort).ToLowerInvariant() is not ".ф" || !File.Exists(fort)) throw new CompilationException("Для fortSource укажите существующий файл .ф.", fort);
            var optimization = command.Optimization ?? "auto";
            // An unnamed source variant gets a name such as "prog.ф auto".
            return command with { FortSource = fort, Optimization = optimization, Name = command.Name ?? Path.GetFileName(fort) + " " + optimization };
        }).ToArray();
        var cases = plan.Cases.Select(spec =>
        {
            // Weight must be finite and in (0, 10000], and a case may give inline Input or an
            // InputFile but not both.
            if (spec is null || !double.IsFinite(spec.Weight) || spec.Weight is <= 0 or > 10000 || spec.Input is not null && spec.InputFile is not null
                || (spec.Arguments is { } arguments && arguments.Any(argument => argument is null || argument.Contains('\0')))) throw new CompilationException(
                "Проверьте аргументы входного случая, источник stdin и вес.", file);
            // Relative directories and input paths resolve against the folder containing the plan,
            // not the current directory.
            var directory = Path.GetFullPath(spec.Directory ?? root, root);
            if (!Directory.Exists(directory)) throw new CompilationException("Рабочий каталог не найден.", directory);
            var input = spec.InputFile is { } path ? ReadInput(Path.GetFullPath(path, root))
                : System.Text.Encoding.UTF8.GetBytes(spec.Input ?? "");
            // Inline input is limited to 8 MiB (8388608 bytes) after UTF-8 encoding, matching the
            // file limit in ReadInput.
            if (input.Length > 8 * 1024 * 1024) throw new CompilationException("Размер stdin превышает 8 МиБ.", file);
            return new PreparedCase(spec, directory, input);
        }).ToArray();
        // Samples are matched to programs and cases by name later on, so duplicate names would mix
        // their results.
        if (!Unique(variants.Select(c => c.Name!)) || !Unique(cases.Select(c => c.Spec.Name))) throw new CompilationException(
            "Имена случаев и программ должны быть уникальны.", file);
        // Encodings are resolved before building, so an unknown encoding name fails before any
        // compiler work is done.
        var encodings = variants.Select(c => (Stdout: ReadEncoding(c.StdoutEncoding, file), Stderr: ReadEncoding(c.StderrEncoding, file))).ToArray();
        // After this call, built source variants point at their executables through File, and
        // failures holds a message at each index whose build failed.
        var failures = await BuildVariants(variants, report);
        var timeout = TimeSpan.FromMilliseconds(plan.TimeoutMs);
        var samples = new List<Sample>();
        // Warmup rounds come first. For example, Warmups 1 and Repetitions 5 give rounds 0 to 5,
        // and only round 0 is a warmup.
        for (var round = 0; round < plan.Warmups + plan.Repetitions; round++)
        {
            var warmup = round < plan.Warmups;
            foreach (var test in cases)
                for (var step = 0; step < variants.Length; step++)
                {
                    // The starting variant shifts by one each round. With three variants, round 1
                    // runs them as 1, 2, 0.
                    var index = (round + step) % variants.Length;
                    var command = variants[index];
                    // A variant whose build failed gets a sample carrying the build message for
                    // every case and round, without running.
                    if (failures[index] is { } failure)
                    {
                        samples.Add(new(test.Spec.Name, round, warmup, command.Name!, null, null, failure));
                        continue;
                    }
                    var result = await ImportProcess.Run(command.File!, [.. command.Arguments ?? [], .. test.Spec.Arguments ?? []],
                        test.Directory, test.Input, timeout, timeoutAsResult: true);
                    Output? output;
                    // Output that does not decode in its declared encoding is recorded as a failed run.
                    try
                    {
                        output = result.TimedOut ? null : new Output(result.ExitCode,
                            Digest(result.Output, encodings[index].Stdout, plan.NormalizeLineEndings),
                            Digest(result.Errors, encodings[index].Stderr, plan.NormalizeLineEndings));
                    }
                    catch (System.Text.DecoderFallbackException) { output = null; }
                    // Elapsed time is kept to three decimal places and only when there is an
                    // output to compare.
                    samples.Add(new(test.Spec.Name, round, warmup, command.Name!, output,
                        output is null ? null : Math.Round(result.Elapsed.TotalMilliseconds, 3),
                        result.TimedOut ? "больше лимита" : output is null ? "вывод не в объявленной кодировке" : null));
                }
        }
        var differences = new List<Difference>();
        var eligible = Enumerable.Repeat(true, variants.Length).ToArray();
        // Each mismatch both clears the variant's eligibility and adds an entry to the report.
        void Mismatch(int index, Sample sample, string reason)
        {
            eligible[index] = false;
            differences.Add(new(sample.Case, sample.Round, sample.Program, reason));
        }
        foreach (var sample in samples)
        {
            // Warmup samples are never compared or timed.
            if (sample.Warmup) continue;
            var index = Array.FindIndex(variants, c => c.Name == sample.Program);
            // A missing output also disqualifies the original itself, not only the variants.
            if (sample.Output is null) Mismatch(index, sample, sample.Error ?? "результат не найден");
            else if (index != 0
                && samples.Find(s => !s.Warmup && s.Case == sample.Case && s.Round == sample.Round && s.Program == variants[0].Name) is { } original
                && DifferenceFrom(original.Output!, sample.Output) is { Length: > 0 } reason)
                Mismatch(index, sample, "вывод отличается: " + reason);
        }
        // The score is the weighted sum of per-case medians. For weights 1 and 2 with medians 10
        // ms and 4 ms, it is 10 + 8 = 18 ms. Being eligible means every measured sample has a
        // time, so the non-null assertion holds.
        var ratings = variants.Select((command, i) => new Rating(command.Name, command.File!, command.Arguments ?? [], eligible[i],
            eligible[i] ? cases.Sum(test =>
                test.Spec.Weight * Median(samples.Where(s => s.Program == command.Name && s.Case == test.Spec.Name && !s.Warmup).Select(s => s.Milliseconds!.Value))) : null,
                command.FortSource, command.Optimization, command.StdoutEncoding, command.StderrEncoding)).ToArray();
        // The original takes part too, so it can be recommended. On equal scores MinBy keeps the
        // earlier entry.
        var fastest = ratings.Where(r => r.Eligible).MinBy(r => r.WeightedMedianMs);
        var notes = new[]
        {
            plan.Repetitions < 30 ? "Повторений меньше 30: это только предварительная разведка." : "",
            differences.Count == 0 ? "" : "Есть расхождения по коду, stdout или stderr.",
            fastest is null ? "Рекомендация не сформирована: нет допустимого варианта." : ""
        }.Where(s => s.Length is not 0);
        var execution = string.Join(" ", notes);
        File.WriteAllText(report, JsonSerializer.Serialize(new
        {
            mode = "наблюдение", execution, recommended = fastest?.Name, differences, ratings, samples
        }, ReportOptions));
        Console.Error.WriteLine(execution.Length == 0 ? CliLanguage.Diagnostic("Сверка перенесена.") : string.Join(" ", notes.Select(CliLanguage.Diagnostic)));
        // Success requires both no differences and at least one eligible variant.
        return differences.Count == 0 && fastest is not null ? 0 : 1;
    }
    /// <summary>
    /// Returns a message array with the same indexes as commands, null where nothing failed. It
    /// rewrites entries of the caller's array in place. Index 0 is skipped because the original can
    /// never be a source.
    /// </summary>
    private static async Task<string[]> BuildVariants(Command[] commands, string report)
    {
        var failures = new string[commands.Length];
        // Without source variants, no compiler, platform or build directory is needed.
        if (commands.All(c => c.FortSource is null)) return failures;
        var win = OperatingSystem.IsWindows();
        if (!win && !OperatingSystem.IsLinux()) throw new CompilationException("Автоматическая сборка вариантов доступна на Windows и Linux x64.");
        var compiler = Path.Combine(AppContext.BaseDirectory, win ? "baza-native.exe" : "baza-native");
        if (!File.Exists(compiler)) throw new CompilationException("Рядом с утилитой нужен baza-native.");
        // The builds go in a new folder named after the report, and an existing path is refused so
        // earlier builds are never overwritten.
        var directory = report + ".builds";
        if (Directory.Exists(directory) || File.Exists(directory)) throw new CompilationException("Путь для сборок уже существует. Выберите новый путь отчёта.", directory);
        Directory.CreateDirectory(directory);
        for (var index = 1; index < commands.Length; index++)
        {
            var c = commands[index];
            if (c.FortSource is not { } fort) continue;
            // File is set before building, so it points at the intended target even if the build
            // fails.
            var target = Path.Combine(directory, "variant-" + index + (win ? ".exe" : ""));
            commands[index] = c with { File = target };
            var arguments = new List<string> { "-target", win ? "win64" : "linux64", "-o", target };
            if (c.Optimization is "none") arguments.Add("--без-оптимизации-циклов");
            arguments.Add(fort);
            try
            {
                // The compiler runs in the source's folder with empty stdin and a two-minute
                // limit.
                var build = await ImportProcess.Run(compiler, arguments, Path.GetDirectoryName(fort), [], TimeSpan.FromMinutes(2));
                // Stderr is preferred for the message, with stdout used when stderr is empty.
                if (build.ExitCode is not 0) failures[index] = "Сборка: " + System.Text.Encoding.UTF8.GetString(build.Errors.Length is not 0 ? build.Errors : build.Output).Trim();
            }
            catch (Exception ex) when (ex is CompilationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { failures[index] = ex.Message; }
        }
        return failures;
    }
    private static byte[] ReadInput(string path)
    {
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new CompilationException("Размер файла stdin превышает 8 МиБ.", path);
        return File.ReadAllBytes(path);
    }
    private static bool Unique(IEnumerable<string> names)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Ordinal comparison treats names differing only in case as distinct, and a blank name
        // fails like a duplicate.
        return names.All(name => !string.IsNullOrWhiteSpace(name) && seen.Add(name));
    }
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.Order().ToArray();
        // For an even count the two middle values are averaged: [3, 5, 8, 9] gives 6.5. For an odd
        // count both indexes meet, so [3, 5, 8] gives 5.
        return (ordered[(ordered.Length - 1) / 2] + ordered[ordered.Length / 2]) / 2;
    }
    private static System.Text.Encoding? ReadEncoding(string? name, string file)
    {
        if (name is null) return null;
        // Code pages such as windows-1251 and cp866 resolve only once their provider is registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Exception fallbacks make undecodable bytes throw DecoderFallbackException, which Check
        // records as an output in the wrong encoding.
        try { return System.Text.Encoding.GetEncoding(name, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback); }
        catch (ArgumentException) { throw new CompilationException("Неизвестная кодировка вывода «" + name + "».", file); }
    }
    private static string Digest(byte[] bytes, System.Text.Encoding? encoding, bool normalize)
    {
        // Decoded text is re-encoded as UTF-8, so the same text from programs with different
        // declared encodings hashes the same.
        if (encoding is not null) bytes = System.Text.Encoding.UTF8.GetBytes(encoding.GetString(bytes));
        if (!normalize) return Convert.ToHexString(SHA256.HashData(bytes));
        var output = 0;
        for (var index = 0; index < bytes.Length; index++)
            if (!(bytes[index] is 13 && index + 1 < bytes.Length && bytes[index + 1] is 10)) bytes[output++] = bytes[index];
        return Convert.ToHexString(SHA256.HashData(bytes.AsSpan(0, output)));
    }
    /// <summary>
    /// Names each part that differs, joined by commas, and returns an empty string when all three
    /// match.
    /// </summary>
    private static string DifferenceFrom(Output original, Output candidate) =>
        original is null || candidate is null ? "Нет сопоставимых выводов." : string.Join(", ",
            new[] { original.ExitCode != candidate.ExitCode ? "код завершения" : "",
                original.Stdout != candidate.Stdout ? "stdout" : "",
                original.Stderr != candidate.Stderr ? "stderr" : "" }.Where(s => s.Length > 0));
}
