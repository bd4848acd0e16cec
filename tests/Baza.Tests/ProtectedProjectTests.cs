/*
 * Exercises the «защита» commands on a small project folder with one source that returns 42. The
 * tests create key files, pack the folder into a .бпроект, then verify, list, read, build and
 * rekey it. They also check that a piped passphrase opens the package only when it is the same
 * phrase. Flipping single bytes anywhere in the package must make listing fail with no output.
 * Misuse must give the expected messages.
 */
using System.Diagnostics;
using Xunit;

namespace Baza.Tests;

public class ProtectedProjectTests
{
    private static string Folder()
    {
        var root = Cli.TempDirectory();
        var project = Directory.CreateDirectory(Path.Combine(root, "проект")).FullName;
        // The source sets eax to 42 and returns, which is the exit code checked after the build.
        File.WriteAllText(Path.Combine(project, "главный.бз"), "код\nbaza:\n    eax <- 42\n    возврат\n");
        File.WriteAllText(Path.Combine(project, "форт.проект"), """{ "исходники": ["главный.бз"] }""");
        return root;
    }

    [Fact]
    public void KeyFileProjectIsListedReadBuiltAndRekeyed()
    {
        var root = Folder();
        (int Code, string Output, string Errors) Run(params string[] args) => Cli.RunIn(root, null, ["защита", .. args]);
        Assert.Equal(0, Run("ключ", "к.бключ").Code);
        Assert.Equal(0, Run("создать", "проект", "-o", "п.бпроект", "--ключ", "к.бключ").Code);
        Assert.Contains("Файлов 2", Run("проверить", "п.бпроект", "--ключ", "к.бключ").Output);
        // Listing prints size, a tab and the name per file; 46 is the UTF-8 length of the source
        // above (7 + 6 + 14 + 19 bytes) and 49 that of the project file.
        Assert.Equal("46\tглавный.бз\n49\tфорт.проект\n", Run("список", "п.бпроект", "--ключ", "к.бключ").Output);
        Assert.Equal(File.ReadAllText(Path.Combine(root, "проект", "главный.бз")), Run("читать", "п.бпроект", "--ключ", "к.бключ", "--файл", "главный.бз").Output);

        // Only linux64 is built here; a macos target is refused with the usage text further down.
        Assert.Equal(0, Run("собрать", "п.бпроект", "--ключ", "к.бключ", "-target", "linux64", "-o", "программа").Code);
        // The built program runs as a native executable straight from root.
        using (var program = Process.Start(Path.Combine(root, "программа"))!)
        {
            program.WaitForExit();
            Assert.Equal(42, program.ExitCode);
        }

        Assert.Equal(0, Run("ключ", "к2.бключ").Code);
        Assert.Equal(0, Run("сменить-ключ", "п.бпроект", "--ключ", "к.бключ", "--новый-ключ", "к2.бключ").Code);
        // After the rekey the old key no longer opens the package.
        Assert.Contains("Неверный ключ", Run("проверить", "п.бпроект", "--ключ", "к.бключ").Errors);
        Assert.Equal(0, Run("проверить", "п.бпроект", "--ключ", "к2.бключ").Code);
    }

    [Fact]
    public void PipedPassphraseOpensOnlyWithTheSamePhrase()
    {
        var root = Folder();
        // The first argument is piped in as the passphrase.
        Assert.Equal(0, Cli.Pipe("секрет", root, null, "защита", "создать", "проект", "-o", "п.бпроект", "--ввод-из-канала").Code);
        Assert.Contains("главный.бз", Cli.Pipe("секрет", root, null, "защита", "список", "п.бпроект", "--ввод-из-канала").Output);
        // A phrase differing by one character must fail with no output.
        var (code, output, errors) = Cli.Pipe("секрет!", root, null, "защита", "список", "п.бпроект", "--ввод-из-канала");
        Assert.Equal(1, code);
        Assert.Empty(output);
        Assert.Contains("Неверный ключ или защищённый проект изменён", errors);
        // A key file used on a passphrase package must be told it is passphrase-protected; if the
        // key cannot be made the ternary yields "" and the assertion fails.
        Assert.Contains("защищён парольной фразой", Cli.RunIn(root, null, "защита", "ключ", "к.бключ").Code == 0
            ? Cli.RunIn(root, null, "защита", "список", "п.бпроект", "--ключ", "к.бключ").Errors : "");
    }

    [Fact]
    public void RefusesTamperingKeyInsideTheFolderAndBadUsage()
    {
        var root = Folder();
        (int Code, string Output, string Errors) Run(params string[] args) => Cli.RunIn(root, null, ["защита", .. args]);
        Assert.Equal(0, Run("ключ", "к.бключ").Code);
        Assert.Equal(0, Run("создать", "проект", "-o", "п.бпроект", "--ключ", "к.бключ").Code);
        var package = Path.Combine(root, "п.бпроект");
        // Offsets 9, 20, 80 and the last byte; each flip is made on a fresh copy of the unchanged
        // package.
        foreach (var offset in new[] { 9, 20, 80, (int)new FileInfo(package).Length - 1 })
        {
            var bytes = File.ReadAllBytes(package);
            bytes[offset] ^= 1;
            File.WriteAllBytes(Path.Combine(root, "изменён.бпроект"), bytes);
            var (code, output, _) = Run("список", "изменён.бпроект", "--ключ", "к.бключ");
            Assert.Equal(1, code);
            Assert.Empty(output);
        }
        // A key file inside the folder being packed must be refused with advice to keep it apart.
        Assert.Contains("Храните его отдельно от проекта", Run("ключ", Path.Combine("проект", "к.бключ")).Code == 0
            ? Run("создать", "проект", "-o", "другой.бпроект", "--ключ", Path.Combine("проект", "к.бключ")).Errors : "");
        // Writing a key over an existing file is refused.
        Assert.Contains("Файл ключа уже существует", Run("ключ", "к.бключ").Errors);
        Assert.StartsWith("Использование: baza защита", Run("собрать", "п.бпроект", "--ключ", "к.бключ", "-target", "macos", "-o", "x").Errors);
        // Without a key, a pipe flag or a terminal, creating a package cannot ask for a phrase.
        Assert.Contains("нужен терминал", Cli.Pipe("", root, null, "защита", "создать", "проект", "-o", "т.бпроект").Errors);
    }
}
