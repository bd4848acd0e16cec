/*
 * Finds the foldable regions of «Форт» source for an editor. Line start offsets are computed
 * first. A single line-by-line pass then pairs block headers with the brace or lone semicolon that
 * ends them, and it also records runs of comments above method declarations. Open blocks wait on a
 * stack, while a depth count of parentheses and brackets keeps any header or closer inside them
 * from counting. Each block keeps the offset of its closing character, so Opener can tell which
 * header a '}' or ';' belongs to.
 */
namespace Baza.Studio;

// Строение «Форта» для сворачивания областей: блок открывается заголовком и
// завершается закрывающей фигурной скобкой либо строкой из одной точки с
// запятой. Заголовок, продолжающийся строками с «{», «и» или «или» в начале,
// читается как одна область. Серия комментариев перед объявлением метода
// тоже сворачивается.
internal readonly record struct FortBlock(
    int HeaderLine,
    int BodyLine,
    int EndLine,
    int ClosingIndex);

internal static class FortBlockLayout
{
    /// <summary>
    /// For "a\nb\n" this gives [0, 2, 4]; the last entry marks an empty final line.
    /// </summary>
    public static int[] LineStarts(string source)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < source.Length; i++)
            if (source[i] == '\n') starts.Add(i + 1);
        return starts.ToArray();
    }

    public static FortBlock[] Find(string source, int[] starts)
    {
        var stack = new Stack<OpenBlock>();
        var blocks = new List<FortBlock>();
        int parentheses = 0;
        int? multiline = null;
        int? pendingComment = null;
        for (int line = 0; line < starts.Length; line++)
        {
            int start = starts[line];
            int end = line + 1 < starts.Length ? starts[line + 1] : source.Length;
            var whole = source.AsSpan(start, end - start);
            int lead = whole.Length - whole.TrimStart().Length;
            var rest = whole[lead..];
            if (rest.StartsWith("//".AsSpan()))
            {
                // Only the first line of a comment-only run is kept. Any other line, including a
                // blank one, ends the run further down.
                pendingComment ??= line;
                continue;
            }

            int comment = rest.Length;
            bool closes = false;
            bool topLevel = parentheses == 0;
            if (topLevel && pendingComment is { } first && line - first >= 3 && IsMethodDeclaration(rest))
                blocks.Add(new FortBlock(first, first + 1, line - 1, -1));
            pendingComment = null;
            if (topLevel && StartsHeader(rest))
                multiline = line;

            // rest[i] is source[start + lead + i]: the source is indexed, since Roslyn cannot use the
            // ReadOnlySpan indexer of Mono's mscorlib.
            for (int i = 0; i < rest.Length; i++)
            {
                char c = source[start + lead + i];
                if (c == '/' && i + 1 < rest.Length && source[start + lead + i + 1] == '/') { comment = i; break; }

                // Text inside quotes is skipped up to the matching quote, and a backslash skips
                // one character, so brackets and '//' inside strings are ignored.
                if (c is '"' or '\'')
                {
                    while (++i < rest.Length && source[start + lead + i] != c)
                        if (source[start + lead + i] == '\\') i++;
                    continue;
                }

                if (c is '(' or '[') parentheses++;
                if (c is ')' or ']') parentheses = Math.Max(parentheses - 1, 0);
                if (parentheses != 0) continue;

                if (c == '{')
                {
                    // The header begins where the pending header began, or on this line if there
                    // is none, and ends on the line of the '{'.
                    stack.Push(new OpenBlock(multiline ?? line, line, true));
                    multiline = null;
                    closes = true;
                    continue;
                }

                if (c != '}') continue;
                closes = true;
                // A '}' closes only a brace block. A header still waiting for ';' stays open.
                if (!stack.TryPeek(out var block) || !block.UsesBraces) continue;
                stack.Pop();
                var remainder = rest[(i + 1)..].TrimStart();
                // If code follows the '}', as in "} иначе {", the fold ends one line earlier so
                // that line stays visible.
                int endLine = remainder.IsEmpty || remainder.StartsWith("//".AsSpan()) ? line : line - 1;
                AddBlock(block, endLine, start + lead + i, blocks);
            }

            var code = rest[..comment].TrimEnd();
            // The offset is the ';' itself, because rest starts at the first non-space character.
            if (topLevel && code.SequenceEqual(";".AsSpan()) &&
                stack.TryPeek(out var statement) && !statement.UsesBraces)
            {
                stack.Pop();
                AddBlock(statement, line, start + lead, blocks);
            }

            // A header with no brace on its line and no continuation on the next code line opens a
            // block that a lone ';' will close.
            if (multiline is { } at && parentheses == 0 && !closes && !ContinuesHeader(source, starts, line + 1))
            {
                stack.Push(new OpenBlock(at, line, false));
                multiline = null;
            }
        }

        return blocks
            .OrderBy(block => block.HeaderLine)
            .ThenByDescending(block => block.EndLine)
            .DistinctBy(block => block.HeaderLine)
            .ToArray();
    }

    /// <summary>
    /// Comment blocks hold -1 and never match. starts[HeaderLine + 1] exists because every added
    /// block ends after its header.
    /// </summary>
    public static (int Line, string Text)? Opener(string source, int[] starts, FortBlock[] blocks, int index)
    {
        foreach (var block in blocks)
            if (block.ClosingIndex == index)
            {
                int end = starts[block.HeaderLine + 1];
                return (block.HeaderLine, source[starts[block.HeaderLine]..end].Trim());
            }

        return null;
    }

    public static bool IsClosingCharacter(string source, int index)
    {
        return index >= 0 && index < source.Length && source[index] is ';' or '}';
    }

    private readonly record struct OpenBlock(
        int HeaderLine,
        int HeaderEndLine,
        bool UsesBraces);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, 'попытка' counts only when nothing but a comment
    /// follows it on the line.
    /// </summary>
    private static bool StartsHeader(ReadOnlySpan<char> text)
    {
        var word = HeaderWord(ref text);
        return word.SequenceEqual("метод".AsSpan()) ||
            word.SequenceEqual("функция".AsSpan()) ||
            word.SequenceEqual("выбор".AsSpan()) ||
            word.SequenceEqual("если".AsSpan()) ||
            word.SequenceEqual("пока".AsSpan()) ||
            word.SequenceEqual("для".AsSpan()) ||
            word.SequenceEqual("исп".AsSpan()) ||
            word.SequenceEqual("использовать".AsSpan()) ||
            word.SequenceEqual("небезопасно".AsSpan()) ||
            word.SequenceEqual("попытка".AsSpan()) && (text.TrimStart().IsEmpty || text.TrimStart().StartsWith("//".AsSpan()));
    }

    // Объявление метода или функции, в том числе внешних.
    private static bool IsMethodDeclaration(ReadOnlySpan<char> text)
    {
        var word = HeaderWord(ref text);
        if (word.SequenceEqual("внешний".AsSpan()) || word.SequenceEqual("внешняя".AsSpan()))
            word = TakeWord(ref text);
        return word.SequenceEqual("метод".AsSpan()) || word.SequenceEqual("функция".AsSpan());
    }

    private static ReadOnlySpan<char> HeaderWord(ref ReadOnlySpan<char> text)
    {
        var word = TakeWord(ref text);
        while (word.SequenceEqual("публично".AsSpan()) ||
            word.SequenceEqual("в_модуле".AsSpan()) ||
            word.SequenceEqual("в_проекте".AsSpan()) ||
            word.SequenceEqual("открытый".AsSpan()) ||
            word.SequenceEqual("открытая".AsSpan()))
            word = TakeWord(ref text);
        return word;
    }

    /// <summary>
    /// Checks the first line from here that is neither blank nor only a comment. It continues the
    /// header if it starts with '{' or its first word is 'и' or 'или'. If no such line is left, the
    /// header does not continue.
    /// </summary>
    private static bool ContinuesHeader(string source, int[] starts, int line)
    {
        for (; line < starts.Length; line++)
        {
            int end = line + 1 < starts.Length ? starts[line + 1] : source.Length;
            var text = source.AsSpan(starts[line], end - starts[line]).TrimStart();
            if (text.IsEmpty || text.StartsWith("//".AsSpan())) continue;
            if (text.StartsWith("{".AsSpan())) return true;
            var keyword = TakeWord(ref text);
            return keyword.SequenceEqual("и".AsSpan()) || keyword.SequenceEqual("или".AsSpan());
        }

        return false;
    }

    /// <summary>
    /// If the text starts with anything other than a letter, digit or '_', the word is empty and
    /// the text only loses its leading spaces.
    /// </summary>
    private static ReadOnlySpan<char> TakeWord(ref ReadOnlySpan<char> text)
    {
        text = text.TrimStart();
        int length = 0;
        foreach (var symbol in text)
            if (char.IsLetterOrDigit(symbol) || symbol == '_') length++; else break;
        var word = text[..length];
        text = text[length..];
        return word;
    }

    private static void AddBlock(OpenBlock block, int endLine, int closingIndex, List<FortBlock> blocks)
    {
        // A block ending no later than its header's last line, such as a one-line "если x { y }",
        // has nothing to fold and is dropped.
        if (endLine <= block.HeaderEndLine) return;
        blocks.Add(new FortBlock(block.HeaderLine, block.HeaderEndLine + 1, endLine, closingIndex));
    }
}
