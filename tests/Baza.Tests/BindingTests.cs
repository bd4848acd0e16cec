/*
 * Runs the built tool's привязка command in a separate process through Cli and reads back the
 * files it writes. Header gives every test a new C header in a fresh temporary folder, so no two
 * tests share files. Layout tests compare exact sizes and offsets for each target. Function tests
 * check the Fort signatures, then either run a program linked to a clang-built library or read a
 * win64 image's import table. Refusals must exit with 1 and print their message.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using Xunit;

namespace Baza.Tests;

public class BindingTests
{
    /// <summary>
    /// The header mixes widths on purpose: add takes an int and a long, so its second argument
    /// changes width between targets. name returns a pointer, and half uses double, which the
    /// refusal theory expects the tool to reject.
    /// </summary>
    private static string Header()
    {
        var header = Path.Combine(Cli.TempDirectory(), "точка.h");
        File.WriteAllText(header, "#include <stdint.h>\nstruct point { int32_t x; int64_t y; char tag; };\nint add(int a, long b);\nconst char *name(void);\ndouble half(double x);\n");
        return header;
    }

    [Fact]
    public void WritesTheStructLayoutForBazaAndFort()
    {
        var header = Header();
        var baza = Path.ChangeExtension(header, ".бз");
        Assert.Equal(0, Cli.Run("привязка", "--цель", "linux64", "--заголовок", header, "--структура", "point", "--поля", "x,y,tag", "-o", baza).Code);
        // Worked layout for linux64: x fills bytes 0 to 3, and y needs 8-byte alignment, so 4
        // bytes of padding put it at 8. tag then sits at 16, and the 17 bytes round up to the
        // alignment of 8, giving the size 24 on the структура_с line.
        Assert.Equal("# Clang, x86_64-linux-gnu\nструктура_с point 24 8 linux64\nполе_с point x 0 4\nполе_с point y 8 8\nполе_с point tag 16 1\n",
            File.ReadAllText(baza).ReplaceLineEndings("\n"));

        var fort = Path.ChangeExtension(header, ".ф");
        // Also checks the option written with an equals sign, asking for y alone; with the same
        // field widths on win64, the offset 8 and the size 24 stay as on linux64.
        Assert.Equal(0, Cli.Run("привязка", "--цель=win64", "--заголовок", header, "--структура", "point", "--поля", "y", "--пространство", "Геометрия", "-o", fort).Code);
        var text = File.ReadAllText(fort);
        Assert.StartsWith("пространство Геометрия", text);
        Assert.Contains("публично кон point_размер: число = 24", text);
        Assert.Contains("публично кон point_y_смещение: число = 8", text);
    }

    [Fact]
    public void DeclaresFunctionsWithTargetWidths()
    {
        var header = Header();
        var fort = Path.ChangeExtension(header, ".ф");
        Assert.Equal(0, Cli.Run("привязка", "--цель", "win64", "--заголовок", header, "--функции", "add,name", "--библиотека", "point.dll", "-o", fort).Code);
        var text = File.ReadAllText(fort);
        // On win64 a C long is 32 bits, so both arguments of add become число<32>, and the const
        // char * result of name becomes адрес.
        Assert.Contains("публично внешняя функция add(аргумент1: число<32>, аргумент2: число<32>): число<32> из \"point.dll\"", text);
        Assert.Contains("публично внешняя функция name(): адрес из \"point.dll\"", text);
        Assert.Contains("аргумент2: число<64>", Run(header, "linux64", "add"));
    }

    /// <summary>
    /// Writes to a file named after the target, so runs for different targets in one folder do not
    /// overwrite each other. When the tool fails it returns standard error, so a failing Contains
    /// shows the tool's message.
    /// </summary>
    private static string Run(string header, string target, string functions)
    {
        var fort = Path.Combine(Path.GetDirectoryName(header)!, target + ".ф");
        var (code, _, errors) = Cli.Run("привязка", "--цель", target, "--заголовок", header, "--функции", functions, "-o", fort);
        return code == 0 ? File.ReadAllText(fort) : errors;
    }

    [Fact]
    public void BazaLayoutGivesItsOffsetsAndSizeToTheCodeOfItsTargetOnly()
    {
        var header = Header();
        var directory = Path.GetDirectoryName(header)!;
        // Inside a stack block of point.размер bytes this stores 40 in y and 2 in x, reads both
        // back through the generated offsets and adds them. The expected exit code is therefore 40
        // + 2 = 42.
        File.WriteAllText(Path.Combine(directory, "main.бз"), "код\nэкспорт baza\nфункция baza\n    rsp -= point.размер\n    64 [rsp + point.y] <- 40\n" +
            "    r10d <- 2\n    32 [rsp + point.x] <- r10d\n    rax <- 64 [rsp + point.y]\n    r10d <- 32 [rsp + point.x]\n    eax += r10d\n    rsp += point.размер\n    возврат\nконец_функции\n");
        File.WriteAllText(Path.Combine(directory, "форт.проект"), "{ \"исходники\": [\"точка.бз\", \"main.бз\"], \"цели\": { \"linux64\": { \"выход\": \"программа\" } } }");
        (int, string, string) Build(string target)
        {
            Assert.Equal(0, Cli.Run("привязка", "--цель", target, "--заголовок", header, "--структура", "point", "--поля", "x,y", "-o", Path.ChangeExtension(header, ".бз")).Code);
            return Cli.RunIn(directory, null, "проект", "форт.проект", "linux64");
        }
        var (code, output, errors) = Build("linux64");
        Assert.True(code == 0, errors);
        using (var program = Process.Start(output.Trim())!)
        {
            program.WaitForExit();
            Assert.Equal(42, program.ExitCode);
        }
        (code, _, errors) = Build("rv32i");
        Assert.Equal(1, code);
        Assert.Contains("точка.бз:2:24: Размещение C «point» записано для цели «rv32i», а собирается «linux64»", errors);
    }

    [Theory]
    [InlineData("Тип C «double» в функции «half» пока не поддерживается", "--функции", "half")]
    [InlineData("В заголовке C не объявлена функция «nothing»", "--функции", "nothing")]
    [InlineData("Clang отклонил описание C", "--структура", "point", "--поля", "x,z")]
    [InlineData("Неизвестный параметр привязки «--поле»", "--поле", "x")]
    [InlineData("Повторный параметр «--цель»", "--цель", "win64")]
    [InlineData("Укажите значение «--функции»", "--функции")]
    [InlineData("Укажите --функции или --структура и --поля")]
    public void RefusesWithItsMessage(string message, params string[] options)
    {
        var header = Header();
        // Every case appends its options to a fixed base of --цель linux64, --заголовок and -o. So
        // the repeated-parameter case passes --цель twice, and the empty case names neither
        // functions nor a struct.
        string[] args = ["привязка", "--цель", "linux64", "--заголовок", header, "-o", Path.ChangeExtension(header, ".ф"), .. options];
        var (code, _, errors) = Cli.Run(args);
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
    }

    /// <summary>
    /// The .ф function binding of a clang-built library in a linux64 project (ints, longs and a
    /// pointer passed through) runs; for win64 the program imports the functions from the DLL.
    /// </summary>
    [Fact]
    public void FunctionBindingBuildsAndRuns()
    {
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, "my.h"), "int add(int, int);\nlong scale(long, unsigned);\nint *first(void);\nint *ptrfn(int *p);\nint get(int *p);\n");
        File.WriteAllText(Path.Combine(directory, "my.c"), "static int cells[] = {10, 20};\nint add(int a, int b) { return a + b; }\nlong scale(long x, unsigned k) { return x * k; }\n" +
            "int *first(void) { return cells; }\nint *ptrfn(int *p) { return p + 1; }\nint get(int *p) { return *p; }\n");
        using (var clang = Process.Start("clang", ["-shared", "-fPIC", "-o", Path.Combine(directory, "libmy.so"), Path.Combine(directory, "my.c")])) clang.WaitForExit();
        string[] Binding(string target, string library) => ["привязка", "--цель", target, "--заголовок", "my.h", "--функции", "add,scale,first,ptrfn,get", "--библиотека", library, "-o", target + ".ф"];
        Assert.Equal(0, Cli.RunIn(directory, null, Binding("linux64", "libmy.so")).Code);
        // Expected output traced: add(2, 3) is 5 and scale(7, 3) is 21. first returns cells and
        // ptrfn moves one int ahead, so get(p) reads 20, and p differs from first(), giving 1.
        string main = "сообщить(Связи.C.add(2, 3))\nсообщить(Связи.C.scale(7, 3))\nпер p: адрес = Связи.C.ptrfn(Связи.C.first())\nсообщить(Связи.C.get(p))\nсообщить(?(p != Связи.C.first(), 1, 0))\n";
        File.WriteAllText(Path.Combine(directory, "главный.ф"), main);
        File.WriteAllText(Path.Combine(directory, "форт.проект"), "{ \"исходники\": [\"linux64.ф\", \"главный.ф\"], \"цели\": { \"linux64\": { \"выход\": \"вывод/п\", \"библиотеки\": [\"libmy.so\"], \"файлы\": [\"libmy.so\"] } } }");
        var (built, output, errors) = Cli.RunIn(directory, null, "проект", "форт.проект", "linux64");
        Assert.True(built == 0, errors);
        using var program = Process.Start(new ProcessStartInfo(output.Trim()) { RedirectStandardOutput = true })!;
        Assert.Equal("5\n21\n20\n1\n", program.StandardOutput.ReadToEnd());

        Assert.Equal(0, Cli.RunIn(directory, null, Binding("win64", "my.dll")).Code);
        // The win64 program is never run; it is compiled in process and read as a PE image.
        using var pe = new PEReader(new MemoryStream(Compiler.Compile([SourceFiles.Read(Path.Combine(directory, "win64.ф")), new Source("главный.ф", main)], new BuildOptions("win64"))));
        var imports = pe.PEHeaders.PEHeader!.ImportTableDirectory;
        // Decodes as ASCII the bytes from the import directory's address to the end of its
        // section. Each DLL and function name must appear there followed by a NUL.
        var table = System.Text.Encoding.ASCII.GetString(pe.GetSectionData(imports.RelativeVirtualAddress).GetContent().ToArray());
        Assert.All(new[] { "my.dll", "add", "scale", "ptrfn", "KERNEL32.dll" }, name => Assert.Contains(name + "\0", table));
    }

    /// <summary>A C function called with a wrong argument count, unreachable from a static linux64 program, or from win64 without a library.</summary>
    [Theory]
    [InlineData("linux64-obj", "пер y = add(1)", "«add» ожидает 2 аргумент(ов), передано 1", 2, 9)]
    [InlineData("linux64", "", "Внешняя функция «add» недоступна статической программе linux64", 1, 1)]
    [InlineData("win64", "", "Для win64 укажите библиотеку внешней функции «add»", 1, 1)]
    public void RefusesExternalFunctionsWithPosition(string target, string call, string message, int line, int column)
    {
        // The declaration names no library. For linux64-obj the call on the second line is refused
        // at column 9, after the eight characters of "пер y = ". The other targets are refused at
        // the declaration itself, at 1:1.
        var source = new Source("п.ф", "публично внешняя функция add(a: число<32>, b: число<32>): число<32>\n" + call);
        var problem = Assert.Throws<CompilationException>(() => Compiler.Compile([source], new BuildOptions(target)));
        Assert.Contains(message, problem.Message);
        Assert.Equal(("п.ф", line, column), (problem.SourceName, problem.Line, problem.Column));
    }
}
