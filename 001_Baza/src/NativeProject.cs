/*
 * Builds a native executable for one of three targets from a JSON project manifest. Build reads
 * and checks the manifest through the small JSON helpers at the bottom. Projects with a dotnet key
 * or a built-in kernel are handed to the separate baza-native compiler. All others have their
 * .ф/.бз sources compiled in memory to an object file in a temporary directory, which an external
 * linker turns into an executable; runtime libraries are then copied beside the output. All checks
 * run before compiling, so bad paths or names fail before the compiler or linker starts.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Baza;

internal static class NativeProject
{
    /// <summary>
    /// Entry stub used only for linux64: an exported main that calls baza. It moves rsp down by 8
    /// around the call because main is entered with rsp at 8 mod 16, and the System V x86-64
    /// convention wants 16-byte alignment at a call.
    /// </summary>
    private const string LinuxMain = "экспорт main\nвнешний baza\nфункция main\n    rsp -= 8\n    вызов baza\n    rsp += 8\n    возврат\nконец_функции";

    internal static int Build(string[] args, bool jsonDiagnostics = false)
    {
        if (args.Length != 2) throw new CompilationException("Использование: baza проект форт.проект ЦЕЛЬ");
        string manifest = Path.GetFullPath(args[0]);
        string target = args[1];
        // The mode selects the object format for Compiler.Compile and WriteArtifact; an unknown
        // target fails before the manifest is read.
        string mode = target switch
        {
            "win64" => "win64-obj",
            "linux64" => "linux64-obj",
            "macos-arm64" => "macos-arm64-obj",
            _ => throw new CompilationException($"Неизвестная цель проекта «{target}»")
        };
        bool windows = target == "win64";
        bool linux = target == "linux64";
        using JsonDocument document = ReadManifest(manifest);
        JsonElement root = document.RootElement;
        // A root object with a dotnet property hands the whole build to baza-native before any
        // other field is required.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dotnet", out _))
            return BuildWithNativeCompiler(manifest, target, jsonDiagnostics);
        string directory = Path.GetDirectoryName(manifest)!;
        JsonElement selected = Property(Property(root, "цели"), target);
        // A target whose ядро is exactly the string встроенное also delegates; reaching it needs
        // цели and the target entry, which Property above demands.
        if (selected.TryGetProperty("ядро", out JsonElement kernel) && kernel.ValueKind == JsonValueKind.String && kernel.GetString() == "встроенное")
            return BuildWithNativeCompiler(manifest, target, jsonDiagnostics);
        string[] sources = Paths(root, "исходники", directory);
        string[] libraries = Paths(selected, "библиотеки", directory, optional: true);
        string[] runtimeFiles = Paths(selected, "файлы", directory, optional: true);
        string output = Path.GetFullPath(ReadString(Property(selected, "выход"), "выход"), directory);
        // Without компоновщик the linker is link.exe for win64 and clang otherwise; a value with a
        // slash or backslash is resolved against the manifest directory, while a bare name is left
        // to the usual program search.
        string linker = selected.TryGetProperty("компоновщик", out JsonElement linkerElement) ? ReadString(linkerElement, "компоновщик") : windows ? "link.exe" : "clang";
        string[] options = Strings(selected, "параметры", optional: true);
        if (linker.Contains('/') || linker.Contains('\\')) linker = Path.GetFullPath(linker, directory);
        // At least one source is required, and each extension, lowered, must be .ф or .бз.
        if (sources.Length == 0 || sources.Any(path => Path.GetExtension(path).ToLowerInvariant() is not (".ф" or ".бз")))
            throw new CompilationException("В проекте требуются исходные файлы .ф или .бз");
        foreach (string library in libraries)
            if (!MatchesPlatform(library, target, false)) throw new CompilationException($"Библиотека «{library}» не соответствует цели «{target}»");
        foreach (string runtime in runtimeFiles)
            if (!MatchesPlatform(runtime, target, true)) throw new CompilationException($"Файл «{runtime}» не является динамической библиотекой цели «{target}»");
        // Each runtime file goes under its own file name into the output's directory.
        string[] runtimeDestinations = runtimeFiles.Select(path => Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileName(path))).ToArray();
        StringComparer names = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Rejects runtime files sharing a name, a runtime name equal to the output, an output that
        // is an input or the manifest, and an output with a source extension. Names compare
        // case-insensitively only on Windows; for example a/x.dll and b/x.dll both map to
        // out/x.dll, so Distinct yields fewer than Length + 1.
        if (runtimeDestinations.Append(output).Distinct(names).Count() != runtimeDestinations.Length + 1 ||
            sources.Concat(libraries).Concat(runtimeFiles).Append(manifest).Contains(output, names) ||
            Path.GetExtension(output).ToLowerInvariant() is ".ф" or ".бз")
            throw new CompilationException("Укажите отдельный путь результата и уникальные имена файлов развёртывания");

        BuildOptions buildOptions = new(mode, 0, false) { ReadFortImport = SourceFiles.ReadFortImport };
        // Compilation happens before the temporary directory exists, so a compile error leaves
        // nothing on disk.
        byte[] main = Compiler.Compile(sources.Select(SourceFiles.Read), buildOptions);
        DirectoryInfo temp = Directory.CreateTempSubdirectory("baza-project-");
        try
        {
            string artifact = Path.Combine(temp.FullName, windows ? "program.obj" : "program.o");
            string executable = Path.Combine(temp.FullName, windows ? "program.exe" : "program");
            SourceFiles.WriteArtifact(artifact, mode, main, true);
            string[] linkerArguments;
            // With /nodefaultlib and /entry:baza the program starts directly at baza without a C
            // runtime.
            if (windows) linkerArguments = ["/nologo", "/nodefaultlib", "/incremental:no", "/entry:baza", "/subsystem:console", "/out:" + executable, artifact];
            else if (linux)
            {
                string entry = Path.Combine(temp.FullName, "entry.o");
                SourceFiles.WriteArtifact(entry, mode, Compiler.Compile([new Source("вход.бз", LinuxMain)], buildOptions), true);
                // entry.o supplies main, and an $ORIGIN rpath makes the loader look for shared
                // libraries beside the executable, where runtime files are copied.
                linkerArguments = ["-no-pie", "-Wl,-rpath,$ORIGIN", "-o", executable, entry, artifact];
            }
            else linkerArguments = ["-arch", "arm64", "-mmacosx-version-min=11.0", "-Wl,-rpath,@loader_path", "-o", executable, artifact];
            ProcessStartInfo startup = new(linker) { UseShellExecute = false, WorkingDirectory = directory };
            // User options come first and libraries last, so order-sensitive linkers see the
            // objects before the libraries that resolve them.
            foreach (string argument in options.Concat(linkerArguments).Concat(libraries)) startup.ArgumentList.Add(argument);
            using Process process = Process.Start(startup) ?? throw new IOException("Не удалось запустить компоновщик");
            // The wait has no timeout and linker output is not redirected; any nonzero exit fails
            // the build.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new CompilationException($"Компоновщик завершился с кодом {process.ExitCode}");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            for (int index = 0; index < runtimeFiles.Length; ++index)
                if (!names.Equals(runtimeFiles[index], runtimeDestinations[index])) File.Copy(runtimeFiles[index], runtimeDestinations[index], true);
            SourceFiles.WriteArtifact(output, windows ? "win64" : "linux64", File.ReadAllBytes(executable), true);
            Console.WriteLine(output);
            return 0;
        }
        finally
        {
            // Only files are removed before the directory, since Delete without recursion needs it
            // empty.
            foreach (FileInfo item in temp.EnumerateFiles()) item.Delete();
            temp.Delete();
        }
    }

    /// <summary>
    /// Runs baza-native from the application directory with проект, the manifest and the target,
    /// optionally preceded by the JSON diagnostics flag, in the manifest's directory, and returns
    /// its exit code unchanged.
    /// </summary>
    private static int BuildWithNativeCompiler(string manifest, string target, bool jsonDiagnostics)
    {
        string native = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "baza-native.exe" : "baza-native");
        if (!File.Exists(native)) throw new CompilationException("Для сборки проекта рядом с утилитой требуется нативный компилятор «Форта».", file: manifest);
        ProcessStartInfo startup = new(native) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(manifest) };
        if (jsonDiagnostics) startup.ArgumentList.Add("--диагностика-json");
        startup.ArgumentList.Add("проект");
        startup.ArgumentList.Add(manifest);
        startup.ArgumentList.Add(target);
        using Process process = Process.Start(startup) ?? throw new IOException("Не удалось запустить нативный компилятор «Форта».");
        process.WaitForExit();
        return process.ExitCode;
    }

    private static JsonDocument ReadManifest(string manifest)
    {
        try { return JsonDocument.Parse(File.ReadAllText(manifest), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException problem) { throw new CompilationException($"Некорректный JSON проекта: {problem.Message}", manifest, (int)(problem.LineNumber ?? 0) + 1, (int)(problem.BytePositionInLine ?? 0) + 1); }
    }
    private static JsonElement Property(JsonElement parent, string key) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out JsonElement value) ? value : throw new CompilationException($"В проекте требуется поле «{key}»");
    /// <summary>
    /// Accepts only a JSON string with at least one character.
    /// </summary>
    private static string ReadString(JsonElement item, string key) => item.ValueKind == JsonValueKind.String && item.GetString() is {Length: > 0} value ? value : throw new CompilationException($"Поле «{key}» должно содержать непустую строку");
    /// <summary>
    /// Each entry is resolved against the manifest directory and must name an existing file.
    /// </summary>
    private static string[] Paths(JsonElement parent, string key, string directory, bool optional = false) => Strings(parent, key, optional).Select(item =>
    {
        string path = Path.GetFullPath(item, directory);
        return File.Exists(path) ? path : throw new CompilationException($"Не найден файл проекта «{path}»");
    }).ToArray();
    private static string[] Strings(JsonElement parent, string key, bool optional)
    {
        // A missing optional key gives an empty array, but a present one must still be an array of
        // non-empty strings; a non-object parent falls through to Property and throws.
        if (parent.ValueKind == JsonValueKind.Object && optional && !parent.TryGetProperty(key, out _)) return [];
        JsonElement value = Property(parent, key);
        return value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => ReadString(item, key)).ToArray()
            : throw new CompilationException($"Поле «{key}» должно быть массивом строк");
    }
    /// <summary>
    /// win64 accepts .dll for runtime files and .lib or .obj otherwise. linux64 accepts .so or a
    /// versioned name such as libz.so.1, whose extension .1 passes by the .so. check. macOS accepts
    /// .dylib; static .a and .o pass only when runtime is false.
    /// </summary>
    private static bool MatchesPlatform(string path, string target, bool runtime)
    {
        string name = Path.GetFileName(path).ToLowerInvariant();
        string extension = Path.GetExtension(name);
        return target == "win64"
            ? runtime ? extension == ".dll" : extension is ".lib" or ".obj"
            : target == "linux64"
                ? extension == ".so" || name.Contains(".so.", StringComparison.Ordinal) || !runtime && extension is ".a" or ".o"
                : extension == ".dylib" || !runtime && extension is ".a" or ".o";
    }
}
