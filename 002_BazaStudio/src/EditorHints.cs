/*
 * Supplies hint text from two sources, a tab-separated embedded help table keyed by command or
 * target name and the Fort reference cards looked up by identifier, and shows it through one
 * owner-drawn tooltip. Controls and toolbar items receive their hint once. WatchCode instead hooks
 * an editor's mouse, key and focus events, works out the word or closing block under the pointer
 * on each move, and arms a timer so the hint appears only once the pointer rests. The help table
 * and card indexes load lazily on first use and are shared by every instance, so the UI language
 * at that first use decides all later text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Baza.Studio;

/// <summary>
/// Shows command descriptions as tooltips for controls, menu items and the Fort source under the pointer.
/// </summary>
internal sealed class EditorHints : IDisposable
{
    /// <summary>
    /// OwnerDraw hands painting to the Draw handler set in the constructor, so the tooltip takes
    /// the studio theme colors.
    /// </summary>
    private readonly ToolTip hints = new()
    {
        InitialDelay = 520,
        ReshowDelay = 250,
        AutoPopDelay = 12_000,
        ShowAlways = true,
        OwnerDraw = true
    };
    /// <summary>
    /// Delays code hints: WatchCode starts it when new text is pending, and its Tick shows that
    /// text unless hide stops the timer first.
    /// </summary>
    private readonly System.Windows.Forms.Timer pause = new() { Interval = 600 };
    private static readonly Lazy<Dictionary<string, string>> Commands = new(ReadCommands);
    /// <summary>
    /// Built once, in the UI language active at first access, with Section copied onto each card.
    /// </summary>
    private static readonly Lazy<FortSyntaxCard[]> SyntaxCards = new(() => [.. FortReferenceCatalog.GetCards(UiLanguage.IsEnglish)
        .Select(card => new FortSyntaxCard(card.Name, card.Signature, card.Description, card.Example) { Section = card.Section })]);
    /// <summary>
    /// Ordinal lookup by bare card name; one name can map to several cards, which ForCode joins.
    /// </summary>
    private static readonly Lazy<ILookup<string, FortSyntaxCard>> CardsByName =
        new(() => SyntaxCards.Value.ToLookup(card => card.Name, StringComparer.Ordinal));

    /// <summary>
    /// Fills the themed surface, draws a one-pixel border, then wraps the text inside a rectangle
    /// inset by 3 px horizontally and 1 px vertically.
    /// </summary>
    public EditorHints() => hints.Draw += (_, args) =>
    {
        StudioTheme.Palette palette = StudioTheme.Current;
        using SolidBrush surface = new(palette.Surface);
        args.Graphics.FillRectangle(surface, args.Bounds);
        ControlPaint.DrawBorder(args.Graphics, args.Bounds, palette.Border, ButtonBorderStyle.Solid);
        TextRenderer.DrawText(args.Graphics, args.ToolTipText, args.Font, Rectangle.Inflate(args.Bounds, -3, -1),
            palette.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    };

    /// <summary>
    /// Null or unknown names give an empty string rather than null, so callers can test Length.
    /// </summary>
    public static string ForCommand(string name) => name is null ? "" : Commands.Value.GetValueOrDefault(name, "");
    /// <summary>
    /// A specific "цель:"+name entry wins; otherwise the suffix picks a generic entry, so "x-obj"
    /// without its own entry gets the "цель:объект" text and any other name gets "цель:образ".
    /// </summary>
    public static string ForTarget(string name) =>
        Commands.Value.GetValueOrDefault("цель:" + name)
        ?? ForCommand(name.EndsWith("-obj", StringComparison.Ordinal) ? "цель:объект" : "цель:образ");
    public static string ForCard(FortSyntaxCard card) => card.Signature + "\n" + card.Description;

    public void Add(Control control, string key) => Set(control, ForCommand(key));

    /// <summary>
    /// Empty text leaves any earlier tooltip in place, and an accessible description that is
    /// already set is kept.
    /// </summary>
    public void Set(Control control, string text)
    {
        if (text.Length == 0) return;
        hints.SetToolTip(control, text);
        control.AccessibleDescription ??= text;
    }

    /// <summary>
    /// The lookup key is the item's visible Text, and only items whose tooltip is empty or just
    /// repeats that caption are replaced, so hand-written tooltips survive.
    /// </summary>
    public static void AddMenu(ToolStrip strip)
    {
        strip.ShowItemToolTips = true;
        foreach (ToolStripItem item in strip.Items)
        {
            if (item.ToolTipText == item.Text || string.IsNullOrEmpty(item.ToolTipText))
            {
                string help = ForCommand(item.Text);
                if (help.Length != 0) item.ToolTipText = help;
            }
            item.AccessibleDescription ??= item.ToolTipText;
        }
    }

    /// <summary>
    /// isFort is checked on every move, so hints stop as soon as it returns false; highlightBlock
    /// receives the opener's line or null; findOpener, when given, replaces BlockOpener.
    /// </summary>
    public void WatchCode(TextBoxBase editor, Func<bool> isFort, Action<int?>? highlightBlock = null,
        Func<int, (int Line, string Text)?>? findOpener = null)
    {
        // These locals are shared by the MouseMove, Tick and hide closures of this one editor.
        Point point = Point.Empty;
        string help = "";
        editor.MouseMove += (_, args) =>
        {
            if (!isFort() || args.Button != MouseButtons.None)
            {
                hide();
                return;
            }
            int index = editor.GetCharIndexFromPosition(args.Location);
            // Mono throws IndexOutOfRangeException for an empty box, where .NET answers an empty point.
            Point position = editor.TextLength == 0 ? Point.Empty : editor.GetPositionFromCharIndex(index);
            // One "0" glyph stands in for a character cell, so the hint appears only while the
            // pointer sits over the character itself and not in the empty space past a line's end.
            int width = TextRenderer.MeasureText("0", editor.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
            bool nearGlyph = args.X >= position.X && args.X <= position.X + width
                && args.Y >= position.Y && args.Y < position.Y + editor.Font.Height;
            string source = editor.Text;
            (int Line, string Text)? opener = nearGlyph && FortBlockLayout.IsClosingCharacter(source, index)
                ? (findOpener ?? (position => BlockOpener(source, position)))(index)
                : null;
            // A closing character takes priority over the word hint; Line is zero-based, hence the
            // +1.
            string text = opener is { } block
                ? UiLanguage.Localize($"Закрывает «{block.Text}» на строке {block.Line + 1}",
                    $"Closes the {block.Text} block opened on line {block.Line + 1}.")
                : nearGlyph ? ForCode(editor.Text, index) : "";
            // Unchanged text does nothing, so moving within one word does not restart the delay or
            // flicker the tooltip.
            if (help == text) return;
            hide();
            highlightBlock?.Invoke(opener?.Line);
            if (text.Length == 0) return;
            help = text;
            point = args.Location;
            pause.Start();
        };
        pause.Tick += (_, _) =>
        {
            pause.Stop();
            // The hint shows only while the editor or its form has focus, placed 12 px right of
            // the pointer and one line plus 5 px below it, for 9.5 seconds.
            if (editor.ContainsFocus || (editor.FindForm()?.ContainsFocus ?? false))
                hints.Show(help, editor, point.X + 12, point.Y + editor.Font.Height + 5, 9_500);
        };
        editor.MouseLeave += (_, _) => hide();
        editor.MouseDown += (_, _) => hide();
        editor.MouseWheel += (_, _) => hide();
        editor.KeyDown += (_, _) => hide();
        editor.TextChanged += (_, _) => hide();
        editor.LostFocus += (_, _) => hide();

        void hide()
        {
            pause.Stop();
            help = "";
            hints.Hide(editor);
            highlightBlock?.Invoke(null);
        }
    }

    /// <summary>
    /// Recomputes line starts and block structure from the whole text on each call.
    /// </summary>
    private static (int Line, string Text)? BlockOpener(string source, int index)
    {
        int[] starts = FortBlockLayout.LineStarts(source);
        return FortBlockLayout.Opener(source, starts, FortBlockLayout.Find(source, starts), index);
    }

    /// <summary>
    /// Tokenizes only the line holding index. Comments and literals match without a word group and
    /// give "". A dotted name is first matched against card signatures, with or without the
    /// "Базовая." prefix. A pointer on a qualifier before the last dot gives "". Otherwise the last
    /// segment is looked up, limited to "Методы/" sections when qualified, and up to three distinct
    /// cards are joined by blank lines.
    /// </summary>
    internal static string ForCode(string source, int index)
    {
        // The uint cast rejects negative and too-large indexes in one comparison.
        if ((uint)index >= source.Length || char.IsWhiteSpace(source[index])) return "";
        // On the first line LastIndexOf returns -1, so start becomes 0.
        int start = source.LastIndexOf('\n', index) + 1;
        int end = source.IndexOf('\n', index);
        if (end < 0) end = source.Length;
        int column = index - start;
        foreach (Match match in Words().Matches(source.Substring(start, end - start)))
        {
            if (column < match.Index) break;
            if (column >= match.Index + match.Length) continue;
            if (!match.Groups["word"].Success) return "";
            string name = match.Value;
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                if (name is "Консоль.сообщить" or "Базовая.Консоль.сообщить")
                    return ForCard(CardsByName.Value["сообщить"].First());
                if (SyntaxCards.Value.FirstOrDefault(card =>
                    card.Signature.StartsWith(name + "(", StringComparison.Ordinal)
                    || card.Signature.StartsWith("Базовая." + name + "(", StringComparison.Ordinal)) is { } syntax)
                    return ForCard(syntax);
            }
            // match.Index + dot is the dot's column, so this covers the qualifier and the dot
            // itself.
            if (dot >= 0 && column <= match.Index + dot) return "";
            var cards = CardsByName.Value[name[(dot + 1)..]].Where(card =>
                dot < 0 || card.Section.StartsWith("Методы/", StringComparison.Ordinal));
            return string.Join("\n\n", cards.Select(ForCard).Distinct().Take(3));
        }
        return "";
    }

    /// <summary>
    /// Each line is key, tab, text; the split happens at the first tab only, lines without a tab
    /// are skipped, and later duplicate keys overwrite earlier ones. In English the key's part
    /// after the first colon is also passed through Localize, keeping the prefix, and TryAdd lets
    /// explicit keys win.
    /// </summary>
    private static Dictionary<string, string> ReadCommands()
    {
        string name = UiLanguage.IsEnglish ? "EditorHelp.en.tsv" : "EditorHelp.tsv";
        using Stream stream = typeof(EditorHints).Assembly.GetManifestResourceStream(name)!;
        using StreamReader reader = new(stream, Encoding.UTF8);
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
        {
            string[] parts = line.Split('\t', 2);
            if (parts.Length != 2) continue;
            result[parts[0]] = parts[1];
            if (UiLanguage.IsEnglish)
            {
                int nameStart = parts[0].IndexOf(':') + 1;
                result.TryAdd(parts[0][..nameStart] + UiLanguage.Localize(parts[0][nameStart..]), parts[1]);
            }
        }
        return result;
    }

    /// <summary>
    /// Alternatives are tried left to right: line comment, double-quoted string with an optional
    /// closing quote, char literal, then a dotted identifier, so words inside literals or comments
    /// never reach the word group.
    /// </summary>
    private static readonly Regex WordPattern = new(@"//.*|""(?:\\.|[^""\\])*""?|'(?:\\.|[^'\\])*'?|(?<word>[\p{L}_][\p{L}\p{Nd}_]*(?:\.[\p{L}_][\p{L}\p{Nd}_]*)*)");
    private static Regex Words() => WordPattern;

    public void Dispose()
    {
        pause.Dispose();
        hints.Dispose();
    }
}
