/*
 * Builds a throwaway project whose one Python dependency comes from a local wheel, then runs the
 * CLI «пакет» command on it. Project writes a minimal wheel zip with a RECORD of per-file hashes.
 * It also writes a форт.проект asking for a version and a форт.лock-style форт.lock that pins the
 * wheel by its SHA-256. The tests check that a matching lock installs the package into fort-python
 * beside the output. They also check that a differing version, another target or a non-exact
 * version fails with exit code 1 and leaves no environment behind.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Baza.Tests;

public class PackageTests
{
    /// <summary>A project that asks for demo-pkg 1.0, with the wheel in .форт/wheels and a форт.lock pinning it.</summary>
    private static string Project(string requested = "1.0")
    {
        var directory = Cli.TempDirectory();
        var wheels = Directory.CreateDirectory(Path.Combine(directory, ".форт", "wheels")).FullName;
        var wheel = Path.Combine(wheels, "demo_pkg-1.0-py3-none-any.whl");
        var files = new Dictionary<string, string>
        {
            ["demo_pkg/__init__.py"] = "VALUE = 42\n",
            ["demo_pkg-1.0.dist-info/METADATA"] = "Metadata-Version: 2.1\nName: demo-pkg\nVersion: 1.0\n",
            ["demo_pkg-1.0.dist-info/WHEEL"] = "Wheel-Version: 1.0\nGenerator: test\nRoot-Is-Purelib: true\nTag: py3-none-any\n",
        };
        using (var archive = ZipFile.Open(wheel, ZipArchiveMode.Create))
        {
            var record = new StringBuilder();
            foreach (var (name, text) in files)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                using (var stream = archive.CreateEntry(name).Open()) stream.Write(bytes);
                // Each RECORD line is name, then the SHA-256 digest in URL-safe base64 without
                // padding, then the byte count; "VALUE = 42\n" is 11 bytes, so its line ends
                // ",11".
                record.Append($"{name},sha256={Convert.ToBase64String(SHA256.HashData(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_')},{bytes.Length}\n");
            }
            // RECORD is written after the loop so it can list every hashed file; its own line has
            // an empty hash and size.
            using var writer = new StreamWriter(archive.CreateEntry("demo_pkg-1.0.dist-info/RECORD").Open());
            writer.Write(record + "demo_pkg-1.0.dist-info/RECORD,,\n");
        }
        // `requested` becomes the project's version for demo-pkg, while the lock's «запрошено»
        // always says 1.0, so any other value disagrees with the lock.
        File.WriteAllText(Path.Combine(directory, "форт.проект"), $$"""{ "python": { "пакеты": { "demo-pkg": "{{requested}}" } } }""");
        // The lock is written only after the using block has closed the archive, so the sha256
        // covers the finished wheel; here it is lowercase hex, unlike the base64 in RECORD.
        File.WriteAllText(Path.Combine(directory, "форт.lock"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["версия"] = 1,
            ["цели"] = new Dictionary<string, object>
            {
                ["linux64"] = new Dictionary<string, object>
                {
                    ["cpython"] = "3.11",
                    ["запрошено"] = new Dictionary<string, string> { ["demo-pkg"] = "1.0" },
                    ["пакеты"] = new[] { new Dictionary<string, string>
                    {
                        ["имя"] = "demo-pkg", ["версия"] = "1.0", ["файл"] = Path.GetFileName(wheel),
                        ["адрес"] = "https://files.pythonhosted.org/packages/00/00/" + Path.GetFileName(wheel),
                        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(wheel)))
                    } }
                }
            }
        }));
        return directory;
    }

    [Fact]
    public void InstallsTheLockedWheelBesideTheOutput()
    {
        var directory = Project();
        // Arguments are the command, the project file, the target and the output path, relative to
        // the project directory.
        var (code, _, errors) = Cli.RunIn(directory, null, "пакет", "форт.проект", "linux64", "выход/программа");
        Assert.True(code == 0, errors);
        // The environment sits in fort-python inside the output's directory, and its .fort-python
        // marker holds the target name and a newline.
        var environment = Path.Combine(directory, "выход", "fort-python");
        Assert.Equal("VALUE = 42\n", File.ReadAllText(Path.Combine(environment, "packages", "demo_pkg", "__init__.py")));
        Assert.Equal("linux64\n", File.ReadAllText(Path.Combine(environment, ".fort-python")));
        Assert.True(File.Exists(Path.Combine(directory, "выход", "libfort_py.so")));
    }

    [Theory]
    [InlineData("2.0", "linux64", "расходятся с форт.lock")]
    [InlineData("1.0", "win64", "готовятся на этой целевой ОС x64")]
    [InlineData("1", "linux64", "точную версию пакета")]
    public void RefusesWhatTheLockOrMachineCannotServe(string requested, string target, string message)
    {
        // A requested "1" is written as "1 beta", which is not an exact version, so the run must
        // ask for one.
        var directory = Project(requested == "1" ? "1 beta" : requested);
        var (code, _, errors) = Cli.RunIn(directory, null, "пакет", "форт.проект", target, "выход/программа");
        Assert.Equal(1, code);
        Assert.Contains(message, errors);
        // A refused run must leave no partial fort-python environment.
        Assert.False(Directory.Exists(Path.Combine(directory, "выход", "fort-python")));
    }
}
