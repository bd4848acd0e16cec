/*
 * Shows Markdown course lessons inside an embedded browser. ShowMarkdown stores the text, language
 * and target section, and RenderLesson wraps LessonHtml's output in a styled page built from the
 * current palette. After each load, the DocumentCompleted handler scrolls to the pending section
 * or restores the pending offset, then clears both. Every lesson link is written as LinkPrefix
 * plus the escaped target, and the Navigating handler turns such clicks back into OpenLink events.
 * SetPalette re-renders the lesson, remembering the scroll position first.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Baza.Studio;

/// <summary>
/// WebBrowser-based lesson viewer: lessons are rendered from a deliberately
/// small, safe Markdown subset, not a full engine.
/// </summary>
internal sealed class CourseBrowser : WebBrowser
{
    /// <summary>
    /// The host is under the reserved .invalid domain, so it never resolves. LessonHtml writes this
    /// prefix and the Navigating handler matches it, so the two must stay in step.
    /// </summary>
    private const string LinkPrefix = "https://baza-course.invalid/link?ref=";

    private StudioTheme.Palette? palette;
    /// <summary>
    /// Vertical pixel offset to restore after the next load, where zero means none. SetPalette sets
    /// it and DocumentCompleted resets it.
    /// </summary>
    private int pendingScroll;

    /// <summary>
    /// Receives the link target as written in the Markdown, unescaped, for example
    /// "02-intro.md#setup".
    /// </summary>
    public event Action<string>? OpenLink;

    /// <summary>
    /// Mono's WebBrowser needs a Gecko library that is not to be had: it shows nothing and raises
    /// no Navigating. Under Mono the lesson is shown as its Markdown text instead, and a click on a
    /// [text](target) link raises OpenLink.
    /// </summary>
    private readonly RichTextBox? plain = Type.GetType("Mono.Runtime") is null ? null
        : new() { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false };

    public CourseBrowser()
    {
        AllowWebBrowserDrop = false;
        ScriptErrorsSuppressed = true;
        // Documents set through DocumentText load as about:blank and are let through. All other
        // navigation is cancelled, so the control never leaves the lesson.
        Navigating += (_, args) =>
        {
            var url = args.Url?.AbsoluteUri ?? "";
            if (url.StartsWith("about:blank", StringComparison.Ordinal)) return;  // our own document
            args.Cancel = true;
            if (url.StartsWith(LinkPrefix, StringComparison.Ordinal))
            {
                // A prefix followed by "02-intro.md%23setup" yields the reference
                // "02-intro.md#setup".
                var reference = Uri.UnescapeDataString(url[LinkPrefix.Length..]);
                // BeginInvoke defers the handler until the Navigating event has returned.
                BeginInvoke(() => OpenLink?.Invoke(reference));
            }
        };
        DocumentCompleted += (_, _) =>
        {
            // A pending section wins over a pending offset. Both are cleared so that a later load
            // does not apply them again.
            if (pendingSection.Length > 0) ScrollToSection(pendingSection);
            else if (pendingScroll > 0) Document?.Window?.ScrollTo(0, pendingScroll);
            pendingSection = "";
            pendingScroll = 0;
        };
        if (plain is null) return;
        Controls.Add(plain);
        plain.MouseUp += (_, _) =>
        {
            // A click counts as a link click only when nothing is selected and the caret lies
            // strictly inside the link's match. Group 1 is the target in parentheses.
            foreach (Match link in Regex.Matches(plain.Text, @"\[[^\]\n]+\]\(([^)\n]+)\)"))
                if (plain.SelectionLength == 0 && plain.SelectionStart > link.Index && plain.SelectionStart < link.Index + link.Length)
                    BeginInvoke(() => OpenLink?.Invoke(link.Groups[1].Value));
        };
    }

    private string markdown = "";
    private string language = "ru";
    /// <summary>
    /// Holds the heading anchor to scroll to after the next load, where an empty string means none.
    /// </summary>
    private string pendingSection = "";

    internal void ShowMarkdown(string value, string language, string section)
    {
        markdown = value;
        this.language = language;
        pendingSection = section;
        // A new lesson starts at the top or at its section, never at the previous lesson's offset.
        pendingScroll = 0;
        if (plain is not null) plain.Text = value.ReplaceLineEndings("\n");
        else RenderLesson();
    }

    /// <summary>Scrolls the current lesson to the heading with the given Markdown anchor.</summary>
    public void ScrollToSection(string section)
    {
        // An empty section is ignored. An unknown id finds no element, so nothing scrolls.
        if (section.Length > 0)
            Document?.GetElementById(section)?.ScrollIntoView(true);
    }

    internal void SetPalette(StudioTheme.Palette colors)
    {
        // Skips a re-render when the palette is unchanged.
        if (palette == colors) return;
        palette = colors;
        // With no lesson shown yet, the colors are only stored for the first render.
        if (markdown.Length == 0) return;
        // Re-render the current lesson recolored, keeping the reader where they were.
        var html = Document?.GetElementsByTagName("html");
        // Reads the offset before DocumentText replaces the document and loses it.
        if (html is not null && html.Count > 0) pendingScroll = html[0]?.ScrollTop ?? 0;
        RenderLesson();
    }

    private void RenderLesson()
    {
        // Until SetPalette is called, the page uses StudioTheme.Current.
        var colors = palette ?? StudioTheme.Current;
        var background = HtmlColor(colors.Surface);
        var text = HtmlColor(colors.Text);
        var panel = HtmlColor(colors.Panel);
        var border = HtmlColor(colors.Border);
        var link = HtmlColor(colors.Link);
        // The $$ raw string keeps single braces as CSS and interpolates only {{ }}. IE=edge asks
        // the engine for its newest document mode.
        DocumentText = $$"""
        <!doctype html><html lang="{{language}}"><head><meta charset="utf-8">
        <meta http-equiv="X-UA-Compatible" content="IE=edge">
        <style>
        html { background: {{background}}; color: {{text}}; scrollbar-face-color: {{panel}}; scrollbar-track-color: {{background}}; }
        body { margin: 0; font: 16px 'Segoe UI', sans-serif; line-height: 1.63; }
        article { display: block; max-width: 900px; margin: 0 auto; padding: 26px 34px 48px; }
        h1 { font-size: 30px; line-height: 1.2; margin: 4px 0 20px; }
        h2 { font-size: 23px; line-height: 1.25; margin: 29px 0 10px; border-bottom: 1px solid {{border}}; padding-bottom: 5px; }
        h3, h4 { font-size: 18px; margin: 23px 0 8px; }
        p { margin: 0 0 15px; } a { color: {{link}}; } li { margin-bottom: 5px; }
        code, pre { font-family: Consolas, monospace; font-size: 14px; }
        code { background: {{panel}}; padding: 2px 4px; } pre { line-height: 1.5; background: {{panel}}; border-left: 3px solid {{link}};
            padding: 13px 16px; white-space: pre-wrap; word-wrap: break-word; margin: 15px 0 18px; }
        pre code { padding: 0; } table { width: 100%; border-collapse: collapse; margin: 14px 0 20px; font-size: 15px; }
        th, td { border: 1px solid {{border}}; padding: 7px 11px; text-align: left; vertical-align: top; }
        th { background: {{panel}}; } th code, td code { white-space: normal; word-wrap: break-word; }
        </style></head><body><article>{{LessonHtml(markdown)}}</article></body></html>
        """;
    }

    /// <summary>
    /// Tiny Markdown subset sufficient for the course: headings, code fences,
    /// GitHub tables, simplified bullet lists, paragraphs, emphasis, links.
    /// Raw HTML from lesson text is escaped.
    /// </summary>
    private static string LessonHtml(string source)
    {
        // AppendRow appends to this same builder.
        var html = new StringBuilder();
        void AppendRow(string row, string tag)
        {
            html.Append("<tr>");
            // A table header or row may carry different cell counts; each row keeps its own.
            foreach (var cell in Regex.Split(row.Trim().Trim('|'), @"(?<!\\)\|"))
                html.Append($"<{tag}>").Append(Inline(cell.Trim().Replace(@"\|", "|"))).Append($"</{tag}>");
            html.Append("</tr>");
        }

        var lines = source.ReplaceLineEndings("\n").Split('\n');
        var index = 0;
        while (index < lines.Length)
        {
            var line = lines[index++];
            // Blank lines only separate blocks.
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Lines up to the next one that starts with ``` are copied verbatim, HTML-encoded.
            // Text after the opening fence is dropped, and an unclosed fence runs to the end.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                html.Append("<pre><code>");
                var start = index;
                while (index < lines.Length && !lines[index].StartsWith("```", StringComparison.Ordinal)) index++;
                html.Append(WebUtility.HtmlEncode(string.Join('\n', lines.Skip(start).Take(index - start))));
                html.Append("</code></pre>");
                // Skips the closing fence when there is one.
                if (index < lines.Length) index++;
                continue;
            }
            var heading = Regex.Match(line, @"^(#{1,6})\s+(.+)$");
            if (heading.Success)
            {
                var level = heading.Groups[1].Length;
                var title = heading.Groups[2].Value;
                // GitHub's anchor convention for the cross-lesson links used in the course.
                var anchor = Regex.Replace(title.ToLowerInvariant(), @"[^\p{L}\p{Nd}_ -]", "").Replace(' ', '-');
                html.Append($"<h{level} id=\"{anchor}\">").Append(Inline(title)).Append($"</h{level}>");
            }
            else if (line.StartsWith('|') && index < lines.Length && Regex.IsMatch(lines[index], @"^\s*\|[-|:\s]+\|\s*$"))
            {
                html.Append("<table>");
                AppendRow(line, "th");
                // Skips the delimiter row. The table ends at the first line that does not start
                // with '|'.
                index++;
                while (index < lines.Length && lines[index].StartsWith('|')) AppendRow(lines[index++], "td");
                html.Append("</table>");
            }
            else if (Regex.Match(line, @"^\s*(?<kind>[-*]|\d+\.)\s+(?<body>.+)$") is { Success: true } item)
            {
                // A nested Markdown list is flattened into one ordered or unordered list.
                var kind = char.IsDigit(item.Groups["kind"].Value[0]) ? "ol" : "ul";
                html.Append($"<{kind}>").Append("<li>").Append(Inline(item.Groups["body"].Value)).Append("</li>");
                // Following items join this list whatever their marker, so "-" and "1." lines mix.
                // A blank line ends the list.
                while (index < lines.Length &&
                        Regex.Match(lines[index], @"^\s*(?:[-*]|\d+\.)\s+(.+)$") is { Success: true } next)
                {
                    html.Append("<li>").Append(Inline(next.Groups[1].Value)).Append("</li>");
                    index++;
                }
                html.Append($"</{kind}>");
            }
            else
            {
                // Each remaining line is its own paragraph, and adjacent lines are not joined.
                html.Append("<p>").Append(Inline(line)).Append("</p>");
            }
        }
        return html.ToString();
    }

    /// <summary>
    /// Scans for code spans, bold and links, HTML-encoding the text between matches. Content inside
    /// a match is not parsed further, so "**" inside backticks stays literal. Single-asterisk
    /// emphasis is left as plain text.
    /// </summary>
    private static string Inline(string line)
    {
        var output = new StringBuilder();
        var index = 0;
        foreach (Match match in Regex.Matches(line,
            @"`([^`]+)`|\*\*([^*]+)\*\*|\[([^\]]+)\]\(([^)]+)\)"))
        {
            output.Append(WebUtility.HtmlEncode(line[index..match.Index]));
            if (match.Groups[1].Success)
                output.Append("<code>").Append(WebUtility.HtmlEncode(match.Groups[1].Value)).Append("</code>");
            else if (match.Groups[2].Success)
                output.Append("<strong>").Append(WebUtility.HtmlEncode(match.Groups[2].Value)).Append("</strong>");
            else
            {
                var reference = match.Groups[4].Value;
                // The target is percent-encoded into the href. For example, "[next](a b.md)" gives
                // an href of LinkPrefix plus "a%20b.md".
                output.Append("<a href=\"").Append(LinkPrefix).Append(Uri.EscapeDataString(reference))
                    .Append("\">").Append(WebUtility.HtmlEncode(match.Groups[3].Value)).Append("</a>");
            }
            // Resumes after the match. The tail after the last match is encoded on return.
            index = match.Index + match.Length;
        }
        return output.Append(WebUtility.HtmlEncode(line[index..])).ToString();
    }

    /// <summary>
    /// Keeps the low 24 RGB bits and drops alpha, so opaque dodger blue (30, 144, 255) becomes
    /// "#1e90ff".
    /// </summary>
    internal static string HtmlColor(Color color) => $"#{color.ToArgb() & 0xFFFFFF:x6}";
}
