/*
 * Translates a flat directory of Go sources into a project by running an embedded Go translator
 * with the local go tool. Production files are filtered and checked first. The driver is then
 * written to a temporary directory and run in a pinned environment, and its stdout becomes the
 * intermediate text that CSharpProjectImport and SourceProjectImport turn into the target project.
 * The driver and its directory are removed whether the run succeeds or fails.
 */
using System.Reflection;
using System.Text;

namespace Baza;

internal static class GoProjectImport
{
    internal static void Convert(DirectoryInfo source, string target, string? tool)
    {
        FileInfo[] files = source.GetFiles("*.go", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint });
        // Ordinal name order keeps the argument order repeatable and fixes which file
        // production[0] is on the translation call below.
        FileInfo[] production = files.Where(file => !file.Name.EndsWith("_test.go", StringComparison.Ordinal)).OrderBy(file => file.Name, StringComparer.Ordinal).ToArray();
        if (production.Length == 0) throw new CompilationException("В проекте отсутствуют файлы Go.");
        HashSet<string> platforms = new(StringComparer.Ordinal) { "aix", "android", "darwin", "dragonfly", "freebsd", "illumos", "ios", "js", "linux", "netbsd", "openbsd", "plan9", "solaris", "wasip1", "windows", "386", "amd64", "arm", "arm64", "loong64", "mips", "mipsle", "mips64", "mips64le", "ppc64", "ppc64le", "riscv64", "s390x", "wasm" };
        // Names the go tool would skip or pick by platform are refused: net_linux_amd64.go splits
        // to net, linux, amd64 and linux matches, and a leading underscore or dot hides a file
        // from go.
        if (production.Any(file => file.Name.StartsWith('_') || file.Name.StartsWith('.') || Path.GetFileNameWithoutExtension(file.Name).Split('_').Skip(1).Any(platforms.Contains))) throw new CompilationException("В проекте Go есть файлы, выбираемые системой сборки. Укажите переносимый набор исходников.");
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImportGo.go");
        using StreamReader reader = new(stream!);
        DirectoryInfo holder = Directory.CreateTempSubdirectory("fort-go-import-");
        string driver = Path.Combine(holder.FullName, "translator.go");
        try
        {
            File.WriteAllText(driver, reader.ReadToEnd());
            // Modules, workspaces, proxy and cgo are off, and GOOS, GOARCH and GOFLAGS are
            // cleared, so only the local toolchain with host defaults is used.
            Dictionary<string, string> environment = new()
            {
                ["GOENV"] = "off",
                ["GOWORK"] = "off",
                ["GOFLAGS"] = "",
                ["GOPROXY"] = "off",
                ["GOTOOLCHAIN"] = "local",
                ["CGO_ENABLED"] = "0",
                ["GOOS"] = "",
                ["GOARCH"] = "",
                ["GO111MODULE"] = "off"
            };
            List<string> arguments = ["run", driver, "--"];
            arguments.AddRange(production.Select(file => file.FullName));
            ImportProcess.Execution execution = ImportProcess.Run(tool ?? "go", arguments, holder.FullName, Array.Empty<byte>(), TimeSpan.FromMinutes(2), environment: environment).GetAwaiter().GetResult();
            // go run adds its own "exit status N" line after the translator's message.
            if (execution.ExitCode != 0) throw new CompilationException(System.Text.RegularExpressions.Regex.Replace(Encoding.UTF8.GetString(execution.Errors).TrimEnd(), @"\s*exit status \d+$", ""));
            string intermediate = CSharpProjectImport.TranslateIntermediate(Encoding.UTF8.GetString(execution.Output), production[0].FullName);
            SourceProjectImport.WriteProject(source, target, "Go", intermediate, production.Select(file => file.Name), []);
        }
        finally
        {
            File.Delete(driver);
            holder.Delete();
        }
    }
}
