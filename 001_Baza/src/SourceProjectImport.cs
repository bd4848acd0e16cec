/*
 * Converts a project folder in another language into a Форт project placed beside it, named after
 * the folder with "-Форт" appended. Run checks the arguments and the target path, takes the
 * language from the options or guesses it from the folder's contents, and hands off to the
 * matching per-language importer. The importers call WriteProject, which writes every output file
 * into a hidden staging folder in the same parent directory and then renames it to the target. The
 * target path is printed on success.
 */
namespace Baza;

using System.Text;

/// <summary>Переносит проекты на других языках в Форт-проект рядом с исходной папкой.</summary>
static class SourceProjectImport
{
    /// <summary>Определяет язык проекта или берёт его из параметров и выполняет перенос.</summary>
    internal static int Run(string[] args)
    {
        // Only one, three or five arguments fit: the folder, optionally followed by a language,
        // optionally followed by a tool.
        if (args is not ([_] or [_, "--язык" or "--language", _] or [_, "--язык" or "--language", _, "--инструмент" or "--tool", _])) throw new CompilationException("Использование: baza-native перенести ПАПКА [--язык ЯЗЫК [--инструмент ПУТЬ]]");
        var source = new DirectoryInfo(Path.GetFullPath(args[0]));
        if (!source.Exists || source.Parent is null) throw new CompilationException("Укажите существующую папку проекта с родительским каталогом.");
        // The target sits beside the source, so "/work/app" becomes "/work/app-Форт".
        string target = Path.Combine(source.Parent.FullName, source.Name + "-Форт");
        if (Directory.Exists(target) || File.Exists(target)) throw new CompilationException("Путь «" + target + "» уже занят. Переместите существующий результат.");
        // With three or five arguments the language is args[2]; otherwise detection decides.
        string language = args.Length > 1 ? args[2].ToLowerInvariant() : Detect(source);
        string? tool = args.Length == 5 ? args[4] : null;
        switch (language)
        {
            // C# and WPF accept no tool; if a tool is given for them, no case matches and the
            // default error is thrown.
            case "csharp" or "cs" or "c#" when tool is null: CSharpProjectImport.Convert(source, target); break;
            case "python" or "py": PythonProjectImport.Convert(source, target, tool); break;
            case "go": GoProjectImport.Convert(source, target, tool); break;
            // Only "c" selects C mode; "cpp" and "c++" pass true.
            case "c" or "cpp" or "c++": ClangProjectImport.Convert(source, target, language != "c", tool); break;
            case "wpf" or "xaml" when tool is null: WpfProjectImport.Convert(source, target); break;
            default: throw new CompilationException("Импорт для языка «" + language + "» пока недоступен.");
        }
        Console.WriteLine(target);
        return 0;
    }

    /// <summary>Определяет перенестимый язык по структуре проекта без выполнения сборки.</summary>
    static string Detect(DirectoryInfo source)
    {
        // The order of checks sets priority: a folder with WPF windows and a .csproj is treated as
        // WPF, and a folder where nothing matches falls back to C#.
        if (WpfProjectImport.Windows(source).Length > 0) return "wpf";
        if (source.GetFiles("*.csproj").Length > 0 || source.GetFiles("*.sln*").Length > 0) return "csharp";
        if (File.Exists(Path.Combine(source.FullName, "go.mod")) || source.GetFiles("*.go").Length > 0) return "go";
        if (ClangProjectImport.Files(source, true).Length > 0) return "cpp";
        if (ClangProjectImport.Files(source, false).Length > 0) return "c";
        return source.GetFiles("*.py").Length > 0 ? "python" : "csharp";
    }

    /// <summary>Атомарно заполняет временный каталог и переименовывает его в проект с представлениями.</summary>
    internal static void WriteProject(
        DirectoryInfo source,
        string target,
        string language,
        string code,
        IEnumerable<string> sources,
        IReadOnlyList<string> optimizations,
        FortForm? form = null)
    {
        // Staging in the same parent lets the final Directory.Move act as a single rename, so a
        // partly written target never appears.
        string staging = Path.Combine(source.Parent!.FullName, ".форт-импорт-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The last entry is always the report file, so produced[^1] names it in both layouts.
        string[] produced = form is null ? ["главный.ф", "форт.проект", "ПЕРЕНОС.md"] : ["главная.форма", "ПЕРЕНОС.md"];
        try
        {
            if (form is not null) FortForms.Save(Path.Combine(staging, produced[0]), form);
            else
            {
                File.WriteAllText(Path.Combine(staging, produced[0]), code, Utf8);
                File.WriteAllText(Path.Combine(staging, produced[1]), """
                {
                  "исходники": ["главный.ф"],
                  "цели": {
                    "win64": { "ядро": "встроенное", "выход": "win/программа.exe" },
                    "linux64": { "ядро": "встроенное", "выход": "linux/программа" }
                  }
                }
                """, Utf8);
            }
            // The report lists the source files, adds a section on transformations only when there
            // are some, and gives form-specific or code-specific build hints.
            File.WriteAllText(Path.Combine(staging, produced[^1]), "# Перенос проекта с " + language + "\n\n" + "Исходники проекта\n\n" + string.Join('\n', sources.Select(path => "- " + path)) + (optimizations.Count > 0 ? "\n\nПреобразования при переносе\n\n" + string.Join('\n', optimizations.Select(text => "- " + text)) : "") + (form is null ? "\n\nДля просмотра оптимизаций компилятора соберите проект с параметром `--отчёт-оптимизации`.\n" : "\n\nОткройте главная.форма в конструкторе Форта или соберите EXE командой `baza-native форма главная.форма -o окно.exe`.\n") + "Для проверки поведения и скорости используйте `baza-native сверить-перенос ПРОВЕРКА.json ОТЧЁТ.json`.\n", Utf8);
            Directory.Move(staging, target);
        }
        finally { if (Directory.Exists(staging)) { foreach (string file in produced) File.Delete(Path.Combine(staging, file)); Directory.Delete(staging); } }
    }

    /// <summary>Кодировка UTF-8 без BOM для записываемых файлов.</summary>
    static readonly UTF8Encoding Utf8 = new(false);
}
