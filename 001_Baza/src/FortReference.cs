using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Baza;

/// <summary>A place in a Fort source, line and column from 1.</summary>
public sealed record FortSourcePoint(string File, int Line, int Column);

/// <summary>A name found by <see cref="FortCompiler.FindSymbol"/>: what it is, its type, where it is declared and used.</summary>
public sealed record FortSymbolInfo(string Name, string Kind, string Type, FortSourcePoint Declaration, IReadOnlyList<FortSourcePoint> Uses);

/// <summary>A completion or hint row: the name to insert, its signature, what it does, an example.</summary>
public sealed record FortSyntaxCard(string Name, string Signature, string Description, string Example)
{
    public string Section { get; init; } = "";
}

/// <summary>
/// One entry of the Fort reference: a construct, a type or a library call that the compiler
/// accepts. Owner is the type the entry works on (число, булево, строка) or empty; Path holds the
/// section keys (Russian in both languages), PathLabels their English labels.
/// </summary>
public sealed class FortReferenceCard
{
    public string Name { get; init; } = "";
    public string FullName { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Signature { get; init; } = "";
    public string Description { get; init; } = "";
    public string Example { get; init; } = "";
    public string[] Path { get; init; } = [];
    public string[]? PathLabels { get; init; }
    public string Failure { get; init; } = "";
    public string[]? Targets { get; init; }
    public string Section => string.Join("/", Path);
}

/// <summary>
/// The reference of the Fort subset, shipped as FortReference.tsv (Russian) and
/// FortReference.en.tsv: full name, owner, section path, signature, description, example ("↵"
/// for a line break), failures and limits, targets, and in English the section labels.
/// </summary>
public static class FortReferenceCatalog
{
    private static readonly Lazy<IReadOnlyList<FortReferenceCard>> Russian = new(() => Read("FortReference.tsv"));
    private static readonly Lazy<IReadOnlyList<FortReferenceCard>> English = new(() => Read("FortReference.en.tsv"));

    public static IReadOnlyList<FortReferenceCard> GetCards(bool english) => english ? English.Value : Russian.Value;

    private static IReadOnlyList<FortReferenceCard> Read(string name)
    {
        using var stream = typeof(FortReferenceCatalog).Assembly.GetManifestResourceStream(name)
            ?? throw new CompilationException($"В комплекте отсутствует справочник «Форта» {name}");
        using var reader = new StreamReader(stream);
        var cards = new List<FortReferenceCard>();
        while (reader.ReadLine() is { } line)
        {
            string[] fields = line.Replace("↵", "\n").Split('\t');
            if (fields.Length < 8 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            cards.Add(new FortReferenceCard
            {
                Name = fields[0].Substring(fields[0].LastIndexOf('.') + 1),
                FullName = fields[0],
                Owner = fields[1],
                Path = fields[2].Split('/'),
                Signature = fields[3],
                Description = fields[4],
                Example = fields[5],
                Failure = fields[6],
                Targets = fields[7].Length > 0 ? fields[7].Split(',') : null,
                PathLabels = fields.Length > 8 ? fields[8].Split('/') : null
            });
        }
        return cards;
    }

    /// <summary>
    /// The cards matching the query, best first, catalog order within a rank: the name (or the
    /// end of the full name) equal to the query, then names starting with it, then names and full
    /// names containing it, then signatures containing it, then cards whose texts contain every
    /// word of it. An empty query gives all cards.
    /// </summary>
    public static IEnumerable<FortReferenceCard> Search(IEnumerable<FortReferenceCard> cards, string query)
    {
        query = query.Trim();
        if (query.Length == 0) return cards.ToArray();
        string[] words = query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        bool Has(string text, string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        int Rank(FortReferenceCard card)
        {
            if (string.Equals(card.Name, query, StringComparison.OrdinalIgnoreCase) || string.Equals(card.FullName, query, StringComparison.OrdinalIgnoreCase)
                || card.FullName.EndsWith("." + query, StringComparison.OrdinalIgnoreCase)) return 0;
            if (card.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 1;
            if (Has(card.Name, query) || Has(card.FullName, query)) return 2;
            if (Has(card.Signature, query)) return 3;
            string text = string.Join("\n", card.FullName, card.Owner, card.Signature, card.Description, string.Join("/", card.PathLabels ?? card.Path));
            return words.All(word => Has(text, word)) ? 4 : -1;
        }
        return cards.Select(card => (Card: card, Rank: Rank(card))).Where(item => item.Rank >= 0).OrderBy(item => item.Rank).Select(item => item.Card).ToArray();
    }

    /// <summary>The owner key for a type name as written: число&lt;32&gt; and number give число, and so on.</summary>
    public static string OwnerName(string type) => type.Trim().ToLowerInvariant() switch
    {
        "число" or "число<32>" or "число<64>" or "number" or "int" or "long" => "число",
        "булево" or "bool" or "boolean" => "булево",
        "строка" or "string" => "строка",
        _ => throw new CompilationException($"Неизвестный тип «{type}»: в справочнике есть число, булево и строка")
    };
}
