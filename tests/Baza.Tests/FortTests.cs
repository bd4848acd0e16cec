/*
 * Covers Fort from source to running program: projects built by the CLI and run, sources imported
 * from C# and Python and then compiled, and the runtime output and stops of linux64 executables
 * written directly by WriteArtifact. It also covers front-end refusals with positions, includes
 * and listings on win64, and the CLI's reference, symbol and completion queries. Write puts text
 * in a fresh temporary file, and Start runs an executable and returns its exit code with stdout
 * then stderr. Sample is shared by the project and symbol tests.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Xunit;

namespace Baza.Tests;

/// <summary>Fort sources through the compiler, its runtime, the symbol lookup and the reference catalog.</summary>
public class FortTests
{
    private const string Sample = "// квадраты, строки и числа\nметод Квадрат(x: число): число\n    вернуть x * x\n;\nпер сумма = 0\n" +
        "для пер i = 1 по 4\n    сумма = сумма + Квадрат(i)\n;\nесли сумма > 20\n    сообщить(Базовая.Служебная.СоединитьТекст(\"много: \", \"тридцать\"))\n" +
        "иначе\n    сообщить(\"мало\")\n;\nсообщить(сумма)\nвернуть 3\n";

    private static string Write(string text, string name = "п.ф")
    {
        var path = Path.Combine(Cli.TempDirectory(), name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Starts a program; its stdout, then its stderr.</summary>
    private static (int Code, string Output) Start(string file)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Theory]
    [InlineData(Sample, "много: тридцать\n30\n", 3)]
    [InlineData("сообщить(1)\nсообщить(нет)\n", "п.ф:2:10: Имя «нет» не определено\n", 1)]
    [InlineData("пер x: число<32> = \"а\"\n", "п.ф:1:20: Ожидается значение типа число<32>, получено строка\n", 1)]
    [InlineData("пока истина\n    сообщить(1)\n", "п.ф:1:1: Блок «пока» не закрыт строкой «;»\n", 1)]
    public void ProjectOfFortSourcesLinksAndRuns(string source, string expected, int code)
    {
        // The manifest goes into the directory Write created, beside п.ф, and names it as the only
        // source.
        var directory = Path.GetDirectoryName(Write(source))!;
        File.WriteAllText(Path.Combine(directory, "форт.проект"), "{ \"исходники\": [\"п.ф\"], \"цели\": { \"linux64\": { \"выход\": \"вывод/п\" } } }");
        var (built, output, errors) = Cli.RunIn(directory, null, "проект", "форт.проект", "linux64");
        // For a failing source the expected text is the entire error stream: the source's full
        // path followed by ":line:column: message".
        if (code == 1)
        {
            Assert.Equal(1, built);
            Assert.Equal(Path.Combine(directory, expected), errors);
            return;
        }
        Assert.True(built == 0, errors);
        // On success, the output path printed on stdout is run and its exit code and output must
        // both match.
        Assert.Equal((code, expected), Start(output.Trim()));
    }

    /// <summary>What the importers write (C# with its int32 helper, Python) builds and prints what the original prints.</summary>
    [Theory]
    [InlineData("P.cs", "static class P\n{\n    static int Mix(int x, int y) => x * y + 1;\n    static bool Pick(long n) => n > 1 && n != 2 || n < 0 && !(n == -5);\n" +
        "    static int Main()\n    {\n        int w = int.MaxValue;\n        w = w + 1;\n        System.Console.WriteLine(w);\n        for (int i = 1; i <= 3; i++)\n" +
        "            System.Console.WriteLine(Pick(i) ? \"да\" : \"нет \\\"x\\\"\\t\");\n        System.Console.WriteLine((int)(3000000000L + Mix(300, 7)));\n" +
        "        System.Console.WriteLine(long.MinValue);\n        return 3;\n    }\n}\n", "-2147483648\nнет \"x\"\t\nнет \"x\"\t\nда\n-1294965195\n-9223372036854775808\n", 3)]
    [InlineData("main.py", "def fib(n: int) -> int:\n    a, b = 0, 1\n    while n > 0:\n        a, b = b, a + b\n        n -= 1\n    return a\n\n" +
        "for k in range(10, 0, -4):\n    print(-fib(k))\nprint(\"готово\" if not fib(3) == 1 or True else \"нет\")\n", "-55\n-8\n-1\nготово\n", 0)]
    public void ImportedProgramsBuildAndRun(string file, string text, string expected, int code)
    {
        // The importer writes its Fort result into a sibling folder named after the source folder
        // with -Форт appended, with главный.ф inside.
        var folder = Path.Combine(Cli.TempDirectory(), "исходный");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), text);
        // Only the C# case gets a minimal SDK project file beside its source.
        if (file.EndsWith(".cs")) File.WriteAllText(Path.Combine(folder, "p.csproj"),
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        var imported = Cli.Run("перенести", folder);
        Assert.True(imported.Code == 0, imported.Errors);
        var program = Path.Combine(folder + "-Форт", "программа");
        // The imported главный.ф is compiled directly with Compiler.Compile, not through a
        // project.
        SourceFiles.WriteArtifact(program, "linux64", Compiler.Compile([SourceFiles.Read(Path.Combine(folder + "-Форт", "главный.ф"))], new BuildOptions("linux64")));
        // In the C# case, int.MaxValue + 1 wraps to -2147483648, Pick is false for 1 and 2 and
        // true for 3, and (int)(3000000000 + 2101) = 3000002101 - 4294967296 = -1294965195. In the
        // Python case, range(10, 0, -4) gives 10, 6 and 2, whose Fibonacci values 55, 8 and 1 are
        // printed negated.
        Assert.Equal((code, expected), Start(program));
    }

    /// <summary>Number output, checked narrowing, division and the runtime's stops, in a linux64 executable without a linker.</summary>
    [Theory]
    [InlineData("сообщить(-42)\nсообщить(0)\nсообщить(-9223372036854775807 - 1)\nсообщить(9223372036854775807)", "-42\n0\n-9223372036854775808\n9223372036854775807\n", 0)]
    [InlineData("пер x: число<64> = -2147483648\nпер y: число<32> = число<32>(x)\nсообщить(y)\nвернуть число<32>(x + 2147483647)", "-2147483648\n", 255)]
    [InlineData("пер x: число<64> = 2147483648\nсообщить(1)\nсообщить(число<32>(x))\nсообщить(2)", "1\nОшибка: значение не помещается в число<32>\n", 1)]
    [InlineData("пер м = -9223372036854775807 - 1\nпер д = -1\nсообщить(м / д)\nсообщить(-7 / 2)\nпер н = 0\nсообщить(7 / н)", "-9223372036854775808\n-3\nОшибка: деление на ноль\n", 1)]
    [InlineData("метод Пусто(): строка\n    если ложь\n        вернуть \"x\"\n    ;\n;\nсообщить(Базовая.Служебная.СоединитьТекст(Пусто(), \"Привет, Форт!\"))", "Привет, Форт!\n", 0)]
    public void RuntimePrintsAndStops(string source, string expected, int code)
    {
        var program = Path.Combine(Cli.TempDirectory(), "программа");
        SourceFiles.WriteArtifact(program, "linux64", Compiler.Compile([new Source("п.ф", source)], new BuildOptions("linux64")));
        // -2147483648 fits число<32>, and число<32>(-1) returned as the status shows as 255, since
        // only the low 8 bits of the status survive. An unfitting narrowing stops with exit 1
        // before сообщить(2). The smallest value divided by -1 prints itself, -7 / 2 truncates to
        // -3, and dividing by a variable holding 0 stops at run time.
        Assert.Equal((code, expected), Start(program));
    }

    [Theory]
    [InlineData("сообщить(1 +)", "Ожидается значение, получено «)»", 1, 13)]
    [InlineData("пер s = \"a\\q\"", "Неизвестная escape-последовательность «\\q»", 1, 11)]
    [InlineData("пер x: число<32> = 3000000000", "Число 3000000000 не помещается в число<32>", 1, 20)]
    [InlineData("сообщить(число<32>(2147483648))", "Число 2147483648 не помещается в число<32>", 1, 10)]
    [InlineData("если 1\n;", "Ожидается значение типа булево, получено число<64>", 1, 6)]
    [InlineData("метод f(): число\n    вернуть\n;", "Метод «f» должен вернуть значение типа число<64>", 2, 5)]
    [InlineData("метод f()\n    вернуть 1\n;", "Метод «f» не возвращает значения", 2, 13)]
    [InlineData("пер y = f(1, 2)\nметод f(x: число): число\n    вернуть x\n;", "«f» ожидает 1 аргумент(ов), передано 2", 1, 9)]
    [InlineData("f()\nметод f(): число\n    вернуть 1\n;", "Значение вызова «f» не используется", 1, 1)]
    [InlineData("пер а = 1\nесли истина\n    пер а = 2\n;", "Имя «а» уже объявлено", 3, 9)]
    [InlineData("кон к = 1\nк = 2", "Константе «к» нельзя присвоить значение", 2, 1)]
    [InlineData("для пер i = 1 по 3\n    i = 2\n;", "Счётчик цикла «i» нельзя изменять", 2, 5)]
    [InlineData("прервать", "«прервать» вне цикла", 1, 1)]
    [InlineData(";", "Лишняя «;»: нет открытого блока", 1, 1)]
    [InlineData("иначе", "«иначе» без «если»", 1, 1)]
    [InlineData("сообщить(истина)", "«сообщить» выводит строку или число, получено булево", 1, 10)]
    [InlineData("пер x = 1 / 0", "Деление на ноль", 1, 13)]
    [InlineData("пер x = \"a\" == \"a\"", "Сравниваются два числа или, на равенство, два булевых значения", 1, 13)]
    [InlineData("подключить Нет", "Пространство «Нет» не найдено", 1, 1)]
    [InlineData("метод м()\n    метод н()\n    ;\n;", "«метод» пишется только на верхнем уровне файла", 2, 5)]
    public void FrontEndRefusesWithPosition(string source, string message, int line, int column)
    {
        // Each source is compiled as linux64-obj. A literal 1 / 0 is refused at compile time, with
        // column 13 pointing at the divisor, while division by a variable holding zero fails only
        // at run time.
        var problem = Assert.Throws<CompilationException>(() => Compiler.Compile([new Source("п.ф", source)], new BuildOptions("linux64-obj")));
        Assert.Contains(message, problem.Message);
        // The source name, line and column must all match the token the message concerns.
        Assert.Equal(("п.ф", line, column), (problem.SourceName, problem.Line, problem.Column));
    }

    /// <summary>
    /// A namespace's public constants from an included file, the handler stub with CRLF lines, and
    /// listing rows that name the .ф lines; the win64 executable imports its runtime calls from kernel32.
    /// </summary>
    [Fact]
    public void IncludesNamespacesListsFortLinesAndImportsKernel32()
    {
        // The included file declares namespace Связи.C with the public constant S_размер equal to
        // 16.
        var binding = Write("пространство Связи.C\n\nпублично кон S_размер: число = 16\n", "связи.ф");
        var main = new Source(Path.Combine(Path.GetDirectoryName(binding)!, "главный.ф"),
            "подключить \"связи.ф\"\nподключить Связи.C\nметод Обработчик(): число<32>\r\n    вернуть 0\r\n;\r\nсообщить(S_размер + Обработчик())\n");
        // ReadFortImport gives the compiler a way to read the file named by подключить.
        var options = new BuildOptions("win64") { ReadFortImport = SourceFiles.ReadFortImport };
        var (image, rows) = Compiler.CompileWithListing([main], options);
        // Only rows attributed to главный.ф are kept, not those of the included file or of
        // anything else in the listing.
        var lines = rows.Where(row => row.Source == main.Name).ToArray();
        Assert.Equal([3, 4, 5, 6], lines.Select(row => row.Line).Distinct().Order());
        // A row's text is the source line without its line ending.
        Assert.Equal("сообщить(S_размер + Обработчик())", lines.Single(row => row.Line == 6).Text);
        Assert.All(lines, row => Assert.NotEmpty(row.Bytes));

        using var pe = new PEReader(new MemoryStream(image));
        var imports = pe.PEHeaders.PEHeader!.ImportTableDirectory;
        // An import directory of 40 bytes holds two 20-byte import descriptors: one DLL plus the
        // empty terminating descriptor. KERNEL32.dll is therefore the only imported library.
        Assert.Equal(40, imports.Size);
        // The section data from the directory's RVA to the end of its section is read as ASCII;
        // names there end in a zero byte, hence the "\0" in the check.
        var table = System.Text.Encoding.ASCII.GetString(pe.GetSectionData(imports.RelativeVirtualAddress).GetContent().ToArray());
        Assert.All(new[] { "KERNEL32.dll", "GetStdHandle", "WriteFile", "ExitProcess", "VirtualAlloc" }, name => Assert.Contains(name + "\0", table));
    }

    [Theory]
    [InlineData("--синтаксис сообщить", 0, "сообщить\tсообщить(текст: строка)\t")]
    [InlineData("--синтаксис для --тип число", 0, "для\tдля пер i[: тип] = начало по конец ... ;\t")]
    [InlineData("--синтаксис Служебная.СоединитьТекст --тип строка", 0, "СоединитьТекст\tБазовая.Служебная.СоединитьТекст(a: строка, b: строка): строка\t")]
    [InlineData("--синтаксис-json пока", 0, "{\"query\":\"пока\",\"matches\":[{\"name\":\"пока\",\"fullName\":\"Форт.пока\"")]
    [InlineData("--синтаксис сообшить", 1, "Похожие имена: сообщить")]
    [InlineData("--синтаксис x --тип float", 1, "Неизвестный тип «float»")]
    [InlineData("--разделы-синтаксиса", 0, "СоединитьТекст\tБазовая.Служебная.СоединитьТекст(a: строка, b: строка): строка\tНовая строка: a, за которой идёт b.\t")]
    public void SyntaxReference(string args, int code, string expected)
    {
        // The inline argument string is split on single spaces to form the CLI's argument list.
        var (exit, output, errors) = Cli.Run(args.Split(' '));
        Assert.Equal(code, exit);
        // The expected text is searched in both streams together, so success and refusal cases
        // share one assertion.
        Assert.Contains(expected, output + errors);
    }

    [Theory]
    [InlineData(7, 9, "сумма", "переменная", 5, 5)]
    [InlineData(7, 24, "Квадрат", "метод", 2, 7)]
    [InlineData(2, 15, "x", "параметр", 2, 15)]
    [InlineData(1, 5, null, null, 0, 0)]
    public void SymbolAtPoint(int line, int column, string? name, string? kind, int declaredLine, int declaredColumn)
    {
        var file = Write(Sample);
        // --символ takes the target, a line, a column and the file.
        var (code, output, _) = Cli.Run("--символ", "linux64", line.ToString(), column.ToString(), file);
        // The "symbol" property is read before the exit code is checked, so the output must carry
        // it even when nothing is found.
        var symbol = JsonDocument.Parse(output).RootElement.GetProperty("symbol");
        Assert.Equal(name is null ? 1 : 0, code);
        if (name is null) return;
        Assert.Equal((name, kind), (symbol.GetProperty("name").GetString(), symbol.GetProperty("kind").GetString()));
        Assert.Equal((declaredLine, declaredColumn), (symbol.GetProperty("declaration").GetProperty("line").GetInt32(), symbol.GetProperty("declaration").GetProperty("column").GetInt32()));
        // Every use of the name in the program, and the point itself among the declaration and uses.
        var places = symbol.GetProperty("uses").EnumerateArray().Append(symbol.GetProperty("declaration")).Select(use => (use.GetProperty("line").GetInt32(), use.GetProperty("column").GetInt32())).ToArray();
        Assert.Equal(Sample.Split('\n').Sum(text => System.Text.RegularExpressions.Regex.Matches(text, $@"(?<!\w){name}(?!\w)").Count), places.Length);
        // The queried column must fall within one of the returned places.
        Assert.Contains(places, place => place.Item1 == line && column >= place.Item2 && column < place.Item2 + name.Length);
    }

    /// <summary>Exact names first, then names starting with the query, names containing it, signatures, then texts; catalog order within each.</summary>
    [Theory]
    [InlineData("сообщить", "сообщить сообщить")]
    [InlineData("Служебная.СоединитьТекст", "СоединитьТекст")]
    [InlineData("число", "число число<32> число<64> сообщить пер вернуть")]
    [InlineData("ИНАЧЕ", "иначе иначеЕсли если")]
    [InlineData("переменную блока", "пер")]
    public void CatalogSearchOrdersByHowTheNameMatches(string query, string names)
    {
        var cards = FortReferenceCatalog.Search(FortReferenceCatalog.GetCards(false), query).ToArray();
        // Only as many leading results as the expected list holds are compared; further matches
        // may follow.
        Assert.Equal(names, string.Join(" ", cards.Select(card => card.Name).Take(names.Split(' ').Length)));
        // GetCards(true) and GetCards(false) must give the same number of cards.
        Assert.Equal(FortReferenceCatalog.GetCards(true).Count, FortReferenceCatalog.GetCards(false).Count);
    }

    [Fact]
    public void CompletesMembersOfNamespacesInTheSourceAndTheLibrary()
    {
        const string text = "пространство Мои.Числа\nподключить Базовая\nпублично кон Сто: число = 100\nметод Удвоить(x: число): число\n    пер y = x\n    вернуть y\n;\n";
        // The column is 9 plus the receiver's length, since "сообщить(" is nine characters;
        // "Мои.", for example, gives 13.
        string Members(string receiver) => string.Join(" ", FortCompiler.CompleteMembers(new Source("а.ф", text + "сообщить(" + receiver + ")\n"), "linux64", 8, 9 + receiver.Length).Select(card => card.Name));
        // After "Мои." the next namespace segment, Числа, is offered.
        Assert.Equal("Числа", Members("Мои."));
        Assert.Equal("Сто Удвоить", Members("Мои.Числа."));
        // "Служебная." reaches the library namespace that подключить Базовая brings into scope.
        Assert.Equal("СоединитьТекст", Members("Служебная."));
    }
}
