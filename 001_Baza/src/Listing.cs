using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Baza;

/// <summary>One source line of a listing: where its code starts in the code section and the bytes it produced.</summary>
public sealed record ListingRow(string Source, int Line, int Offset, byte[] Bytes, string Text);

/// <summary>The machine-code listing that the Studio shows for F6.</summary>
public static class Listing
{
    /// <summary>
    /// One line per row: line number, address, bytes and the source line; a header names each
    /// source. Executables show the address the code is loaded at, object files the section offset.
    /// </summary>
    public static string Format(IEnumerable<ListingRow> rows, string target)
    {
        long origin = Compiler.CodeAddress(target);
        var text = new StringBuilder();
        string? source = null;
        foreach (var row in rows)
        {
            if (row.Source != source)
                text.Append("# ").Append(source = row.Source).Append(" (").Append(target).Append(")\n");
            string bytes = string.Join(" ", row.Bytes.Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
            text.Append(string.Format(CultureInfo.InvariantCulture, "{0,5}  {1:X8}  {2,-30}  {3}\n", row.Line, origin + row.Offset, bytes, row.Text.TrimEnd()));
        }
        return text.ToString();
    }
}
