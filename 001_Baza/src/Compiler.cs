using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Baza;

/// <summary>
/// Compiles .бз and .ф sources for x86-64 into one of <see cref="Targets"/>: a static ELF
/// executable, an ELF64 relocatable object, a PE32+ console executable or a COFF AMD64 object.
/// Fort goes through <see cref="FortCompiler"/> and brings its runtime (ядро) along. The root
/// procedure is the symbol baza: executables start there and exit with its result (EAX).
/// </summary>
public static class Compiler
{
    public static IReadOnlyList<string> Targets { get; } = ["linux64", "linux64-obj", "win64", "win64-obj"];

    /// <summary>
    /// The linux64 entry: argc and argv from the initial stack go to baza in RDI and RSI, as a C
    /// runtime passes them to main, and baza's EAX becomes the exit code (syscall 60).
    /// </summary>
    private const string LinuxStart = "инструкция mov rdi, [rsp]\nинструкция lea rsi, [rsp + 8]\nвызов baza\nedi <- eax\neax <- 60\nсистема";

    public static byte[] Compile(IEnumerable<Source> sources, BuildOptions options) => CompileWithListing(sources, options).Image;

    public static (byte[] Image, IReadOnlyList<ListingRow> Listing) CompileWithListing(IEnumerable<Source> sources, BuildOptions options)
    {
        string target = options.Target;
        CheckTarget(target);
        var assembler = new BazaAssembler(target);
        if (target == "linux64") assembler.Add(new Source("вход-linux64.бз", LinuxStart));
        var fort = new List<Source>();
        foreach (var source in sources)
        {
            if (string.Equals(Path.GetExtension(source.Name), ".ф", StringComparison.OrdinalIgnoreCase)) fort.Add(source);
            else assembler.Add(source);
        }
        // Fort sources lower to Baza text whose rows name the .ф lines, and bring the runtime along.
        if (fort.Count > 0)
        {
            var (text, origins, variables, libraries) = FortCompiler.Lower(fort, options);
            assembler.Add(new Source("форт.бз", text), origins);
            assembler.Variables.AddRange(variables);
            foreach (var (name, library) in libraries) assembler.Libraries[name] = library;
            assembler.Add(Runtime(target.StartsWith("win64", StringComparison.Ordinal) ? "ядро-win64.бз" : "ядро-linux64.бз"));
            if (options.Forms) assembler.Add(Runtime("формы-win64.бз"));
        }
        bool executable = !target.EndsWith("-obj", StringComparison.Ordinal);
        var imports = target == "win64" ? ImageWriter.ImportThunks(assembler) : new List<(string, int)>();
        // Checked before Finish, whose first unresolved name would otherwise be the entry stub's call of baza.
        if (executable && !assembler.Labels.ContainsKey("baza"))
            throw new CompilationException("В программе нет корневой процедуры baza");
        assembler.Finish(executable);
        byte[] image = target switch
        {
            "linux64" => ImageWriter.ElfExecutable(assembler),
            "linux64-obj" => ImageWriter.ElfObject(assembler, options.DebugInfo),
            "win64" => ImageWriter.PeExecutable(assembler, imports, options.Forms),
            _ => ImageWriter.CoffObject(assembler)
        };
        return (image, assembler.Rows);
    }

    internal static void CheckTarget(string target)
    {
        if (!Targets.Contains(target))
            throw new CompilationException($"Цель «{target}» не поддерживается; доступны: {string.Join(", ", Targets)}");
    }

    /// <summary>The Fort runtime for the target, Baza source shipped inside the program (and beside it).</summary>
    private static Source Runtime(string name)
    {
        using var stream = typeof(Compiler).Assembly.GetManifestResourceStream(name)
            ?? throw new CompilationException($"В комплекте отсутствует ядро «Форта» {name}");
        using var reader = new StreamReader(stream);
        return new Source(name, reader.ReadToEnd());
    }

    /// <summary>Where the code section is loaded: executables have a fixed address, object files count from 0.</summary>
    internal static long CodeAddress(string target) => target switch
    {
        "linux64" => ImageWriter.ElfBase + ImageWriter.ElfCode,
        "win64" => ImageWriter.PeBase + ImageWriter.PeSection,
        _ => 0
    };
}
