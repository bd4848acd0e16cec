/*
 * Colors the source text of a small language and folds its blocks inside a RichTextBox, and also
 * supplies menu-building helpers and small records for breakpoints, colors and open documents.
 * SourceEditor keeps a table of line start offsets and a list of blocks, and rebuilds both from
 * the text on every change. It remembers each folded block by the character offset of its header
 * line, so folds survive edits made elsewhere in the text. Folding marks block bodies hidden, and
 * coloring paints every match of the Tokens regex. Both go through FormatView, which saves the
 * selection and scroll position, runs the change with redraw and undo suspended, and then restores
 * them.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Baza.Studio;

internal sealed partial class StudioForm : Form
{
    /// <summary>
    /// Every named group of Tokens except identifier needs an entry here with the same Key, because
    /// ColorRanges picks the entry whose group succeeded and First throws if none does.
    /// </summary>
    static readonly SyntaxColor[] SyntaxColors =
    [
        new("keyword", "Ключевые слова", "#6534A4", "#C5A3FF"),
        new("type", "Типы данных", "#005F78", "#82D5EC"),
        new("identifier", "Идентификаторы", "#1D2C40", "#E7EDF5"),
        new("string", "Строки и символы", "#963405", "#FFBD96"),
        new("number", "Числа", "#155D3A", "#9EDCAA"),
        new("date", "Литералы даты", "#8D265F", "#F5A0D0"),
        new("operator", "Операторы", "#006484", "#81CBEB"),
        new("comment", "Комментарии", "#536478", "#A3B7D0")
    ];
    /// <summary>
    /// Ordinal, so matching is case sensitive. An identifier token found here is colored as a
    /// keyword before Types is consulted.
    /// </summary>
    static readonly HashSet<string> Keywords = new(
        "если иначе иначеЕсли выбор когда для каждого из по пока прервать прервать_все вернуть пер кон мКон метод функция пространство подключить публично в_модуле в_проекте исп попытка исключение наконец вызватьИсключение небезопасно истина ложь пусто и или не"
            .Split(' '),
        StringComparer.Ordinal);
    static readonly HashSet<string> Types = new(
        "булево число строка символ дата адрес массив фиксМассив соответствие структура таблица_значений строка_таблицы результат поток сокет задача".Split(' '),
        StringComparer.Ordinal);
    /// <summary>
    /// At each position the alternatives are tried left to right, so // becomes a comment rather
    /// than two operators, and дата("...") becomes one date token instead of an identifier followed
    /// by operators. A closing quote is optional, so an unterminated string is colored up to the
    /// end of its line. Characters matching no group, such as whitespace, are skipped. For example,
    /// x = 0x1F_FF // end gives an identifier, an operator, a number and a comment.
    /// </summary>
    static readonly Regex Tokens = new(
        @"(?<comment>//[^\r\n]*)|(?<date>\bдата[ \t]*\([ \t]*(?:""(?:\\.|[^""\\\r\n])*""|[0-9, \t]+)[ \t]*\))|(?<string>""(?:\\.|[^""\\\r\n])*""?|'(?:\\.|[^'\\\r\n])*'?)|(?<number>\b(?:0[xX][0-9a-fA-F_]+|0[bB][01_]+|[0-9][0-9_]*(?:\.[0-9][0-9_]*)?)(?:[eE][+-]?[0-9]+)?)|(?<identifier>[\p{L}_][\p{L}\p{N}_]*)|(?<operator>![:=]?|[+\-*/%<>=&|^~?:;.,\[\](){}])");
    /// <summary>
    /// The keys text is only displayed next to the caption, and no shortcut is registered; null
    /// shows nothing.
    /// </summary>
    internal static ToolStripMenuItem MenuCommand(string caption, Action action, string? keys = null) =>
        new(caption, null, (_, _) => action()) { ShortcutKeyDisplayString = keys ?? "" };
    internal static ToolStripMenuItem Submenu(string caption, params ToolStripItem[] commands)
    {
        var item = new ToolStripMenuItem(caption);
        item.DropDownItems.AddRange(commands);
        return item;
    }

    sealed class SourceEditor : RichTextBox
    {
        /// <summary>
        /// Key is a SyntaxColors key and is never identifier, because ColorRanges drops identifier
        /// ranges.
        /// </summary>
        readonly record struct ColorRange(int Index, int Length, string Key);
        /// <summary>
        /// The struct is padded to 116 bytes, and SetHidden writes the same number into Size. Only
        /// Mask and Effects are filled in; the remaining bytes stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 116)]
        struct CharacterFormat
        {
            public uint Size;
            public uint Mask;
            public uint Effects;
        }
        /// <summary>
        /// Interface identifier passed to QueryInterface in FormatView; if the control does not
        /// return that interface, formatting is skipped.
        /// </summary>
        static readonly Guid TextDocumentId = new("8CC497C0-A1DF-11CE-8098-00AA0047BE5D");
        /// <summary>
        /// Shape of the function read from the document interface's table in FormatView; the
        /// document pointer is passed first as the instance.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetUndo(nint document, int command, nint count);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern nint SendMessage(nint window, uint message, nint parameter, ref CharacterFormat data);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern nint SendMessage(nint window, uint message, nint parameter, nint data);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern nint SendMessage(nint window, uint message, nint parameter, out nint data);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern nint SendMessage(nint window, uint message, nint parameter, ref Point data);

        /// <summary>
        /// Ascending offsets where each line begins. It starts as [0] so that empty text still has
        /// one line, and the binary searches below rely on the ascending order.
        /// </summary>
        int[] sourceLineStarts = [0];
        /// <summary>
        /// Relied on to be ordered by HeaderLine, since BlockAtHeader binary-searches it and
        /// CurrentBlock scans it from the end.
        /// </summary>
        FortBlock[] blocks = [];
        /// <summary>
        /// Holds character offsets of header line starts, not line numbers, so that
        /// UpdateFoldLayout can shift them across edits.
        /// </summary>
        readonly HashSet<int> foldedHeaders = [];
        /// <summary>
        /// Outermost folded blocks only, non-overlapping and in order. NextVisibleSourceLine
        /// binary-searches them by EndLine.
        /// </summary>
        FortBlock[] hiddenBlocks = [];
        bool foldingEnabled;
        /// <summary>
        /// Set while the window handle is created or destroyed, so that OnTextChanged ignores text
        /// set during that time.
        /// </summary>
        bool changingHandle;
        /// <summary>
        /// The text last seen, compared to detect real changes and diffed against the new text in
        /// UpdateFoldLayout.
        /// </summary>
        string observedText = "";
        /// <summary>
        /// The text as of the last coloring, or null when colors are off, which lets
        /// Colorize(false) return without reformatting.
        /// </summary>
        string? coloredText;
        public event Action? ViewportChanged;
        public int SourceLineCount => sourceLineStarts.Length;
        public bool HasBlocks => blocks.Length > 0;
        public bool HasFoldedBlocks => foldedHeaders.Count > 0;
        /// <summary>
        /// Returns a copy, which UpdateFoldLayout relies on to clear the set while walking the old
        /// offsets.
        /// </summary>
        public int[] FoldedHeaders => [.. foldedHeaders];
        public FortBlock? CurrentBlock
        {
            get
            {
                var line = SourceLineFromCharIndex(SelectionStart);
                for (var index = blocks.Length - 1; index >= 0; index--)
                    if (blocks[index].HeaderLine <= line && line <= blocks[index].EndLine) return blocks[index];
                return null;
            }
        }

        public int SourceLineFromCharIndex(int position)
        {
            var index = Array.BinarySearch(sourceLineStarts, Math.Clamp(position, 0, TextLength));
            return index >= 0 ? index : ~index - 1;
        }

        public int SourceLineStart(int line) =>
            (uint)line < sourceLineStarts.Length ? sourceLineStarts[line] : -1;

        public int SourceLineEnd(int line)
        {
            var next = SourceLineStart(line + 1);
            if (next < 0) return TextLength;
            return next >= 2 && Text[next - 2] == '\r' ? next - 2 : next - 1;
        }

        /// <summary>Следующая строка, которую видит пользователь: скрытые тела блоков пропускаются.</summary>
        public int NextVisibleSourceLine(int line)
        {
            var target = line + 1;
            var first = 0;
            var last = hiddenBlocks.Length;
            while (first < last)
            {
                var middle = (first + last) >>> 1;
                if (hiddenBlocks[middle].EndLine < target) first = middle + 1; else last = middle;
            }
            return first < hiddenBlocks.Length && hiddenBlocks[first].BodyLine <= target
                ? hiddenBlocks[first].EndLine + 1
                : target;
        }

        public FortBlock? BlockAtHeader(int line)
        {
            // Finds the lower bound on HeaderLine and returns null unless that block's header is
            // exactly line.
            var low = 0;
            var high = blocks.Length;
            while (low < high)
            {
                var middle = (low + high) >>> 1;
                if (blocks[middle].HeaderLine < line) low = middle + 1; else high = middle;
            }
            return low < blocks.Length && blocks[low].HeaderLine == line ? blocks[low] : null;
        }

        public (int Line, string Name)? BlockOpener(int index) =>
            FortBlockLayout.Opener(Text, sourceLineStarts, blocks, index);

        public bool IsFolded(FortBlock block) =>
            foldedHeaders.Contains(SourceLineStart(block.HeaderLine));

        /// <summary>
        /// Positions are header offsets. Blocks come from the current text, so the text must be
        /// loaded first, and offsets that match no header are dropped before folds are applied.
        /// When folding is disabled, both blocks and folds are cleared.
        /// </summary>
        public void LoadFolds(bool enabled, IEnumerable<int> positions)
        {
            foldingEnabled = enabled;
            blocks = enabled ? FortBlockLayout.Find(Text, sourceLineStarts) : [];
            foldedHeaders.Clear();
            if (enabled) foldedHeaders.UnionWith(positions);
            RemoveInvalidFolds();
            ApplyFolds();
        }

        public void ToggleCurrentBlock()
        {
            if (CurrentBlock is { } block) ToggleBlock(block);
        }

        public void ToggleBlock(FortBlock block)
        {
            var position = SourceLineStart(block.HeaderLine);
            // Remove returns false when the block was not folded, and then the block is added
            // instead.
            if (!foldedHeaders.Remove(position)) foldedHeaders.Add(position);
            ApplyFolds();
        }

        public void FoldAll()
        {
            // Nested blocks are added too, but ApplyFolds hides only the outermost ones.
            foreach (var block in blocks) foldedHeaders.Add(SourceLineStart(block.HeaderLine));
            ApplyFolds();
        }

        public void UnfoldAll()
        {
            foldedHeaders.Clear();
            ApplyFolds();
        }

        /// <summary>
        /// Unfolds every block whose body contains line, including enclosing blocks; a header line
        /// alone unfolds nothing. Returns whether any fold was removed.
        /// </summary>
        public bool RevealLine(int line)
        {
            var changed = false;
            foreach (var block in blocks)
                if (block.BodyLine <= line && line <= block.EndLine)
                    changed |= foldedHeaders.Remove(SourceLineStart(block.HeaderLine));
            if (changed) ApplyFolds();
            return changed;
        }

        /// <summary>
        /// Finds the edited region as the span between the common prefix and the common suffix of
        /// the old and new text. Folds before the region are kept and folds after it are shifted by
        /// the change in length. For example, inserting 3 characters at offset 5 gives prefix 5,
        /// beforeEnd 5 and afterEnd 8, so a fold at 20 moves to 23. Folds inside the region are
        /// dropped.
        /// </summary>
        void UpdateFoldLayout(string before, string source)
        {
            sourceLineStarts = FortBlockLayout.LineStarts(source);
            if (!foldingEnabled) return;
            blocks = FortBlockLayout.Find(source, sourceLineStarts);
            if (foldedHeaders.Count == 0) return;
            var prefix = 0;
            for (var limit = Math.Min(before.Length, source.Length); prefix < limit && before[prefix] == source[prefix]; prefix++) { }
            var beforeEnd = before.Length;
            var afterEnd = source.Length;
            // The suffix scan stops at prefix, so no character is counted in both the prefix and
            // the suffix.
            while (beforeEnd > prefix && afterEnd > prefix && before[beforeEnd - 1] == source[afterEnd - 1]) { beforeEnd--; afterEnd--; }
            var positions = FoldedHeaders;
            foldedHeaders.Clear();
            foreach (var position in positions)
            {
                if (position < prefix) foldedHeaders.Add(position);
                else if (position >= beforeEnd) foldedHeaders.Add(position + afterEnd - beforeEnd);
            }
            // Drops shifted offsets that no longer land on a block header.
            RemoveInvalidFolds();
            ApplyFolds();
        }

        void RemoveInvalidFolds()
        {
            if (foldedHeaders.Count == 0) return;
            var valid = blocks.Select(block => SourceLineStart(block.HeaderLine)).ToHashSet();
            foldedHeaders.IntersectWith(valid);
        }

        /// <summary>
        /// Skips a folded block whose header lies inside the last kept block, because its lines are
        /// already hidden. Returns early when nothing was folded before and nothing is folded now.
        /// Otherwise it moves a caret that sits in hidden text to the end of the header line,
        /// unhides the whole text, and then hides each body from BodyLine through the end of
        /// EndLine.
        /// </summary>
        void ApplyFolds()
        {
            var wasFolded = hiddenBlocks.Length > 0;
            var hidden = new List<FortBlock>();
            foreach (var block in blocks)
            {
                if (!IsFolded(block)) continue;
                if (hidden.Count > 0 && hidden[^1].EndLine >= block.HeaderLine) continue;
                hidden.Add(block);
            }

            hiddenBlocks = hidden.ToArray();
            if (!wasFolded && hiddenBlocks.Length == 0) return;
            var caretLine = SourceLineFromCharIndex(SelectionStart);
            foreach (var block in hiddenBlocks)
                if (block.BodyLine <= caretLine && caretLine <= block.EndLine) { Select(SourceLineEnd(block.BodyLine - 1), 0); break; }

            FormatView(() =>
            {
                SelectAll();
                SetHidden(false);
                foreach (var block in hiddenBlocks)
                {
                    var begin = SourceLineStart(block.BodyLine);
                    var nextLine = SourceLineStart(block.EndLine + 1);
                    // nextLine is -1 when EndLine is the last line, and then the range runs to the
                    // end of the text.
                    Select(begin, (nextLine >= 0 ? nextLine : TextLength) - begin);
                    SetHidden(true);
                }
            });
            ViewportChanged?.Invoke();
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            // When a folded body holds the character that Backspace or Delete would remove, the
            // block is unfolded instead and the key press is swallowed. The uint cast excludes -1
            // and TextLength.
            if (hiddenBlocks.Length > 0 && SelectionLength == 0 && args.KeyCode is Keys.Back or Keys.Delete)
            {
                var removed = SelectionStart + (args.KeyCode == Keys.Back ? -1 : 1);
                if ((uint)removed < TextLength && RevealLine(SourceLineFromCharIndex(removed))) { args.SuppressKeyPress = true; return; }
            }
            base.OnKeyDown(args);
        }

        void SetHidden(bool hidden)
        {
            // Acts on the current selection. Mask and Effects use the same bit, so false clears
            // hidden.
            var format = new CharacterFormat { Size = 116, Mask = 0x100, Effects = hidden ? 0x100u : 0 };
            SendMessage(Handle, 0x0444, 1, ref format);
        }

        protected override void OnTextChanged(EventArgs args)
        {
            // Text that equals the last observed text raises no event. Otherwise the layout is
            // rebuilt before subscribers run, so their line queries see the new table.
            if (changingHandle) return;
            var current = Text;
            if (observedText == current) return;
            var before = observedText;
            observedText = current;
            UpdateFoldLayout(before, current);
            base.OnTextChanged(args);
        }
        protected override void OnHandleCreated(EventArgs args)
        {
            // Text set while the base creates the handle is held back by the flag, and then one
            // layout update runs if the text differs.
            changingHandle = true;
            try
            {
                base.OnHandleCreated(args);
                var current = Text;
                if (current != observedText) UpdateFoldLayout(observedText, current);
                observedText = current;
            }
            finally { changingHandle = false; }
        }
        protected override void OnHandleDestroyed(EventArgs args)
        {
            changingHandle = true;
            try { base.OnHandleDestroyed(args); }
            finally { changingHandle = false; }
        }
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            // Raised after each message with this number has been handled.
            if (message.Msg == 0x000F) ViewportChanged?.Invoke();
        }

        public bool Coloring { get; private set; }

        /// <summary>
        /// Returns when the text is empty, or when colors are off and nothing was colored. colors
        /// must contain identifier and every key that ColorRanges yields. Because coloredText is
        /// set inside apply, it stays unchanged when FormatView skips the work.
        /// </summary>
        public void Colorize(bool enabled, Dictionary<string, Color> colors)
        {
            if (TextLength == 0) return;
            var text = Text;
            if (!enabled && coloredText is null) return;

            FormatView(() =>
            {
                SelectAll();
                // Painting everything in the identifier color first is why ColorRanges can omit
                // identifier ranges.
                SelectionColor = enabled ? colors["identifier"] : ForeColor;
                if (enabled)
                    foreach (var (index, length, key) in ColorRanges(text))
                    {
                        Select(index, length);
                        SelectionColor = colors[key];
                    }
                coloredText = enabled ? text : null;
            });
        }

        /// <summary>
        /// Returns without running apply if there is no handle, no interface, or the first SetUndo
        /// call fails. The selection, scroll position, redraw, SetUndo state and Coloring are all
        /// restored in finally even if apply throws. The COM pointers are released on every path.
        /// </summary>
        void FormatView(Action apply)
        {
            if (!IsHandleCreated) return;
            var selectionStart = SelectionStart;
            var selectionLength = SelectionLength;
            var scroll = new Point();
            SendMessage(Handle, 0x04DD, 0, ref scroll);

            SendMessage(Handle, 0x043C, 0, out var richEdit);
            if (richEdit == 0) return;
            nint document = 0;
            try
            {
                if (Marshal.QueryInterface(richEdit, in TextDocumentId, out document) != 0) return;
                // The first pointer of the object points to its function table, and the function
                // is read from slot 22.
                var pointer = Marshal.ReadIntPtr(Marshal.ReadIntPtr(document), 22 * IntPtr.Size);
                var setUndo = Marshal.GetDelegateForFunctionPointer<SetUndo>(pointer);
                if (setUndo(document, -9999995, 0) < 0) return;

                Coloring = true;
                SendMessage(Handle, 0x000B, 0, 0);
                try { apply(); }
                finally
                {
                    // Restored because apply moves the selection with Select and SelectAll.
                    Select(selectionStart, selectionLength);
                    SendMessage(Handle, 0x04DE, 0, ref scroll);
                    SendMessage(Handle, 0x000B, 1, 0);
                    setUndo(document, -9999994, 0);
                    Coloring = false;
                    Invalidate();
                }
            }
            finally
            {
                if (document != 0) Marshal.Release(document);
                Marshal.Release(richEdit);
            }
        }

        /// <summary>
        /// Identifier matches are sorted into keyword, type or identifier by the two word sets;
        /// other matches take the first SyntaxColors key whose group succeeded. For если x // y, it
        /// yields a keyword at 0 with length 4 and a comment at 7.
        /// </summary>
        static IEnumerable<ColorRange> ColorRanges(string text)
        {
            foreach (Match match in Tokens.Matches(text))
            {
                var key = match.Groups["identifier"].Success
                    ? Keywords.Contains(match.Value) ? "keyword" : Types.Contains(match.Value) ? "type" : "identifier"
                    : SyntaxColors.First(item => item.Key != "identifier" && match.Groups[item.Key].Success).Key;
                if (key != "identifier") yield return new(match.Index, match.Length, key);
            }
        }
    }

    sealed record Breakpoint(string? Condition = null, bool Enabled = true);
    sealed record SyntaxColor(string Key, string Name, string Light, string Dark);

    /// <summary>
    /// Tab is created with each buffer, and Fort is true unless it is set at creation.
    /// </summary>
    sealed class DocumentBuffer(string? path, string content)
    {
        public bool Fort { get; init; } = true;
        public TabPage Tab { get; } = new();
        public string? Path { get; set; } = path;
        public string Content { get; set; } = content;
        public bool Dirty { get; set; }
        public int Caret { get; set; }
        public int SelectionLength { get; set; }
        public KeyValuePair<int, Breakpoint>[] Breakpoints { get; set; } = [];
        public int[] FoldedHeaders { get; set; } = [];
    }

    sealed partial record ProjectItem(string Path, bool Directory);
}
