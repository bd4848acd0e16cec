using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Baza;

/// <summary>
/// DWARF 4 debug information for an ELF object: a line table from the listing rows (each source
/// line with code gets its address) and one compile unit over .text, so that a debugger resolves
/// «файл:строка» breakpoints, with each Fort function's variables at their RBP offsets, so that it
/// shows them and evaluates conditions on them. Addresses and section offsets are left to relocations.
/// </summary>
internal static class DwarfWriter
{
    /// <summary>A field of a debug section that the linker fills: ELF type 1 (R_X86_64_64) or 10 (R_X86_64_32) against a section.</summary>
    internal sealed record Fixup(int Offset, uint Type, string Section, long Addend);

    internal sealed record Sections(byte[] Abbrev, byte[] Info, List<Fixup> InfoFixups, byte[] Line, List<Fixup> LineFixups);

    internal static Sections Build(BazaAssembler code)
    {
        var rows = code.Rows.Where(row => row.Bytes.Length > 0).OrderBy(row => row.Offset).ToList();
        var files = rows.Select(row => row.Source).Distinct().ToList();
        string first = files.FirstOrDefault() ?? "";

        // 1: the compile unit; 2: a function (frame base RBP); 3: a variable at an RBP offset; 4: a base type.
        byte[] abbrev =
        [
            1, 0x11, 1, 0x25, 0x08, 0x13, 0x05, 0x03, 0x08, 0x1B, 0x08, 0x11, 0x01, 0x12, 0x07, 0x10, 0x17, 0, 0,
            2, 0x2E, 1, 0x03, 0x08, 0x11, 0x01, 0x12, 0x07, 0x40, 0x18, 0, 0,
            3, 0x34, 0, 0x03, 0x08, 0x49, 0x13, 0x02, 0x18, 0, 0,
            4, 0x24, 0, 0x03, 0x08, 0x3E, 0x0B, 0x0B, 0x0B, 0, 0,
            0
        ];

        var infoFixups = new List<Fixup>();
        var info = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
        info.Write(0);                // unit length, set below
        info.Write((ushort)4);
        infoFixups.Add(new Fixup((int)info.BaseStream.Position, 10, ".debug_abbrev", 0));
        info.Write(0);
        info.Write((byte)8);
        info.Write((byte)1);
        Text(info, "Baza");
        info.Write((ushort)0x0C);     // DW_LANG_C99: conditions are evaluated as C expressions
        Text(info, first);
        Text(info, Path.GetDirectoryName(first) ?? "");
        infoFixups.Add(new Fixup((int)info.BaseStream.Position, 1, ".text", 0));
        info.Write(0L);
        info.Write((long)code.Code.Count);
        infoFixups.Add(new Fixup((int)info.BaseStream.Position, 10, ".debug_line", 0));
        info.Write(0);
        // Число<32> lives sign-extended in its 64-bit slot; булево in the slot's low byte.
        var types = new Dictionary<FortType, int>();
        foreach (var (type, name, encoding, size) in new[] { (FortType.Int64, "число", 5, 8), (FortType.Bool, "булево", 2, 1), (FortType.String, "строка", 8, 8) })
        {
            types[type] = (int)info.BaseStream.Position;
            info.Write((byte)4);
            Text(info, name);
            info.Write((byte)encoding);
            info.Write((byte)size);
        }
        types[FortType.Int32] = types[FortType.Address] = types[FortType.Int64];
        foreach (var function in code.Variables.GroupBy(variable => variable.Function))
        {
            if (!code.Labels.TryGetValue(function.Key, out int start) || !code.FunctionSizes.TryGetValue(function.Key, out int size)) continue;
            info.Write((byte)2);
            Text(info, function.Key);
            infoFixups.Add(new Fixup((int)info.BaseStream.Position, 1, ".text", start));
            info.Write(0L);
            info.Write((long)size);
            info.Write([1, 0x56]);    // DW_OP_reg6: the frame base is RBP
            foreach (var variable in function)
            {
                info.Write((byte)3);
                Text(info, variable.Name);
                info.Write(types[variable.Type]);
                var location = new BinaryWriter(new MemoryStream());
                location.Write((byte)0x91); // DW_OP_fbreg
                Signed(location, variable.Offset);
                byte[] expression = ((MemoryStream)location.BaseStream).ToArray();
                Unsigned(info, expression.Length);
                info.Write(expression);
            }
            info.Write((byte)0);
        }
        info.Write((byte)0);
        Length(info);

        var lineFixups = new List<Fixup>();
        var line = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
        line.Write(0);
        line.Write((ushort)4);
        line.Write(0);                // header length, set below
        long header = line.BaseStream.Position;
        line.Write([1, 1, 1, unchecked((byte)-5), 14, 13, 0, 1, 1, 1, 1, 0, 0, 0, 1, 0, 0, 1]);
        line.Write((byte)0);          // no include directories: names are full paths
        foreach (string file in files)
        {
            Text(line, file);
            line.Write(new byte[3]);  // directory 0, no time, no size
        }
        line.Write((byte)0);
        long end = line.BaseStream.Position;
        line.BaseStream.Position = header - 4;
        line.Write((int)(end - header));
        line.BaseStream.Position = end;

        line.Write([0, 9, 2]);        // DW_LNE_set_address .text+0
        lineFixups.Add(new Fixup((int)line.BaseStream.Position, 1, ".text", 0));
        line.Write(0L);
        int address = 0, number = 1, index = 1;
        foreach (var row in rows)
        {
            int file = files.IndexOf(row.Source) + 1;
            if (file != index)
            {
                line.Write((byte)4);
                Unsigned(line, file);
                index = file;
            }
            if (row.Offset > address)
            {
                line.Write((byte)2);
                Unsigned(line, row.Offset - address);
                address = row.Offset;
            }
            if (row.Line != number)
            {
                line.Write((byte)3);
                Signed(line, row.Line - number);
                number = row.Line;
            }
            line.Write((byte)1);      // DW_LNS_copy
        }
        if (code.Code.Count > address)
        {
            line.Write((byte)2);
            Unsigned(line, code.Code.Count - address);
        }
        line.Write([0, 1, 1]);        // DW_LNE_end_sequence
        Length(line);
        return new Sections(abbrev, ((MemoryStream)info.BaseStream).ToArray(), infoFixups, ((MemoryStream)line.BaseStream).ToArray(), lineFixups);
    }

    private static void Text(BinaryWriter writer, string text)
    {
        writer.Write(Encoding.UTF8.GetBytes(text));
        writer.Write((byte)0);
    }

    /// <summary>Writes the unit length over the first four bytes: the size of everything after them.</summary>
    private static void Length(BinaryWriter writer)
    {
        long end = writer.BaseStream.Position;
        writer.BaseStream.Position = 0;
        writer.Write((int)(end - 4));
        writer.BaseStream.Position = end;
    }

    private static void Unsigned(BinaryWriter writer, long value)
    {
        do
        {
            byte part = (byte)(value & 0x7F);
            value >>= 7;
            writer.Write((byte)(value != 0 ? part | 0x80 : part));
        } while (value != 0);
    }

    private static void Signed(BinaryWriter writer, long value)
    {
        while (true)
        {
            byte part = (byte)(value & 0x7F);
            value >>= 7;
            bool done = value == 0 && (part & 0x40) == 0 || value == -1 && (part & 0x40) != 0;
            writer.Write((byte)(done ? part : part | 0x80));
            if (done) return;
        }
    }
}
