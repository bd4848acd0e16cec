using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Baza;

/// <summary>Lays an assembled code section out as an ELF or PE executable or an ELF or COFF object file.</summary>
internal static class ImageWriter
{
    internal const long ElfBase = 0x400000, PeBase = 0x140000000;
    internal const int ElfCode = 0x80, PeSection = 0x1000;
    private const int PeFileAlignment = 0x200;

    /// <summary>One read-and-execute segment holding the headers and the code; the entry stub comes first.</summary>
    internal static byte[] ElfExecutable(BazaAssembler code)
    {
        var (stream, writer) = Open();
        long size = ElfCode + code.Code.Count;
        ElfHeader(writer, 2, ElfBase + ElfCode, 1, 0, 0, 0);
        writer.Write(1u); // PT_LOAD
        writer.Write(5u); // R + X
        writer.Write(0UL);
        writer.Write(ElfBase);
        writer.Write(ElfBase);
        writer.Write(size);
        writer.Write(size);
        writer.Write(0x1000UL);
        Pad(writer, ElfCode);
        writer.Write(code.Code.ToArray());
        return stream.ToArray();
    }

    /// <summary>
    /// .text, its RELA relocations, the symbols (exported names and baza global, external names
    /// undefined) and an empty .note.GNU-stack, which keeps the stack non-executable.
    /// </summary>
    internal static byte[] ElfObject(BazaAssembler code, bool debug = false)
    {
        var (stream, writer) = Open();
        var names = new List<byte> { 0 };
        var symbols = Globals(code).Concat(Undefined(code)).ToList();
        var dwarf = debug ? DwarfWriter.Build(code) : null;
        // Debug sections point into .text, .debug_abbrev and .debug_line through local section
        // symbols, which come before the global ones.
        string[] sectionSymbols = dwarf is null ? [] : [".text", ".debug_abbrev", ".debug_line"];
        var sections = new List<(string Name, uint Type, ulong Flags, long Offset, long Size, uint Link, uint Info, ulong Align, ulong Entry)>();
        ElfHeader(writer, 1, 0, 0, 0, 0, 0);
        long text = stream.Position;
        writer.Write(code.Code.ToArray());
        sections.Add((".text", 1, 6, text, code.Code.Count, 0, 0, 16, 0));
        Pad(writer, 8);
        long relocations = stream.Position;
        foreach (var (field, name, after, data) in code.Relocations)
        {
            writer.Write((ulong)field);
            // R_X86_64_PC32 for an address operand, R_X86_64_PLT32 for a branch, as GNU as writes them.
            writer.Write((ulong)(symbols.IndexOf(name) + 1 + sectionSymbols.Length) << 32 | (data ? 2u : 4u));
            writer.Write(-4L - after);
        }
        sections.Add((".rela.text", 4, 0x40, relocations, stream.Position - relocations, 3, 1, 8, 24));
        if (dwarf is not null)
        {
            void Debug(string name, byte[] data, List<DwarfWriter.Fixup>? fixups)
            {
                long start = stream.Position;
                writer.Write(data);
                sections.Add((name, 1, 0, start, data.Length, 0, 0, 1, 0));
                if (fixups is null) return;
                Pad(writer, 8);
                long rela = stream.Position;
                foreach (var fixup in fixups)
                {
                    writer.Write((ulong)fixup.Offset);
                    writer.Write((ulong)(System.Array.IndexOf(sectionSymbols, fixup.Section) + 1) << 32 | fixup.Type);
                    writer.Write(fixup.Addend);
                }
                sections.Add((".rela" + name, 4, 0x40, rela, stream.Position - rela, 3, (uint)sections.Count, 8, 24));
            }
            Debug(".debug_abbrev", dwarf.Abbrev, null);
            Debug(".debug_info", dwarf.Info, dwarf.InfoFixups);
            Debug(".debug_line", dwarf.Line, dwarf.LineFixups);
            Pad(writer, 8);
        }
        long table = stream.Position;
        writer.Write(new byte[24]);
        foreach (string name in sectionSymbols)
        {
            writer.Write(0);
            writer.Write((byte)3); // STB_LOCAL, STT_SECTION
            writer.Write((byte)0);
            writer.Write((ushort)(sections.FindIndex(section => section.Name == name) + 1));
            writer.Write(0UL);
            writer.Write(0UL);
        }
        foreach (string name in symbols)
        {
            bool defined = code.Labels.TryGetValue(name, out int offset);
            writer.Write(Add(names, name));
            writer.Write((byte)(0x10 | (code.FunctionSizes.ContainsKey(name) ? 2 : 0))); // STB_GLOBAL, STT_FUNC or STT_NOTYPE
            writer.Write((byte)0);
            writer.Write((ushort)(defined ? 1 : 0));
            writer.Write((ulong)offset);
            writer.Write((ulong)(code.FunctionSizes.TryGetValue(name, out int size) ? size : 0));
        }
        int symbolTable = sections.Count + 1;
        sections.Add((".symtab", 2, 0, table, stream.Position - table, (uint)symbolTable + 1, (uint)sectionSymbols.Length + 1, 8, 24));
        long strings = stream.Position;
        writer.Write(names.ToArray());
        sections.Add((".strtab", 3, 0, strings, names.Count, 0, 0, 1, 0));
        sections.Add((".note.GNU-stack", 1, 0, stream.Position, 0, 0, 0, 1, 0));
        var sectionNames = new List<byte> { 0 };
        long sectionStrings = stream.Position;
        int[] nameOffsets = sections.Select(section => Add(sectionNames, section.Name)).Append(Add(sectionNames, ".shstrtab")).ToArray();
        writer.Write(sectionNames.ToArray());
        sections.Add((".shstrtab", 3, 0, sectionStrings, sectionNames.Count, 0, 0, 1, 0));
        Pad(writer, 8);
        long headers = stream.Position;
        writer.Write(new byte[64]);
        for (int index = 0; index < sections.Count; ++index)
        {
            var section = sections[index];
            // Relocation sections link to the symbol table; the symbol table to the string table.
            uint link = section.Type == 4 ? (uint)symbolTable : section.Link;
            Section(writer, nameOffsets[index], section.Type, section.Flags, section.Offset, section.Size, link, section.Info, section.Align, section.Entry);
        }
        stream.Position = 0x28;
        writer.Write(headers);
        stream.Position = 0x3C;
        writer.Write((ushort)(sections.Count + 1));
        writer.Write((ushort)sections.Count);
        return stream.ToArray();
    }

    /// <summary>
    /// Gives each external name of a win64 executable a thunk at the end of the code, jmp [slot],
    /// through which calls reach the function of that name in its <see cref="Library"/>; PeExecutable fills in
    /// the slots' import table. Call before Finish, which then finds the names defined.
    /// </summary>
    internal static List<(string Name, int Thunk)> ImportThunks(BazaAssembler code)
    {
        var thunks = new List<(string Name, int Thunk)>();
        foreach (string name in code.Externals.Where(name => !code.Labels.ContainsKey(name)).OrderBy(name => name, System.StringComparer.Ordinal))
        {
            code.Labels[name] = code.Code.Count;
            thunks.Add((name, code.Code.Count));
            code.Code.AddRange(new byte[] { 0xFF, 0x25, 0, 0, 0, 0 });
        }
        return thunks;
    }

    /// <summary>
    /// A PE32+ console (or window) program: .text, and .idata when there are imports (see
    /// <see cref="ImportThunks"/>). The entry point is baza, and the value it returns in EAX ends
    /// the process as its exit code.
    /// </summary>
    internal static byte[] PeExecutable(BazaAssembler code, IReadOnlyList<(string Name, int Thunk)> imports, bool window = false)
    {
        var (stream, writer) = Open();
        int raw = Align(code.Code.Count, PeFileAlignment), idata = PeSection + Align(code.Code.Count, PeSection);
        int iat = 0;
        byte[] table = imports.Count > 0 ? ImportTable(code, imports, idata, out iat) : new byte[0];
        int tableRaw = Align(table.Length, PeFileAlignment);
        writer.Write((ushort)0x5A4D); // MZ
        stream.Position = 0x3C;
        writer.Write(0x40);
        writer.Write(0x4550); // PE\0\0
        writer.Write((ushort)0x8664);
        writer.Write((ushort)(table.Length > 0 ? 2 : 1));
        writer.Write(new byte[12]);
        writer.Write((ushort)240);
        writer.Write((ushort)0x23); // relocations stripped, executable, large address aware
        writer.Write((ushort)0x20B);
        writer.Write((ushort)1);
        writer.Write(raw);
        writer.Write(tableRaw);
        writer.Write(0);
        writer.Write(PeSection + code.Labels["baza"]);
        writer.Write(PeSection);
        writer.Write(PeBase);
        writer.Write(PeSection);
        writer.Write(PeFileAlignment);
        writer.Write(6);  // operating system 6.0
        writer.Write(0);
        writer.Write(6);  // subsystem 6.0
        writer.Write(0);
        writer.Write(idata + Align(table.Length, PeSection));
        writer.Write(PeFileAlignment);
        writer.Write(0);
        writer.Write((ushort)(window ? 2 : 3)); // Windows GUI or console
        writer.Write((ushort)0x8100); // NX compatible, terminal server aware
        foreach (long value in new long[] { 0x100000, 0x1000, 0x100000, 0x1000 }) writer.Write(value);
        writer.Write(0);
        writer.Write(16);
        var directories = new int[32];
        if (table.Length > 0)
        {
            // 1: the import directory (a descriptor per library and the closing one); 12: the IAT, which the
            // loader fills in.
            int libraries = imports.Select(import => Library(code, import.Name)).Distinct().Count();
            (directories[2], directories[3], directories[24], directories[25]) = (idata, 20 * (libraries + 1), iat, (imports.Count + libraries) * 8);
        }
        foreach (int value in directories) writer.Write(value);
        Section(".text", code.Code.Count, PeSection, raw, PeFileAlignment, 0x60000020); // code, execute, read
        if (table.Length > 0) Section(".idata", table.Length, idata, tableRaw, PeFileAlignment + raw, 0xC0000040); // data, read, write
        Pad(writer, PeFileAlignment);
        writer.Write(code.Code.ToArray());
        Pad(writer, PeFileAlignment);
        writer.Write(table);
        Pad(writer, PeFileAlignment);
        return stream.ToArray();

        void Section(string name, int size, int address, int rawSize, int rawAddress, uint characteristics)
        {
            writer.Write(Encoding.ASCII.GetBytes(name.PadRight(8, '\0')));
            writer.Write(size);
            writer.Write(address);
            writer.Write(rawSize);
            writer.Write(rawAddress);
            writer.Write(new byte[12]);
            writer.Write(characteristics);
        }
    }

    /// <summary>The library that serves an imported name: the one declared for it, the forms runtime for fort_forms_*, else kernel32.</summary>
    internal static string Library(BazaAssembler code, string name) => code.Libraries.TryGetValue(name, out var library) ? library
        : name.StartsWith("fort_forms_", System.StringComparison.Ordinal) ? "fort_forms.dll" : "KERNEL32.dll";

    /// <summary>
    /// The .idata at <paramref name="address"/>: descriptors, lookup tables, IAT, hint/name entries
    /// and the DLL names. Each thunk's disp32 is pointed at its IAT slot.
    /// </summary>

    private static byte[] ImportTable(BazaAssembler code, IReadOnlyList<(string Name, int Thunk)> imports, int address, out int iat)
    {
        // One descriptor a library; each library's lookup and address tables end with a zero slot.
        var groups = imports.Select((import, index) => (import.Name, Index: index)).GroupBy(import => Library(code, import.Name)).ToList();
        int slots = (imports.Count + groups.Count) * 8, lookup = address + 20 * (groups.Count + 1);
        iat = lookup + slots;
        var names = new List<byte>();
        var entries = new List<long>();
        var slotOf = new int[imports.Count];
        foreach (var group in groups)
        {
            foreach (var (name, index) in group)
            {
                slotOf[index] = entries.Count;
                entries.Add(iat + slots + names.Count);
                names.AddRange(new byte[2]); // hint
                names.AddRange(Encoding.ASCII.GetBytes(name + "\0"));
                if (names.Count % 2 != 0) names.Add(0);
            }
            entries.Add(0);
        }
        var (stream, writer) = Open();
        int dll = iat + slots + names.Count, first = 0;
        foreach (var group in groups)
        {
            foreach (int value in new[] { lookup + 8 * first, 0, 0, dll, iat + 8 * first }) writer.Write(value);
            dll += group.Key.Length + 1;
            first += group.Count() + 1;
        }
        writer.Write(new byte[20]);
        for (int copy = 0; copy < 2; ++copy)
            foreach (long entry in entries) writer.Write(entry);
        writer.Write(names.ToArray());
        foreach (var group in groups) writer.Write(Encoding.ASCII.GetBytes(group.Key + "\0"));
        for (int index = 0; index < imports.Count; ++index)
        {
            int field = imports[index].Thunk + 2, value = iat + 8 * slotOf[index] - (PeSection + field + 4);
            for (int shift = 0; shift < 4; ++shift) code.Code[field + shift] = (byte)(value >> 8 * shift);
        }
        return stream.ToArray();
    }

    /// <summary>One .text section with IMAGE_REL_AMD64_REL32 relocations; external names are undefined symbols.</summary>
    internal static byte[] CoffObject(BazaAssembler code)
    {
        var (stream, writer) = Open();
        var symbols = Globals(code).Concat(Undefined(code)).ToList();
        var names = new List<byte> { 0, 0, 0, 0 };
        int relocations = 60 + code.Code.Count, table = relocations + 10 * code.Relocations.Count;
        writer.Write((ushort)0x8664);
        writer.Write((ushort)1);
        writer.Write(0);
        writer.Write(table);
        writer.Write(symbols.Count);
        writer.Write(0);
        writer.Write(Encoding.ASCII.GetBytes(".text\0\0\0"));
        writer.Write(0L);
        writer.Write(code.Code.Count);
        writer.Write(60);
        writer.Write(relocations);
        writer.Write(0);
        writer.Write((ushort)code.Relocations.Count);
        writer.Write((ushort)0);
        writer.Write(0x60500020); // code, 16-byte alignment, execute, read
        writer.Write(code.Code.ToArray());
        foreach (var (field, name, after, _) in code.Relocations)
        {
            writer.Write(field);
            writer.Write(symbols.IndexOf(name));
            writer.Write((ushort)(4 + after)); // IMAGE_REL_AMD64_REL32, REL32_1..5 when bytes follow the field
        }
        foreach (string name in symbols)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            if (bytes.Length <= 8) writer.Write(bytes.Concat(new byte[8 - bytes.Length]).ToArray());
            else
            {
                writer.Write(0);
                writer.Write(names.Count);
                names.AddRange(bytes.Append((byte)0));
            }
            bool defined = code.Labels.TryGetValue(name, out int offset);
            writer.Write(offset);
            writer.Write((short)(defined ? 1 : 0));
            writer.Write((ushort)(code.FunctionSizes.ContainsKey(name) ? 0x20 : 0));
            writer.Write((byte)2); // external
            writer.Write((byte)0);
        }
        writer.Write(names.Count);
        writer.Write(names.Skip(4).ToArray());
        return stream.ToArray();
    }

    /// <summary>The exported names and baza, in that order, each once.</summary>
    private static IEnumerable<string> Globals(BazaAssembler code) =>
        code.Exports.Concat(code.Labels.ContainsKey("baza") ? ["baza"] : new string[0]).Distinct();

    private static IEnumerable<string> Undefined(BazaAssembler code) => code.Externals.Where(name => !code.Labels.ContainsKey(name));

    private static (MemoryStream, BinaryWriter) Open()
    {
        var stream = new MemoryStream();
        return (stream, new BinaryWriter(stream));
    }

    private static void ElfHeader(BinaryWriter writer, ushort type, long entry, ushort programs, long sectionOffset, ushort sections, ushort names)
    {
        writer.Write(new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
        writer.Write(type);
        writer.Write((ushort)62); // x86-64
        writer.Write(1);
        writer.Write(entry);
        writer.Write(programs == 0 ? 0L : 64L);
        writer.Write(sectionOffset);
        writer.Write(0);
        writer.Write((ushort)64);
        writer.Write((ushort)56);
        writer.Write(programs);
        writer.Write((ushort)64);
        writer.Write(sections);
        writer.Write(names);
    }

    private static void Section(BinaryWriter writer, int name, uint type, ulong flags, long offset, long size, uint link, uint info, ulong align, ulong entry)
    {
        writer.Write(name);
        writer.Write(type);
        writer.Write(flags);
        writer.Write(0UL);
        writer.Write(offset);
        writer.Write(size);
        writer.Write(link);
        writer.Write(info);
        writer.Write(align);
        writer.Write(entry);
    }

    private static int Add(List<byte> table, string name)
    {
        int offset = table.Count;
        table.AddRange(Encoding.UTF8.GetBytes(name));
        table.Add(0);
        return offset;
    }

    private static void Pad(BinaryWriter writer, int alignment) => writer.Write(new byte[Align((int)writer.BaseStream.Position, alignment) - writer.BaseStream.Position]);

    private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;
}
