/*
 * Tests the baza CLI's project build, JSON diagnostics, example checking and сверить-перенос
 * comparison of Fort sources. It then runs the baza-native tool directly to build a Windows GUI
 * program from a .форма file. Project writes главный.ф and a manifest whose linux64 target uses
 * the built-in runtime. The form test reads the resulting PE image to check its subsystem, that no
 * runtime is embedded, and that it imports fort_forms.dll, which must be copied next to the
 * output.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Xunit;

namespace Baza.Tests;

/// <summary>Jobs that the project's callers hand to the baza-native stand-in deployed beside baza.</summary>
public class NativeStandInTests
{
    /// <summary>
    /// The manifest used by Project: one source file and one linux64 target with the встроенное
    /// runtime, written to linux/программа.
    /// </summary>
    private const string Manifest = """
        { "исходники": ["главный.ф"],
          "цели": { "linux64": { "ядро": "встроенное", "выход": "linux/программа" } } }
        """;

    private static string Project(string source)
    {
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, "главный.ф"), source);
        File.WriteAllText(Path.Combine(directory, "форт.проект"), Manifest);
        return directory;
    }

    [Fact]
    public void BuildsAProjectWithTheBuiltInRuntime()
    {
        // The loop sums 1..3 to 6 and the program joins two strings, so it must print «Итог:
        // шесть» and then 6.
        var directory = Project("пер итог: число = 0\nдля пер i = 1 по 3\n    итог = итог + i\n;\nсообщить(Базовая.Служебная.СоединитьТекст(\"Итог: \", \"шесть\"))\nсообщить(итог)\n");
        var (code, output, errors) = Cli.RunIn(directory, null, "проект", "форт.проект", "linux64");
        Assert.True(code == 0, errors);
        using var program = Process.Start(new ProcessStartInfo(output.Trim()) { RedirectStandardOutput = true })!;
        Assert.Equal("Итог: шесть\n6\n", program.StandardOutput.ReadToEnd());
        program.WaitForExit();
        Assert.Equal(0, program.ExitCode);
    }

    [Fact]
    public void ReportsASourceErrorAsDiagnosticJson()
    {
        var directory = Project("сообщить(нет)\n");
        // --диагностика-json makes stderr a single JSON object, which JsonDocument.Parse reads
        // whole.
        var (code, _, errors) = Cli.RunIn(directory, null, "--диагностика-json", "проект", "форт.проект", "linux64");
        Assert.Equal(1, code);
        using var diagnostic = JsonDocument.Parse(errors);
        Assert.Equal("Имя «нет» не определено", diagnostic.RootElement.GetProperty("message").GetString());
        Assert.Equal(Path.Combine(directory, "главный.ф"), diagnostic.RootElement.GetProperty("file").GetString());
        Assert.Equal(1, diagnostic.RootElement.GetProperty("line").GetInt32());
        // Column 10 is the first letter of нет, because сообщить( takes nine characters.
        Assert.Equal(10, diagnostic.RootElement.GetProperty("column").GetInt32());
    }

    [Fact]
    public void ChecksTheShippedExamplesAndReportsAMismatch()
    {
        // With no folder given, the command checks the shipped examples and prints one OK line for
        // each.
        var (code, output, _) = Cli.Run("--проверить-примеры");
        Assert.Equal(0, code);
        Assert.Equal("Привет — OK\nСумма квадратов — OK\n", output);

        var copy = Cli.TempDirectory();
        // The проверка-агента examples are copied from beside the test binaries, so they can be
        // changed without touching the shipped set.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "форт", "курс", "примеры", "проверка-агента")))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // Changing the expected 30 to 31 must make the check fail and show both the actual and the
        // expected line.
        File.WriteAllText(Path.Combine(copy, "проверки.json"), File.ReadAllText(Path.Combine(copy, "проверки.json")).Replace("\"30\"", "\"31\""));
        (code, _, var errors) = Cli.Run("--проверить-примеры", copy);
        Assert.Equal(1, code);
        Assert.Contains("«Сумма квадратов» вывел «Сумма квадратов: больше двадцати / 30». Ожидалось «Сумма квадратов: больше двадцати / 31»", errors);
    }

    [Fact]
    public void ComparesFortVariantsWithTheOriginal()
    {
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, "тот_же.ф"), "сообщить(\"привет\")\n");
        File.WriteAllText(Path.Combine(directory, "другой.ф"), "сообщить(\"пока\")\n");
        // Each plan has one Fort source variant, built without optimization and compared with echo
        // привет.
        string Plan(string variant) => $$"""
            { "original": { "file": "/bin/echo", "arguments": ["привет"] },
              "variants": [ { "fortSource": "{{variant}}", "optimization": "none" } ],
              "cases": [ { "name": "один" } ], "repetitions": 3, "warmups": 0 }
            """;
        File.WriteAllText(Path.Combine(directory, "равный.json"), Plan("тот_же.ф"));
        File.WriteAllText(Path.Combine(directory, "иной.json"), Plan("другой.ф"));
        Assert.Equal(0, Cli.RunIn(directory, null, "сверить-перенос", "равный.json", "отчёт1.json").Code);
        // тот_же.ф prints the same as the original and exits 0, while другой.ф prints пока and
        // exits 1.
        Assert.Equal(1, Cli.RunIn(directory, null, "сверить-перенос", "иной.json", "отчёт2.json").Code);
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "отчёт2.json")));
        Assert.Equal("вывод отличается: stdout", report.RootElement.GetProperty("differences")[0].GetProperty("reason").GetString());
    }

    [Fact]
    public void FormBuildsAWindowProgramThatImportsTheFormsRuntime()
    {
        var directory = Cli.TempDirectory();
        var form = new FortForm { Title = "Проба", Code = "функция ПриНажатии(): число<32>\n    Формы.УстановитьТекст(Элементы.Поле, Формы.Текст(Элементы.Поле))\n    вернуть 0\n;\n" };
        form.Elements.Add(new FortFormElement { Kind = FortElementKind.Input, Name = "Поле" });
        form.Elements.Add(new FortFormElement { Kind = FortElementKind.Button, Name = "Кнопка", Handler = "ПриНажатии" });
        string project = Path.Combine(directory, "окно.форма"), forms = Path.Combine(directory, "fort_forms.dll"), output = Path.Combine(directory, "выход", "окно.exe");
        File.WriteAllText(forms, "заместитель");
        (int, string) Form()
        {
            FortForms.Save(project, form);
            // The form is saved on every call, so a changed handler is picked up. baza-native then
            // runs its форма job, and the exit code and stderr are returned.
            using var process = Process.Start(new ProcessStartInfo(Cli.Tool("baza-native"), ["форма", project, output, Cli.Tool("ядро-win64.бз"), forms, project]) { RedirectStandardError = true })!;
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, errors);
        }
        var (code, errors) = Form();
        Assert.True(code == 0, errors);
        var image = File.ReadAllBytes(output);
        // The tool's output must match FortForms.Compile on the same form byte for byte.
        Assert.Equal(FortForms.Compile(project, form), image);
        // The runtime is not embedded, so the program has to import the forms library, which must
        // be copied beside the executable.
        Assert.False(FortForms.HasEmbeddedRuntime(image));
        Assert.True(File.Exists(Path.Combine(directory, "выход", "fort_forms.dll")));
        using var pe = new PEReader(new MemoryStream(image));
        // The image must be built for the Windows GUI subsystem.
        Assert.Equal(Subsystem.WindowsGui, pe.PEHeaders.PEHeader!.Subsystem);
        // Each import descriptor is 20 bytes, with the RVA of the library name at offset 12.
        var libraries = new List<string>();
        // Each pass moves 12 bytes to the name RVA, reads 4, and the loop adds 4 more: 20 bytes in
        // all, one descriptor.
        for (var table = pe.GetSectionData(pe.PEHeaders.PEHeader.ImportTableDirectory.RelativeVirtualAddress).GetReader(); ; table.Offset += 4)
        {
            table.Offset += 12;
            var name = table.ReadInt32();
            // The import table ends with an all-zero descriptor, so a zero name RVA stops the
            // walk.
            if (name == 0) break;
            var reader = pe.GetSectionData(name).GetReader();
            // The library name is a NUL-terminated string at that RVA, and IndexOf(0) gives its
            // length.
            libraries.Add(reader.ReadUTF8(reader.IndexOf(0)));
        }
        Assert.Contains("fort_forms.dll", libraries);

        // Pointing the button at a method that does not exist must make the next build fail.
        form.Elements[1].Handler = "НетТакого";
        (code, errors) = Form();
        // The error is reported against the generated source named after the form with .события.ф
        // appended, at position 0:0.
        Assert.Equal((1, project + ".события.ф:0:0: В коде событий нет метода «НетТакого()»"), (code, errors.Trim()));
    }
}
