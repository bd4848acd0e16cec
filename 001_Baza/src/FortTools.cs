/*
 * Command-line helpers around FortReferenceCatalog and the native compiler binary that sits beside
 * this tool. Run dispatches on the first argument to one of four tasks: listing every reference
 * card as tab-separated lines, searching cards with an optional owner filter and JSON output,
 * locating a symbol, or compiling example programs and comparing their output. A command given
 * --проект is forwarded unchanged to the native compiler process, and so is a symbol lookup
 * whenever that binary exists; the tool then returns the process's exit code. English, read from
 * BAZA_LANG on each access, chooses the catalog language and search messages. OutputJson is shared
 * by every JSON read and write.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Baza;

/// <summary>Разгружает чрезмерно неоднородный справочник «Форта» по типам его записей.</summary>
internal static class FortTools {
    /// <summary>
    /// One case from проверки.json, holding a name, source paths relative to the examples
    /// directory, and the expected output lines.
    /// </summary>
    private sealed record Example(string Name, string[] Sources, string[] Output);

    /// <summary>
    /// Re-read on every use. Only the exact value en switches to English.
    /// </summary>
    private static bool English => Environment.GetEnvironmentVariable("BAZA_LANG") == "en";

    /// <summary>
    /// Every first argument not listed here goes to Syntax, which raises a usage error for
    /// arguments it cannot parse.
    /// </summary>
    internal static int Run(string[] args) => args[0] switch {
        "--символ" => Symbol(args),
        "--проверить-примеры" => CheckExamples(args),
        "--разделы-синтаксиса" => Sections(args),
        _ => Syntax(args)
    };

    private static int Sections(string[] args) {
        if (args.Length != 1)
            throw new CompilationException("Команда --разделы-синтаксиса не принимает аргументы");
        // Prints one line per card with fields joined by tabs. Newlines in examples become ↵ so
        // each card stays on one line, and null Targets print as empty. Path labels add a trailing
        // column only when present.
        foreach (FortReferenceCard card in FortReferenceCatalog.GetCards(English))
            Console.WriteLine(string.Join('\t', card.Name, card.Signature, card.Description,
                                  card.Example.Replace("\n", "↵"), string.Join('/', card.Path),
                                  card.Failure, string.Join(", ", card.Targets ?? Array.Empty<string>())) +
                              (card.PathLabels is { } labels ? "\t" + string.Join('|', labels) : ""));
        return 0;
    }

    private static int Syntax(string[] args) {
        if (args.Length > 1 && args[1] == "--проект")
            return WithNativeCompiler(args);
        bool json = args[0] == "--синтаксис-json";
        string query = "";
        string? owner = null;
        // --json may appear anywhere. --тип is taken once and needs a following value, which
        // OwnerName converts. The first argument not starting with a dash is the query. Anything
        // else, such as a second query or a second --тип, is a usage error.
        for (int index = 1; index < args.Length; index++)
            if (args[index] == "--json")
                json = true;
            else if (args[index] == "--тип" && index + 1 < args.Length && owner == null)
                owner = FortReferenceCatalog.OwnerName(args[++index]);
            else if (query.Length == 0 && !args[index].StartsWith('-'))
                query = args[index].Trim();
            else
                throw new CompilationException("Использование: --синтаксис [ЗАПРОС] [--тип ТИП] [--json]");
        if (query.Length > 256)
            throw new CompilationException("Запрос не должен превышать 256 символов");
        IReadOnlyList<FortReferenceCard> cards = FortReferenceCatalog.GetCards(English);
        // With a type filter, cards owned by коллекция also count for массив, фиксМассив and
        // таблица_значений.
        IReadOnlyList<FortReferenceCard> searchable = owner == null
            ? cards
            : cards.Where(card => card.Owner == owner || (card.Owner == "коллекция"
                && owner is "массив" or "фиксМассив" or "таблица_значений")).ToArray();
        // OrderByDescending is stable, so cards of the requested type move to the front while ties
        // keep Search's order.
        FortReferenceCard[] results = FortReferenceCatalog.Search(searchable, query)
            .OrderByDescending(card => owner != null && card.Owner == owner).ToArray();
        // Suggestions are computed only when nothing matched.
        string[] suggestions = results.Length == 0 ? Suggestions(query, searchable) : [];
        if (json)
            Console.WriteLine(
                JsonSerializer.Serialize(new { query, matches = results, suggestions }, OutputJson));
        else if (results.Length == 0) {
            Console.Error.WriteLine(
                English ? $"No reference entries match “{query}”." : $"В справочнике нет совпадений для «{query}».");
            if (suggestions.Length != 0)
                Console.Error.WriteLine((English ? "Similar names: " : "Похожие имена: ") + string.Join(", ", suggestions));
        } else
            foreach (FortReferenceCard card in results)
                Console.WriteLine(
                    $"{card.Name}\t{card.Signature}\t{card.Description}\t{card.Example.Replace("\n", "↵")}");
        // Returns 1 when nothing matched, in JSON mode too.
        return results.Length == 0 ? 1 : 0;
    }

    private static string[] Suggestions(string query, IEnumerable<FortReferenceCard> cards) {
        // Only the part after the last dot is compared, upper-cased. For example, a query a.Bcd
        // becomes BCD.
        query = query[(query.LastIndexOf('.') + 1)..].ToUpperInvariant();
        // The allowed distance is a third of the query length, clamped to 1..4: a 2-letter query
        // allows 1 edit, 9 letters allow 3, and 15 allow 4. The result is at most three names,
        // nearest first, with ties ordered by name.
        return cards.Select(card => card.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => (name, Distance: Distance(query, name.ToUpperInvariant())))
            .Where(item => item.Distance <= Math.Max(1, Math.Min(4, query.Length / 3)))
            .OrderBy(item => item.Distance).ThenBy(item => item.name, StringComparer.Ordinal)
            .Take(3).Select(item => item.name).ToArray();
    }

    /// <summary>
    /// Edit distance in which insertion, deletion, substitution and swapping adjacent characters
    /// each cost 1. grid[a, b] is the distance between the first a characters of left and the first
    /// b of right.
    /// </summary>
    private static int Distance(string left, string right) {
        int[,] grid = new int[left.Length + 1, right.Length + 1];
        // The loop bodies are empty. These fill the base column and row: turning a prefix into the
        // empty string costs its length.
        for (int a = 0; a <= left.Length; grid[a, 0] = a++) { }
        for (int b = 0; b <= right.Length; grid[0, b] = b++) { }
        for (int a = 1; a <= left.Length; a++)
            for (int b = 1; b <= right.Length; b++) {
                grid[a, b] = Math.Min(
                    Math.Min(grid[a - 1, b] + 1, grid[a, b - 1] + 1),
                    grid[a - 1, b - 1] + (left[a - 1] == right[b - 1] ? 0 : 1));
                // The swap rule makes AB against BA cost 1 instead of the 2 that two substitutions
                // would give.
                if (a > 1 && b > 1 && left[a - 1] == right[b - 2] && left[a - 2] == right[b - 1])
                    grid[a, b] = Math.Min(grid[a, b], grid[a - 2, b - 2] + 1);
            }
        return grid[left.Length, right.Length];
    }

    /// <summary>Возвращает объявление и позиции использований символа в синтаксическом дереве.</summary>
    private static int Symbol(string[] args) {
        if (args.Length > 1 && args[1] == "--проект")
            return WithNativeCompiler(args);
        // After the command come the target, a 1-based line and column, and at least one source
        // file. The position refers to the first file.
        if (args.Length < 5 || !int.TryParse(args[2], out int line) || line < 1
            || !int.TryParse(args[3], out int column) || column < 1)
            throw new CompilationException("Использование: --символ ЦЕЛЬ СТРОКА СТОЛБЕЦ ФАЙЛ.ф [ДРУГИЕ.ф ...]");
        // The native compiler is preferred whenever its binary exists; only without it does the
        // in-process FortCompiler run.
        if (File.Exists(NativeCompilerPath()))
            return WithNativeCompiler(args);
        Source[] sources = args.Skip(4).Select(path => SourceFiles.Read(Path.GetFullPath(path))).ToArray();
        var point = new FortSourcePoint(sources[0].Name, line, column);
        FortSymbolInfo? symbol = FortCompiler.FindSymbol(sources, args[1], point);
        Console.WriteLine(JsonSerializer.Serialize(new { symbol }, OutputJson));
        // The JSON is printed even when no symbol is found, with symbol set to null and exit code
        // 1.
        return symbol == null ? 1 : 0;
    }

    /// <summary>
    /// Passes every original argument, including the command, to the native compiler through
    /// ArgumentList, so no quoting is needed. Output is not redirected, so the child writes
    /// straight to this console, and the tool waits for it to exit.
    /// </summary>
    private static int WithNativeCompiler(string[] args) {
        string compiler = NativeCompilerPath();
        if (!File.Exists(compiler))
            throw new CompilationException("Рядом с утилитой требуется нативный компилятор «Форта».");
        var start = new System.Diagnostics.ProcessStartInfo(compiler) {
            UseShellExecute = false
        };
        foreach (string argument in args)
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start) ??
                            throw new IOException($"Не удалось запустить «{compiler}»");
        process.WaitForExit();
        return process.ExitCode;
    }

    private static string NativeCompilerPath() =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "baza-native.exe" : "baza-native");

    /// <summary>
    /// Names are camelCase, and the encoder leaves Basic Latin and Cyrillic unescaped so Russian
    /// text stays readable. Examples are read with the same options, so their JSON keys are
    /// expected in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJson = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic)
    };

    /// <summary>Проверяет два учебных файла распространённым компилятором на всех поддерживаемых целях.</summary>
    private static int CheckExamples(string[] args) {
        if (args.Length > 2)
            throw new CompilationException("Использование: --проверить-примеры [КАТАЛОГ]");
        string examplePath = args.Length == 2 ? Path.GetFullPath(args[1])
            : Path.Combine(AppContext.BaseDirectory, "форт", "курс", "примеры", "проверка-агента");
        Example[] examples = JsonSerializer.Deserialize<Example[]>(
            File.ReadAllText(Path.Combine(examplePath, "проверки.json")), OutputJson) ??
            throw new CompilationException("Проверочные сценарии отсутствуют");
        bool windows = OperatingSystem.IsWindows();
        string target = windows ? "win64" : "linux64";
        string compiler = NativeCompilerPath();
        // A fresh temporary directory holds the compiled program. The finally block deletes it
        // with its contents even when a case fails.
        var scratch = Directory.CreateTempSubdirectory("fort-check-");
        try {
            foreach (Example example in examples) {
                string executable = Path.Combine(scratch.FullName, "пример" + (windows ? ".exe" : ""));
                // Each case compiles to the same executable path with --заменить. A compile error
                // throws from Execute and stops the run.
                Execute(compiler, ["-target", target, "--заменить", "-o", executable,
                    ..example.Sources.Select(path => Path.Combine(examplePath, path))]);
                // Line endings are normalised to \n and trailing newlines dropped before
                // splitting, so output is compared line by line with exact ordinal equality.
                string[] actual = Execute(executable, []).ReplaceLineEndings("\n").TrimEnd('\n').Split('\n');
                if (!actual.SequenceEqual(example.Output, StringComparer.Ordinal))
                    throw new CompilationException(
                        $"«{example.Name}» вывел «{string.Join(" / ", actual)}». " +
                        $"Ожидалось «{string.Join(" / ", example.Output)}»");
                Console.WriteLine(example.Name + " — OK");
            }
        } finally { scratch.Delete(true); }
        return 0;
    }

    private static string Execute(string executable, string[] arguments) {
        var start = new System.Diagnostics.ProcessStartInfo(executable) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start) ??
                            throw new IOException($"Не удалось запустить «{executable}»");
        // Both pipes are drained concurrently before waiting, so a child that fills one pipe
        // cannot stall while this process waits for it to exit.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        // A non-zero exit code becomes an error that includes the collected standard error text.
        if (process.ExitCode != 0)
            throw new CompilationException($"«{executable}» завершился с кодом {process.ExitCode}. {error.GetAwaiter().GetResult()}");
        return output.GetAwaiter().GetResult();
    }
}
