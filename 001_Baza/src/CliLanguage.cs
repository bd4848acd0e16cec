/*
 * Translates Russian CLI messages into English when BAZA_LANG is "en" and otherwise returns them
 * unchanged. Diagnostic checks an exact-match dictionary first, then tries the regex templates in
 * file order, filling the English replacement's {n} slots with the captured text. The catalog is
 * built once, on the first English lookup, from two embedded resources: a tab-separated table and
 * a second file scanned for pairs of quoted strings.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Baza;

internal static partial class CliLanguage
{
    internal static bool English =>
        Environment.GetEnvironmentVariable("BAZA_LANG") == "en";

    internal static string Text(string russian, string english) =>
        English ? english : russian;

    internal static string Diagnostic(string message)
    {
        // Russian mode and empty messages return before the catalog is loaded.
        if (!English || string.IsNullOrEmpty(message))
            return message;

        MessageCatalog catalog = EnglishMessages.Value;
        if (catalog.Exact.TryGetValue(message, out string? exact))
            return exact;

        foreach ((Regex template, string replacement) in catalog.Templates)
        {
            Match match = template.Match(message);
            if (match.Success)
            {
                // Group 0 is the whole match, so Skip(1) maps captures by position: with two
                // placeholders, the first captured text fills {0} and the second fills {1},
                // whatever numbers the Russian text used.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    replacement,
                    match.Groups.Cast<Group>().Skip(1).Select(group => (object)group.Value).ToArray());
            }
        }
        return message;
    }

    private static MessageCatalog LoadMessages()
    {
        Dictionary<string, string> exact = new(StringComparer.Ordinal);
        List<(Regex Template, string Replacement)> templates = [];

        using (StreamReader reader = Open("CliMessages.en.tsv"))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                int separator = line.IndexOf('\t');
                // Lines with no tab, or with a tab first, are skipped; everything after the first
                // tab is the English text.
                if (separator <= 0) continue;
                string russian = line[..separator];
                string english = line[(separator + 1)..];
                string[] parts = Placeholders().Split(russian);
                if (parts.Length == 1)
                {
                    // Add throws on a repeated Russian key here, while the later TryAdd keeps
                    // entries from this table.
                    exact.Add(russian, english);
                    continue;
                }
                // Anchored lazy captures make the template cover the whole message.
                templates.Add((
                    new Regex(
                        "\\A" + string.Join("(.*?)", parts.Select(Regex.Escape)) + "\\z",
                        RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking),
                    english));
            }
        }

        using (StreamReader reader = Open("NativeMessages.fort"))
        {
            foreach (Match match in NativeMessagePairs().Matches(reader.ReadToEnd()))
            {
                try
                {
                    // Each capture is a quoted literal, so deserializing it unescapes it;
                    // malformed pairs are dropped by the catch.
                    string russian = JsonSerializer.Deserialize<string>(match.Groups[1].Value)!;
                    string english = JsonSerializer.Deserialize<string>(match.Groups[2].Value)!;
                    exact.TryAdd(russian, english);
                }
                catch (JsonException)
                {
                }
            }
        }
        return new MessageCatalog(exact, templates);
    }

    private static StreamReader Open(string resource)
    {
        Stream stream = typeof(CliLanguage).Assembly.GetManifestResourceStream(resource)!;
        return new StreamReader(stream);
    }

    private sealed record MessageCatalog(
        Dictionary<string, string> Exact,
        List<(Regex Template, string Replacement)> Templates);

    private static readonly Lazy<MessageCatalog> EnglishMessages = new(LoadMessages);
    [GeneratedRegex(@"\{[0-9]+\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholders();
    /// <summary>
    /// Matches an indented "когда" line followed by an indented "вернуть" line, each carrying one
    /// quoted string.
    /// </summary>
    [GeneratedRegex("^[ \\t]+когда (\"(?:[^\"\\\\\\r\\n]|\\\\.)*\")[ \\t]*\\r?\\n[ \\t]+вернуть (\"(?:[^\"\\\\\\r\\n]|\\\\.)*\")[ \\t]*\\r?$", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex NativeMessagePairs();
}
