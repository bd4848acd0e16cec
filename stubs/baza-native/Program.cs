// Stand-in for baza-native, the product's native Fort compiler, which cannot be had here. It accepts
// the command forms that the project's own code sends (NativeProject, NativeStudioCompiler,
// FortTools, ProjectImportCheck, ProtectedProject) and hands the work to the project's own classes:
// Compiler, Listing, SourceDebugger, FortTools. It is not the product's compiler.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Baza;

internal static class NativeStandIn
{
    private static int Main(string[] args)
    {
        bool json = args.Length > 0 && args[0] == "--диагностика-json";
        if (json) args = args[1..];
        try
        {
            return args switch
            {
                ["--version"] => Version(),
                ["проект", var manifest, var target, .. var rest] => Project(manifest, target, rest),
                ["запустить", .. var rest] => Prepare(rest),
                ["отладить", .. var rest] => SourceDebugger.Run(rest),
                ["--символ", .. var rest] => Symbol(rest is ["--проект", .. var project] ? project : rest),
                // FortTools forwards only the --проект forms; without it, it answers in process.
                [var word, "--проект", .. var rest] when word.StartsWith("--синтаксис", StringComparison.Ordinal) => FortTools.Run([word, .. rest]),
                ["--дополнить", var target, var line, var column, var path] => Complete(target, line, column, path),
                ["форма", var project, var output, var runtime, var forms, var source] => Form(project, output, runtime, forms, source),
                // The form named in ПЕРЕНОС.md of an imported WPF project, with the runtime and forms library beside this program.
                ["форма", var form, "-o", var output] => Form(form, output, Path.Combine(AppContext.BaseDirectory, "ядро-win64.бз"), Path.Combine(AppContext.BaseDirectory, "fort_forms.dll"), form),
                ["сверить-перенос", .. var rest] => ProjectImportCheck.Run(rest),
                _ => Compile(args)
            };
        }
        catch (Exception error) when (Program.Refused(error))
        {
            CompilationException problem = error as CompilationException ?? new(error.Message);
            string message = CliLanguage.Diagnostic(problem.Message);
            Console.Error.WriteLine(json
                ? JsonSerializer.Serialize(new { message, file = problem.SourceName, line = problem.Line, column = problem.Column },
                    new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
                : problem.SourceName is null ? message : $"{problem.SourceName}:{problem.Line}:{problem.Column}: {message}");
            return 1;
        }
    }

    private static int Version()
    {
        Console.WriteLine("baza-native (заместитель) " + typeof(Compiler).Assembly.GetName().Version);
        return 0;
    }

    /// <summary>проект MANIFEST TARGET [--выход OUT]: the sources of форт.проект built for the target with the built-in runtime.</summary>
    private static int Project(string manifest, string target, string[] rest)
    {
        if (rest is not ([] or ["--выход", _]))
            throw new CompilationException("Использование: baza-native проект форт.проект ЦЕЛЬ [--выход ФАЙЛ]");
        string path = Path.GetFullPath(manifest), directory = Path.GetDirectoryName(path)!;
        using JsonDocument document = ReadJson(path);
        JsonElement root = document.RootElement;
        string[] sources = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("исходники", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => Path.GetFullPath(item.GetString() ?? "", directory)).ToArray()
            : throw new CompilationException("В проекте требуется поле «исходники»", path);
        string? output = rest.Length == 2 ? rest[1]
            : root.TryGetProperty("цели", out JsonElement targets) && targets.ValueKind == JsonValueKind.Object && targets.TryGetProperty(target, out JsonElement selected)
              && selected.ValueKind == JsonValueKind.Object && selected.TryGetProperty("выход", out JsonElement exit) ? exit.GetString() : null;
        if (string.IsNullOrEmpty(output)) throw new CompilationException($"В проекте не указан выход цели «{target}»", path);
        output = Path.GetFullPath(output, directory);
        byte[] image = Compiler.Compile(sources.Select(SourceFiles.Read).ToArray(), Options(target));
        SourceFiles.WriteArtifact(output, target, image, true);
        Console.WriteLine(output);
        return 0;
    }

    /// <summary>запустить --подготовить DIR --имя-исходника NAME INPUT: DIR/программа.exe for this machine.</summary>
    private static int Prepare(string[] args)
    {
        if (args is not ["--подготовить", var directory, "--имя-исходника", var name, var input])
            throw new CompilationException("Использование: baza-native запустить --подготовить КАТАЛОГ --имя-исходника ИМЯ ИСХОДНИК");
        string target = OperatingSystem.IsWindows() ? "win64" : "linux64";
        byte[] image = Compiler.Compile([new Source(name, SourceFiles.Read(input).Text)], Options(target));
        SourceFiles.WriteArtifact(Path.Combine(directory, "программа.exe"), target, image, true);
        return 0;
    }

    /// <summary>-target T -o OUT [--имя-исходника NAME] [--заменить] [--без-оптимизации-циклов] [--листинг L [--строки A-B]] SOURCES...</summary>
    private static int Compile(string[] args)
    {
        string? target = null, output = null, name = null, listing = null, lines = null;
        bool replace = false;
        var inputs = new List<string>();
        for (int index = 0; index < args.Length; ++index)
        {
            string Value() => ++index < args.Length ? args[index] : throw new CompilationException($"Укажите значение «{args[index - 1]}»");
            switch (args[index])
            {
                case "-target": target = Value(); break;
                case "-o": output = Value(); break;
                case "--имя-исходника": name = Value(); break;
                case "--листинг": listing = Value(); break;
                case "--строки": lines = Value(); break;
                case "--заменить": replace = true; break;
                // The stand-in does not optimise loops, so there is nothing to switch off.
                case "--без-оптимизации-циклов": break;
                case var option when option.StartsWith('-'): throw new CompilationException($"Неизвестный параметр «{option}»");
                default: inputs.Add(args[index]); break;
            }
        }
        if (target is null || output is null || inputs.Count == 0 || name is not null && inputs.Count != 1 || lines is not null && listing is null)
            throw new CompilationException("Использование: baza-native -target ЦЕЛЬ -o ВЫХОД [--имя-исходника ИМЯ] [--заменить] [--листинг ФАЙЛ [--строки A-B]] ИСХОДНИКИ...");
        if (File.Exists(output) && !replace) throw new CompilationException($"Файл «{output}» уже существует. Укажите --заменить");
        Source[] sources = inputs.Select(path => SourceFiles.Read(Path.GetFullPath(path))).ToArray();
        if (name is not null) sources[0] = sources[0] with { Name = name };
        var (image, rows) = Compiler.CompileWithListing(sources, Options(target));
        if (listing is not null)
        {
            IEnumerable<ListingRow> shown = rows.Where(row => row.Source == sources[0].Name);
            if (lines is not null)
            {
                string[] range = lines.Split('-');
                if (range.Length != 2 || !int.TryParse(range[0], out int first) || !int.TryParse(range[1], out int last) || first < 1 || last < first)
                    throw new CompilationException($"Ожидается диапазон строк A-B, получено «{lines}»");
                shown = shown.Where(row => row.Line >= first && row.Line <= last);
            }
            SourceFiles.Save(listing, Listing.Format(shown, target), true);
        }
        SourceFiles.WriteArtifact(output, target, image, true);
        return 0;
    }

    /// <summary>--символ ЦЕЛЬ СТРОКА СТОЛБЕЦ ФАЙЛ.ф [ДРУГИЕ.ф ...], answered here: FortTools would hand it back to this program.</summary>
    private static int Symbol(string[] args)
    {
        if (args.Length < 4 || !int.TryParse(args[1], out int line) || line < 1 || !int.TryParse(args[2], out int column) || column < 1)
            throw new CompilationException("Использование: --символ ЦЕЛЬ СТРОКА СТОЛБЕЦ ФАЙЛ.ф [ДРУГИЕ.ф ...]");
        Source[] sources = args.Skip(3).Select(path => SourceFiles.Read(Path.GetFullPath(path))).ToArray();
        FortSymbolInfo? symbol = FortCompiler.FindSymbol(sources, args[0], new FortSourcePoint(sources[0].Name, line, column));
        Console.WriteLine(JsonSerializer.Serialize(new { symbol }, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.BasicLatin, System.Text.Unicode.UnicodeRanges.Cyrillic)
        }));
        return symbol is null ? 1 : 0;
    }

    /// <summary>--дополнить ЦЕЛЬ СТРОКА СТОЛБЕЦ ПУТЬ with the text on stdin: one tab-separated card a line.</summary>
    private static int Complete(string target, string line, string column, string path)
    {
        if (!int.TryParse(line, out int row) || !int.TryParse(column, out int place))
            throw new CompilationException("Использование: baza-native --дополнить ЦЕЛЬ СТРОКА СТОЛБЕЦ ПУТЬ");
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        string Field(string text) => text.Replace('\t', ' ').Replace("\r", "").Replace('\n', ' ');
        foreach (FortSyntaxCard card in FortCompiler.CompleteMembers(new Source(path, Console.In.ReadToEnd()), target, row, place))
            Console.WriteLine(string.Join("\t", Field(card.Name), Field(card.Signature), Field(card.Description), Field(card.Example)));
        return 0;
    }

    /// <summary>форма PROJECT OUTPUT RUNTIME FORMS SOURCE: the form's program, with the forms runtime copied beside it.</summary>
    private static int Form(string project, string output, string runtime, string forms, string source)
    {
        foreach (string required in new[] { runtime, forms })
            if (!File.Exists(required)) throw new CompilationException($"Не найден файл «{required}»");
        byte[] image = FortForms.Compile(source, FortForms.Open(project));
        SourceFiles.WriteArtifact(output, "win64", image, true);
        if (!FortForms.HasEmbeddedRuntime(image)) File.Copy(forms, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, Path.GetFileName(forms)), true);
        return 0;
    }

    private static BuildOptions Options(string target) => new(target) { ReadFortImport = SourceFiles.ReadFortImport };

    private static JsonDocument ReadJson(string path)
    {
        try { return JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException problem) { throw new CompilationException($"Некорректный JSON проекта: {problem.Message}", path, (int)(problem.LineNumber ?? 0) + 1, (int)(problem.BytePositionInLine ?? 0) + 1); }
    }
}
