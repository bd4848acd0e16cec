/*
 * Drives the перенести command, which turns a folder of Python, Go, C, C++ or C# sources into a
 * project folder named after it with -Форт appended, or turns a WPF window into a .форма file.
 * Import writes the given files into a fresh проект folder, runs the command, and returns the exit
 * code, stderr and the expected target path. A successful import is checked by the exact text of
 * главный.ф, by building and running it with the проект command, and by ПЕРЕНОС.md. A refusal must
 * name file:line:column and leave no target behind. The last tests save, open and reject .форма
 * files through FortForms directly.
 */
using Xunit;

namespace Baza.Tests;

/// <summary>`baza перенести` on small projects in each language, its refusals, and the .форма file.</summary>
public class ImportTests
{
    /// <summary>
    /// A minimal SDK project file, written next to every P.cs case so the C# import has a .csproj
    /// beside the source.
    /// </summary>
    const string Project = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>";

    /// <summary>Writes "name=text" files into a new folder «проект» and imports it.</summary>
    static (int Code, string Errors, string Target) Import(string[] files, params string[] options)
    {
        var folder = Path.Combine(Cli.TempDirectory(), "проект");
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            // The split is at the first '=', so file contents may themselves contain '='. An entry
            // without '=' gives -1, and the slice throws.
            var split = file.IndexOf('=');
            File.WriteAllText(Path.Combine(folder, file[..split]), file[(split + 1)..]);
        }
        var (code, _, errors) = Cli.Run(["перенести", folder, .. options]);
        // The target path is returned even when the import fails, so tests can assert that it was
        // never created.
        return (code, errors, folder + "-Форт");
    }

    /// <summary>
    /// A null expected value skips the exact text check and keeps only build-and-run. Loops with i
    /// &lt; 3 become для … 0 по 2, an inclusive bound of 2. In the overflow row, int.MaxValue + 1
    /// must wrap to -2147483648, and the squares of 1..10 sum to 385. In the last row, 10 - (4 - 3)
    /// = 9, and 9 times (4 + 3) gives 63.
    /// </summary>
    [Theory]
    [InlineData("main.py=def twice(n: int) -> int:\n    return n * 2\n\nfor i in range(3):\n    print(twice(i) + 1)\n",
        "метод py_twice_0(py_n_1: число<64>): число<64>\n    вернуть py_n_1 * 2\n;\n\n" +
        "пер py_i_2: число<64> = 0\nпер импорт_счётчик1: число<64> = 0\nпер импорт_предел2: число<64> = 3\n" +
        "пока импорт_счётчик1 < импорт_предел2\n    py_i_2 = импорт_счётчик1\n    сообщить(py_twice_0(py_i_2) + 1)\n" +
        "    импорт_счётчик1 = импорт_счётчик1 + 1\n;\n", "1\n3\n5\n")]
    [InlineData("main.go=package main\n\nimport \"fmt\"\n\nfunc twice(n int) int {\n\treturn n * 2\n}\n\nfunc main() {\n\tfor i := 0; i < 3; i++ {\n\t\tfmt.Println(twice(i) + 1)\n\t}\n}\n",
        "метод cs_go_twice_1_0(cs_go_n_0_1: число<64>): число<64>\n    вернуть cs_go_n_0_1 * 2\n;\n\n" +
        "метод cs_Main_2()\n    для пер cs_go_i_3_3 = 0 по 2\n        сообщить(cs_go_twice_1_0(cs_go_i_3_3) + 1)\n    ;\n;\n\ncs_Main_2()\n", "1\n3\n5\n")]
    [InlineData("main.c=#include <stdio.h>\n\nlong long twice(long long n) { return n * 2; }\n\nint main(void) {\n    for (long long i = 0; i < 3; i++) printf(\"%lld\\n\", twice(i) + 1);\n    puts(\"Готово\");\n    return 0;\n}\n",
        "метод cs_c_twice_0_0(cs_c_n_0_1: число<64>): число<64>\n    вернуть cs_c_n_0_1 * 2\n;\n\n" +
        "метод cs_Main_2(): число<32>\n    пер cs_c_i_1_3: число<64> = 0\n    пока cs_c_i_1_3 < 3\n        сообщить(cs_c_twice_0_0(cs_c_i_1_3) + 1)\n" +
        "        cs_c_i_1_3 = cs_c_i_1_3 + 1\n    ;\n    сообщить(\"Готово\")\n    вернуть 0\n;\n\nвернуть cs_Main_2()\n", "1\n3\n5\nГотово\n")]
    [InlineData("P.cs=static class P\n{\n    static long Twice(long n) => n * 2;\n    static void Main()\n    {\n        string s = \"a\";\n        for (long i = 0; i < 3; i++) System.Console.WriteLine(Twice(i) + 1);\n        System.Console.WriteLine(s + \"b\");\n    }\n}\n",
        "метод cs_Twice_0(cs_n_1: число<64>): число<64>\n    вернуть cs_n_1 * 2\n;\n\n" +
        "метод cs_Main_2()\n    пер cs_s_3: строка = \"a\"\n    для пер cs_i_4 = 0 по 2\n        сообщить(cs_Twice_0(cs_i_4) + 1)\n    ;\n" +
        "    сообщить(Базовая.Служебная.СоединитьТекст(cs_s_3, \"b\"))\n;\n\ncs_Main_2()\n", "1\n3\n5\nab\n")]
    [InlineData("main.cpp=#include <cstdio>\n\nstatic long long twice(long long n) { return n * 2; }\n\nint main() {\n    for (long long i = 0; i < 3; i++) std::printf(\"%lld\\n\", twice(i) + 1);\n    std::puts(\"Готово\");\n    return 0;\n}\n", null, "1\n3\n5\nГотово\n")]
    [InlineData("P.cs=static class P\n{\n    static int Sq(int x) => x * x;\n    static void Main()\n    {\n        int big = int.MaxValue;\n        big = big + 1;\n        long total = 0;\n        for (int i = 1; i <= 10; i++) total += Sq(i);\n        System.Console.WriteLine(big);\n        System.Console.WriteLine(total);\n    }\n}\n", null, "-2147483648\n385\n")]
    [InlineData("P.cs=static class P\n{\n    static void Main()\n    {\n        long a = 10, b = 4, c = 3;\n        long x = a - (b - c);\n        x *= b + c;\n        System.Console.WriteLine(x);\n    }\n}\n", null, "63\n")]
    public void Imports_each_language_into_a_fort_project(string file, string? expected, string output)
    {
        // Only C# cases get the .csproj file.
        var (code, errors, target) = Import(file.StartsWith("P.cs") ? [file, "p.csproj=" + Project] : [file]);
        Assert.True(code == 0, errors);
        // The expected text pins down the generated names: a language prefix plus a running
        // counter, for example py_twice_0, py_n_1 and py_i_2.
        if (expected is not null) Assert.Equal(expected, File.ReadAllText(Path.Combine(target, "главный.ф")));
        // The imported project builds with the built-in runtime and prints what the original prints.
        (code, var program, errors) = Cli.RunIn(target, null, "проект", "форт.проект", "linux64");
        Assert.True(code == 0, errors);
        // Trim drops the line ending that follows the path printed by the build.
        using var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program.Trim()) { RedirectStandardOutput = true })!;
        Assert.Equal(output, run.StandardOutput.ReadToEnd());
        run.WaitForExit();
        // The generated manifest must declare the linux64 target.
        Assert.Contains("\"linux64\"", File.ReadAllText(Path.Combine(target, "форт.проект")));
        // ПЕРЕНОС.md lists each imported source as a line "- name", where name is the text before
        // '='.
        Assert.Contains("- " + file[..file.IndexOf('=')], File.ReadAllText(Path.Combine(target, "ПЕРЕНОС.md")));
    }

    [Fact]
    public void Imports_a_wpf_window_into_a_form()
    {
        // The TextBox has no Canvas.Left, and the CheckBox and Button have no position at all, so
        // missing coordinates must come out as 0. Box lands at (0, 50).
        var (code, errors, target) = Import([
            "Main.xaml=<Window x:Class=\"D.Main\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" Title=\"Привет\" Width=\"400\" Height=\"260\" ResizeMode=\"NoResize\"><Canvas>" +
            "<TextBlock x:Name=\"Caption\" Canvas.Left=\"20\" Canvas.Top=\"20\" Width=\"200\" Height=\"24\" Text=\"Имя:\"/>" +
            "<TextBox x:Name=\"Box\" Canvas.Top=\"50\" Width=\"200\" Height=\"24\"/>" +
            "<CheckBox Width=\"200\" Height=\"24\" Content=\"Вежливо\" IsChecked=\"True\"/>" +
            "<Button Width=\"120\" Height=\"30\" Content=\"Ок\" Click=\"Greet\"/></Canvas></Window>",
            "Main.xaml.cs=class Main { public Main() { InitializeComponent(); } void Greet(object s, object e) { Caption.Text = Box.Text; } }"]);
        Assert.True(code == 0, errors);
        var form = FortForms.Open(Path.Combine(target, "главная.форма"));
        // ResizeMode NoResize must come out as Resizable false.
        Assert.Equal(("Привет", 400, 260, false), (form.Title, form.Width, form.Height, form.Resizable));
        Assert.Equal([FortElementKind.Label, FortElementKind.Input, FortElementKind.CheckBox, FortElementKind.Button], form.Elements.Select(e => e.Kind));
        Assert.True(form.Elements[2].Checked);
        // Elements are numbered in document order, and the Click handler Greet is renamed
        // ПриНажатии1.
        Assert.Equal(("Ок", "ПриНажатии1", 0, 50), (form.Elements[3].Text, form.Elements[3].Handler, form.Elements[1].X, form.Elements[1].Y));
        // Caption.Text = Box.Text becomes a УстановитьТекст call on Элемент1 with the Текст of
        // Элемент2, because Caption and Box are the first two elements.
        Assert.Contains("метод ПриНажатии1()\n    Формы.УстановитьТекст(Элементы.Элемент1, Формы.Текст(Элементы.Элемент2))\n;", form.Code);
        // A window import writes the form and no главный.ф.
        Assert.False(File.Exists(Path.Combine(target, "главный.ф")));
    }

    [Theory]
    [InlineData("main.go=package main\nfunc main() {}\n|main.py=print(1)\n", "Go")]
    [InlineData("main.c=int main(void) { return 0; }\n|main.py=print(1)\n", "C")]
    [InlineData("main.py=print(1)\n", "Python")]
    public void Detects_the_language_in_a_fixed_order(string files, string language)
    {
        // Entries in the data are separated by '|'. With Go and Python together the result is Go,
        // and with C and Python it is C.
        var (code, errors, target) = Import(files.Split('|'));
        Assert.True(code == 0, errors);
        // The first line of ПЕРЕНОС.md names the detected language.
        Assert.StartsWith("# Перенос проекта с " + language + "\n", File.ReadAllText(Path.Combine(target, "ПЕРЕНОС.md")));
    }

    /// <summary>
    /// The column is where the expression starts, not where the operator is. In print(x // 2) the x
    /// is at column 7, in def f(x) the parameter x is also at 7, and in the C# line the x after
    /// WriteLine( is at 26.
    /// </summary>
    [Theory]
    [InlineData("m.py=x = 7\nprint(x // 2)\n", "m.py:2:7: Операция «//» пока не переносится.")]
    [InlineData("m.py=def f(x):\n    return x\n", "m.py:1:7: Для параметра «x» укажите тип int, bool или str.")]
    [InlineData("m.py=for i in range(3):\n    continue\n", "m.py:2:5: Оператор continue пока не переносится.")]
    [InlineData("m.go=package main\n\nimport \"fmt\"\n\nfunc main() {\n\tx := 7\n\tfmt.Println(x / 2)\n}\n", "m.go:7:14: Операция «/» пока не переносится.")]
    [InlineData("m.go=package main\nimport \"os\"\nfunc main() { os.Exit(1) }\n", "m.go:2:8: Ошибка типов Go: could not import os")]
    [InlineData("m.c=int main(void) { int x = 7; return x / 2; }\n", "m.c:1:36: Операция C/C++ «/» пока не переносится.")]
    [InlineData("P.cs=int x = 7;\nSystem.Console.WriteLine(x / 2);\n", "P.cs:2:26: Пока не переносится конструкция C# «DivideExpression».")]
    public void Refuses_what_it_cannot_carry_with_file_and_line(string file, string message)
    {
        var (code, errors, target) = Import(file.StartsWith("P.cs") ? [file, "p.csproj=" + Project] : [file]);
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
        // stderr must carry only the translated message, with no "exit status" text in it.
        Assert.DoesNotContain("exit status", errors);
        // A refused import leaves no partly written target folder.
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void Refuses_an_occupied_target_and_an_unknown_language()
    {
        var (_, _, target) = Import(["m.py=print(1)\n"]);
        // Removing the -Форт suffix gives back the source folder.
        var folder = target[..^"-Форт".Length];
        var (code, _, errors) = Cli.Run("перенести", folder);
        // A second import into an existing target fails with exactly this one-line message.
        Assert.Equal((1, "Путь «" + target + "» уже занят. Переместите существующий результат.\n"), (code, errors));
        // The target is deleted first, so the next refusal comes from the language option and not
        // from the occupied path.
        Directory.Delete(target, true);
        Assert.Contains("Импорт для языка «rust» пока недоступен.", Cli.Run("перенести", folder, "--язык", "rust").Errors);
    }

    [Fact]
    public void Form_file_keeps_everything_through_save_and_open()
    {
        // An empty title, the custom theme, a background colour and multi-line code all have to
        // survive saving.
        var form = new FortForm { Title = "", Width = 500, Height = 300, Resizable = false, Theme = FortFormTheme.Custom, Background = "#102030", Code = "метод А()\n    вернуть\n;\n" };
        // Text with a leading space, a newline, a backslash and a tab, plus a negative Y, must
        // survive the line-based format.
        form.Elements.Add(new FortFormElement { Kind = FortElementKind.TextBox, Name = "Поле", Text = " два\nряда\\ \t", X = 5, Y = -2, StretchWidth = true });
        form.Elements.Add(new FortFormElement { Kind = FortElementKind.CheckBox, Name = "Флаг", Checked = true, Handler = "ПриФлаге" });
        var path = Path.Combine(Cli.TempDirectory(), "окно.форма");
        FortForms.Save(path, form);
        var text = File.ReadAllText(path);
        var opened = FortForms.Open(path);
        // Saving the opened form must reproduce the first file byte for byte, so on this input
        // Open and Save undo each other.
        FortForms.Save(path, opened);
        Assert.Equal(text, File.ReadAllText(path));
        Assert.Equal(("", " два\nряда\\ \t", "ПриФлаге", form.Code), (opened.Title, opened.Elements[0].Text, opened.Elements[1].Handler, opened.Code));
        // With the custom theme, the first palette entry is the #102030 background read as a
        // number.
        Assert.Equal((0x102030, 0x1F1F1F, 0x0067C0), opened.Palette);
    }

    [Theory]
    [InlineData("окно\n", 1, "первая строка должна быть «форма»")]
    [InlineData("форма\nширина = широко\n", 2, "Для «ширина» требуется целое число.")]
    [InlineData("форма\n\nэлемент = Slider\n", 3, "Неизвестный вид элемента «Slider».")]
    [InlineData("форма\nфон = red\n", 2, "Цвет «red» должен иметь вид #RRGGBB.")]
    [InlineData("форма\nэлемент = Button\nцвет = 1\n", 3, "Неизвестный ключ «цвет».")]
    public void Form_file_errors_name_the_line(string text, int line, string message)
    {
        var path = Path.Combine(Cli.TempDirectory(), "окно.форма");
        File.WriteAllText(path, text);
        // Form file errors arrive as a CompilationException whose SourceName is the file path.
        var error = Assert.Throws<CompilationException>(() => FortForms.Open(path));
        Assert.Equal((path, line), (error.SourceName, error.Line));
        Assert.Contains(message, error.Message);
    }
}
