/*
 * Tests drive the Baza compiler three ways: through the CLI's "проект" command on a manifest,
 * through Compiler.Compile and CompileWithListing directly, and by handing its objects to as, ld
 * and lld-link, whose results are run or read back with PEReader and a small ELF reader. Start
 * runs a built program or tool and returns its exit code with stdout followed by stderr. Build
 * compiles one source named т.бз for a target, the name the refusal test expects in its positions.
 * Every test that writes files works in a fresh directory from Cli.TempDirectory.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using Xunit;

namespace Baza.Tests;

public class CompilerTests
{
    /// <summary>
    /// Program sums 1 through 10 in eax, with ecx counting while the signed check ecx &lt;= 10
    /// holds, giving 55. The called label then doubles it and subtracts 68, so the result is 55 * 2
    /// - 68 = 42, the exit code the linking tests expect.
    /// </summary>
    private const string Program = "код\nэкспорт baza\nфункция baza\n    eax <- 0\n    ecx <- 1\nцикл:\n    eax += ecx\n    ecx += 1\n" +
        "    если_знак ecx <= 10 цикл\n    вызов \"удвоить без 68\"\n    возврат\nконец_функции\n\"удвоить без 68\":\n    eax *= 2\n    eax -= 68\n    возврат\n";

    private static (int Code, string Output) Start(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Each stream is read to its end before WaitForExit, so the returned text is all of stdout
        // followed by all of stderr, never interleaved.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Every source gets the name т.бз, which RefusesWithSourcePosition compares against
    /// CompilationException.SourceName.
    /// </summary>
    private static byte[] Build(string target, string text) => Compiler.Compile([new Source("т.бз", text)], new BuildOptions(target));

    [Fact]
    public void ProjectLinksWithClangAndLldLink()
    {
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, "программа.бз"), Program);
        File.WriteAllText(Path.Combine(directory, "форт.проект"), """
            { // сумма 1..10, удвоенная, без 68
              "исходники": ["программа.бз"],
              "цели": { "linux64": { "выход": "вывод/программа" },
                        "win64": { "выход": "вывод/программа.exe", "компоновщик": "lld-link" } } }
            """);
        // The linux64 build prints the path of its output on stdout, and that trimmed path is
        // started directly.
        var (code, output, errors) = Cli.RunIn(directory, null, "проект", "форт.проект", "linux64");
        // The CLI's error stream is the assertion message, so a failed build shows its reason.
        Assert.True(code == 0, errors);
        Assert.Equal(42, Start(output.Trim()).Code);

        // The win64 result is never started; it is only read back and must be an AMD64 console
        // image.
        Assert.Equal(0, Cli.RunIn(directory, null, "проект", "форт.проект", "win64").Code);
        using var pe = new PEReader(File.OpenRead(Path.Combine(directory, "вывод", "программа.exe")));
        Assert.Equal(Machine.Amd64, pe.PEHeaders.CoffHeader.Machine);
        Assert.Equal(Subsystem.WindowsCui, pe.PEHeaders.PEHeader!.Subsystem);
        // The entry point is baza, whose code is the object's code as lld-link placed it.
        var code64 = Compiler.CompileWithListing([new Source("программа.бз", Program)], new BuildOptions("win64-obj")).Listing.SelectMany(row => row.Bytes).ToArray();
        Assert.Equal(code64, pe.GetSectionData(pe.PEHeaders.PEHeader.AddressOfEntryPoint).GetContent(0, code64.Length));
    }

    [Theory]
    [InlineData("{ \"исходники\": [", "linux64", "Некорректный JSON проекта")]
    [InlineData("{ \"исходники\": [\"нет.бз\"], \"цели\": { \"linux64\": { \"выход\": \"п\" } } }", "linux64", "Не найден файл проекта")]
    [InlineData("{ \"исходники\": [\"п.бз\"], \"цели\": { \"linux64\": { \"выход\": \"п\", \"библиотеки\": [\"п.бз\"] } } }", "linux64", "не соответствует цели «linux64»")]
    [InlineData("{ \"исходники\": [\"п.бз\"], \"цели\": { \"linux64\": { \"выход\": \"п.бз\" } } }", "linux64", "Укажите отдельный путь результата")]
    [InlineData("{ \"исходники\": [\"п.бз\"], \"цели\": { \"linux64\": { \"выход\": \"п\" } } }", "riscv", "Неизвестная цель проекта «riscv»")]
    public void ProjectRefusesWithItsMessage(string manifest, string target, string message)
    {
        // Every case writes the same п.бз holding Program, so only the manifest or the chosen
        // target makes the build fail. The cases are JSON cut off mid-array, a missing source, a
        // library entry the CLI says does not match the target, an output path equal to a source,
        // and an unknown target.
        var directory = Cli.TempDirectory();
        File.WriteAllText(Path.Combine(directory, "п.бз"), Program);
        File.WriteAllText(Path.Combine(directory, "форт.проект"), manifest);
        var (code, _, errors) = Cli.RunIn(directory, null, "проект", "форт.проект", target);
        // A refused project exits with code 1 and puts its message on the error stream.
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
    }

    [Fact]
    public void ListingShowsAddressBytesAndLine()
    {
        var (image, rows) = Compiler.CompileWithListing([new Source("л.бз", "код\nbaza:\n    eax <- 42 # ответ\n    возврат\n")], new BuildOptions("win64"));
        // Each row holds the source line number, the address, the bytes in hex and the source
        // text; lines without code (код, the label) show the address of the next byte. mov eax, 42
        // takes five bytes (b8 2a 00 00 00), so возврат sits at 140001000 + 5 = 140001005.
        Assert.Equal("# л.бз (win64)\n    1  140001000                                  код\n    2  140001000                                  baza:\n" +
            "    3  140001000  b8 2a 00 00 00                      eax <- 42 # ответ\n    4  140001005  c3                                  возврат\n", Listing.Format(rows, "win64"));
        // The six listed bytes must also appear at file offset 0x200 of the returned image, where
        // this win64 image holds its first code.
        Assert.Equal(rows.SelectMany(row => row.Bytes), image.Skip(0x200).Take(6));
    }

    [Fact]
    public void Linux64StartsAtBazaWithArgumentsAndExitsWithItsResult()
    {
        var file = Path.Combine(Cli.TempDirectory(), "программа");
        // WriteArtifact stores the compiled bytes as a linux64 executable at this path.
        SourceFiles.WriteArtifact(file, "linux64", Build("linux64", "baza:\n    eax <- edi\n    возврат"));
        // baza gets the argument count in edi and returns it as the exit status: the program path
        // plus "а" and "б" make 3.
        Assert.Equal(3, Start(file, "а", "б").Code);
    }

    /// <summary>Each emitted line form against the bytes GNU as gives for the same instruction.</summary>
    [Theory]
    [InlineData("rax <- 0", "mov rax, 0")]
    [InlineData("eax <- -1", "mov eax, -1")]
    [InlineData("rax <- 0x123456789", "mov rax, 0x123456789")]
    [InlineData("r10d <- 10", "mov r10d, 10")]
    [InlineData("edi <- eax\nrcx <- rsp\nedx <- r8d\nrbp <- rsp", "mov edi, eax\nmov rcx, rsp\nmov edx, r8d\nmov rbp, rsp")]
    [InlineData("eax <- 32 [rsp + 8]\nrax <- 64 [rsp + 0]\nr10d <- 32 [rsp + 200]", "mov eax, [rsp + 8]\nmov rax, [rsp]\nmov r10d, [rsp + 200]")]
    [InlineData("64 [rsp] <- rcx\n32 [rsp + 8] <- edx\n32 [rbp - 4] <- r10d", "mov [rsp], rcx\nmov [rsp + 8], edx\nmov [rbp - 4], r10d")]
    [InlineData("eax <- 32 [r13]\nrax <- 64 [r12 + 8]", "mov eax, [r13]\nmov rax, [r12 + 8]")]
    [InlineData("eax += r10d\neax -= r10d\neax *= r10d", "add eax, r10d\nsub eax, r10d\nimul eax, r10d")]
    [InlineData("rsp -= 8\nrsp += 1024\nrsp -= rax\neax *= 10\nrax *= 4", "sub rsp, 8\nadd rsp, 1024\nsub rsp, rax\nimul eax, eax, 10\nimul rax, rax, 4")]
    [InlineData("если rcx == 0 target", "cmp rcx, 0\nje target")]
    [InlineData("если_знак edx < 0 target", "cmp edx, 0\njl target")]
    [InlineData("если edx >= eax target", "cmp edx, eax\njae target")]
    [InlineData("если eax != -2147483648 target", "cmp eax, -2147483648\njne target")]
    [InlineData("если r10d == -1 target", "cmp r10d, -1\nje target")]
    [InlineData("если_знак eax > r10d target\nесли_знак eax <= r10d target\nесли_знак eax >= r10d target",
        "cmp eax, r10d\njg target\ncmp eax, r10d\njle target\ncmp eax, r10d\njge target")]
    [InlineData("если eax < 5 target\nесли eax <= 5 target\nесли ecx > 300 target\nесли_знак eax <-1 target",
        "cmp eax, 5\njb target\ncmp eax, 5\njbe target\ncmp ecx, 300\nja target\ncmp eax, -1\njl target")]
    [InlineData("прыжок target\nвызов target\nвозврат\nсистема", "jmp target\ncall target\nret\nsyscall")]
    [InlineData("из_стека rbp\nиз_стека r12\nбайты \"554889e5\"", "pop rbp\npop r12\npush rbp\nmov rbp, rsp")]
    [InlineData("инструкция mov eax, [rcx + rdx * 4]\nинструкция cdq\nинструкция idiv r10d", "mov eax, [rcx + rdx * 4]\ncdq\nidiv r10d")]
    [InlineData("инструкция push rbp\nинструкция and rsp, -16\nинструкция mov rdi, [rsi + r9 * 8 + 8]\nинструкция lea rsi, [rsp + 8]",
        "push rbp\nand rsp, -16\nmov rdi, [rsi + r9 * 8 + 8]\nlea rsi, [rsp + 8]")]
    [InlineData("инструкция movzx edx, byte [rdi]\nинструкция neg eax\nинструкция mov [rsp + r9 * 4], eax\nинструкция div r10d",
        "movzx edx, byte ptr [rdi]\nneg eax\nmov [rsp + r9 * 4], eax\ndiv r10d")]
    [InlineData("инструкция mov byte [rsi], 10\nинструкция mov [rsi], dl\nинструкция mov rdi, [rsp]", "mov byte ptr [rsi], 10\nmov [rsi], dl\nmov rdi, [rsp]")]
    [InlineData("инструкция lea rax, [target]\nинструкция mov rcx, [target]\nинструкция sete al\nинструкция setg r9b\nинструкция cdqe",
        "lea rax, [rip + target]\nmov rcx, [rip + target]\nsete al\nsetg r9b\ncdqe")]
    public void EncodesAsGnuAs(string baza, string intel)
    {
        var directory = Cli.TempDirectory();
        // The Intel-syntax text is prefixed with .intel_syntax noprefix so that as reads bare
        // register names and destination-first operands, as written in the inline data.
        File.WriteAllText(Path.Combine(directory, "t.s"), ".intel_syntax noprefix\n" + intel + "\n");
        // as must assemble the reference cleanly, or there is nothing to compare against.
        Assert.Equal(0, Start("as", "--64", "-o", Path.Combine(directory, "t.o"), Path.Combine(directory, "t.s")).Code);
        // Both objects are reduced to the hex of their .text section, so only instruction bytes
        // are compared, not symbols or relocations. The Baza side declares target external, so the
        // branches in the data compile against a name the source never defines.
        Assert.Equal(Text(File.ReadAllBytes(Path.Combine(directory, "t.o"))), Text(Build("linux64-obj", "код\nвнешний target\n" + baza)));

        // The code of section 1, .text in both files.
        static string Text(byte[] elf)
        {
            // In the ELF64 header the section header table offset is the 64-bit word at 0x28, and
            // each section header is 64 bytes. Adding 64 skips the null header 0 and lands on
            // header 1.
            var header = (int)BitConverter.ToInt64(elf, 0x28) + 64;
            // Within a section header, the file offset sits at 0x18 and the size at 0x20; together
            // they cut the section's bytes out of the file.
            return Convert.ToHexString(elf, (int)BitConverter.ToInt64(elf, header + 0x18), (int)BitConverter.ToInt64(elf, header + 0x20));
        }
    }

    /// <summary>Calls and jumps across objects: ld runs the ELF pair, lld-link resolves the COFF pair.</summary>
    [Fact]
    public void ObjectsLinkThroughExternalNames()
    {
        // The caller exports старт, the entry both linkers are given, and reaches сорок and выход
        // only through names defined in the other object. If eax is 42 it jumps to выход;
        // otherwise it sets eax to 1 and jumps there.
        const string caller = "экспорт старт\nвнешний сорок\nвнешний выход\nстарт:\n    вызов сорок\n    если eax == 42 выход\n    eax <- 1\n    прыжок выход\n";
        // The callee's сорок returns 42 in eax. выход moves eax into edi and makes Linux system
        // call 60, exit, so the ELF program's exit status is whatever eax held.
        const string callee = "экспорт сорок\nэкспорт выход\nфункция сорок\n    eax <- 42\n    возврат\nконец_функции\nвыход:\n    edi <- eax\n    eax <- 60\n    система\n";
        var directory = Cli.TempDirectory();
        // Object writes one compiled object into the shared directory and returns its path for the
        // linker's command line.
        string Object(string target, string name, string text)
        {
            var path = Path.Combine(directory, name);
            File.WriteAllBytes(path, Build(target, text));
            return path;
        }
        var program = Path.Combine(directory, "программа");
        // ld is given the entry name explicitly with -e старт.
        Assert.Equal(0, Start("ld", "-e", "старт", "-o", program, Object("linux64-obj", "a.o", caller), Object("linux64-obj", "b.o", callee)).Code);
        // Exit code 42 shows that both the call and the conditional jump crossed from one object
        // into the other.
        Assert.Equal(42, Start(program).Code);

        var exe = Path.Combine(directory, "программа.exe");
        // /nodefaultlib keeps lld-link from adding default libraries, so the two objects must
        // resolve each other's names on their own.
        var link = Start("lld-link", "/nodefaultlib", "/entry:старт", "/subsystem:console", "/out:" + exe, Object("win64-obj", "a.obj", caller), Object("win64-obj", "b.obj", callee));
        Assert.True(link.Code == 0, link.Output);
        using var pe = new PEReader(File.OpenRead(exe));
        var entry = pe.PEHeaders.PEHeader!.AddressOfEntryPoint;
        // The first 16 bytes cover the call and the compare-and-branch at the start of старт.
        var text = pe.GetSectionData(entry).GetContent(0, 16);
        // call сорок lands on "mov eax, 42"; je выход lands on "mov edi, eax".
        var callee42 = entry + 5 + BitConverter.ToInt32(text.ToArray(), 1);
        var exit = entry + 14 + BitConverter.ToInt32(text.ToArray(), 10);
        Assert.Equal([0xB8, 42], pe.GetSectionData(callee42).GetContent(0, 2).ToArray());
        Assert.Equal([0x89, 0xC7], pe.GetSectionData(exit).GetContent(0, 2).ToArray());
    }

    [Theory]
    [InlineData("linux64-obj", "код\nпривет мир", "Неизвестная строка «привет»", 2, 1)]
    [InlineData("linux64-obj", "прыжок нигде", "Метка «нигде» не определена", 1, 8)]
    [InlineData("linux64-obj", "а:\nа:", "Метка «а» уже определена (т.бз:1)", 2, 1)]
    [InlineData("linux64-obj", "eax <- 64 [rsp]", "Размеры операндов не совпадают", 1, 5)]
    [InlineData("linux64-obj", "инструкция jmp rax", "Неизвестная инструкция «jmp»", 1, 12)]
    [InlineData("linux64-obj", "функция f\nвозврат", "Функция «f» не закрыта строкой конец_функции", 1, 9)]
    [InlineData("linux64", "внешний f\nbaza:\nвызов f", "Внешнее имя «f» не определено", 3, 7)]
    [InlineData("win64", "возврат", "В программе нет корневой процедуры baza", 0, 0)]
    [InlineData("macos-arm64", "возврат", "Цель «macos-arm64» не поддерживается", 0, 0)]
    public void RefusesWithSourcePosition(string target, string text, string message, int line, int column)
    {
        // Build throws CompilationException instead of returning bytes.
        var problem = Assert.Throws<CompilationException>(() => Build(target, text));
        Assert.Contains(message, problem.Message);
        // A position-less refusal also has no source name, hence the null expected when line is 0.
        Assert.Equal((line, column, line > 0 ? "т.бз" : null), (problem.Line, problem.Column, problem.SourceName));
    }
}
