using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Baza;

/// <summary>
/// Compiles .бз sources for x86-64 into one of <see cref="Targets"/>: a static ELF executable, an
/// ELF64 relocatable object, a PE32+ console executable or a COFF AMD64 object. The root procedure
/// is the symbol baza: executables start there and exit with its result (EAX).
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
        if (!Targets.Contains(target))
            throw new CompilationException($"Цель «{target}» не поддерживается; доступны: {string.Join(", ", Targets)}");
        var assembler = new BazaAssembler();
        if (target == "linux64") assembler.Add(new Source("вход-linux64.бз", LinuxStart));
        foreach (var source in sources)
        {
            if (string.Equals(Path.GetExtension(source.Name), ".ф", StringComparison.OrdinalIgnoreCase))
                throw new CompilationException("Исходники «Форта» (.ф) этот компилятор пока не собирает", source.Name);
            assembler.Add(source);
        }
        bool executable = !target.EndsWith("-obj", StringComparison.Ordinal);
        assembler.Finish(executable);
        if (executable && !assembler.Labels.ContainsKey("baza"))
            throw new CompilationException("В программе нет корневой процедуры baza");
        byte[] image = target switch
        {
            "linux64" => ImageWriter.ElfExecutable(assembler),
            "linux64-obj" => ImageWriter.ElfObject(assembler, options.DebugInfo),
            "win64" => ImageWriter.PeExecutable(assembler),
            _ => ImageWriter.CoffObject(assembler)
        };
        return (image, assembler.Rows);
    }

    /// <summary>Where the code section is loaded: executables have a fixed address, object files count from 0.</summary>
    internal static long CodeAddress(string target) => target switch
    {
        "linux64" => ImageWriter.ElfBase + ImageWriter.ElfCode,
        "win64" => ImageWriter.PeBase + ImageWriter.PeSection,
        _ => 0
    };
}
