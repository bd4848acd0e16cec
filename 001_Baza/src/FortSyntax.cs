/*
 * Turns the text of one Fort source into a FortUnit syntax tree. The constructor tokenizes every
 * line before parsing begins, so a lexical error anywhere is reported before any syntax error.
 * File then walks the non-empty lines and hands each one to namespace or import handling, to
 * Method or to Statement. Block keeps pulling lines until a lone ";" or a stop keyword, so nesting
 * comes from Statement and Block calling each other. Inside a line, Expression down to Primary
 * form a recursive descent over the current line's token list and its shared cursor, and every
 * failure is a CompilationException carrying the source name and a 1-based line and column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Baza;

/// <summary>The value types of the Fort subset; None is the "result" of a method without one; Address a C pointer (адрес).</summary>
internal enum FortType { None, Int32, Int64, Bool, String, Address }

/// <summary>A place in a Fort source: line and column from 1.</summary>
internal readonly record struct FortPos(int Line, int Column);

/// <summary>
/// A single unqualified name with the position where it starts; Name() never builds one from a
/// keyword.
/// </summary>
internal readonly record struct FortName(string Text, FortPos At);

/// <summary>
/// At is where errors point: a binary node takes its operator's position and a call takes its
/// callee's.
/// </summary>
internal abstract record FortExpr(FortPos At);
/// <summary>
/// Value is never negative: a leading minus becomes a FortUnary, and Primary rejects literals above
/// long.MaxValue.
/// </summary>
internal sealed record FortNumber(FortPos At, long Value) : FortExpr(At);
/// <summary>
/// Value holds the unescaped contents without the surrounding quotes.
/// </summary>
internal sealed record FortText(FortPos At, string Value) : FortExpr(At);
internal sealed record FortBool(FortPos At, bool Value) : FortExpr(At);
/// <summary>A name, possibly qualified (Базовая.Служебная.СоединитьТекст); Length covers all of it.</summary>
internal sealed record FortIdentifier(FortPos At, string Name, int Length) : FortExpr(At);
internal sealed record FortCall(FortPos At, FortIdentifier Callee, List<FortExpr> Arguments) : FortExpr(At);
/// <summary>
/// Built from число, булево or строка followed by a parenthesised value; a bare число converts to
/// Int64.
/// </summary>
internal sealed record FortConvert(FortPos At, FortType Type, FortExpr Value) : FortExpr(At);
/// <summary>
/// Operator is either не or a minus sign.
/// </summary>
internal sealed record FortUnary(FortPos At, string Operator, FortExpr Operand) : FortExpr(At);
/// <summary>
/// Operators of the same precedence nest to the left, so 8 - 3 - 2 becomes (8 - 3) - 2.
/// </summary>
internal sealed record FortBinary(FortPos At, string Operator, FortExpr Left, FortExpr Right) : FortExpr(At);
/// <summary>
/// Written in source as ?(condition, then, otherwise).
/// </summary>
internal sealed record FortChoice(FortPos At, FortExpr Condition, FortExpr Then, FortExpr Else) : FortExpr(At);

internal abstract record FortStatement(FortPos At);
/// <summary>
/// Constant is true for кон, and Type is null when no ": type" was written; Public can only be true
/// at top level, because Block always passes false.
/// </summary>
internal sealed record FortDeclare(FortPos At, bool Constant, bool Public, FortName Name, FortType? Type, FortExpr Value) : FortStatement(At);
internal sealed record FortAssign(FortPos At, FortIdentifier Target, FortExpr Value) : FortStatement(At);
/// <summary>
/// Value is null when nothing follows вернуть on its line.
/// </summary>
internal sealed record FortReturn(FortPos At, FortExpr? Value) : FortStatement(At);
/// <summary>если with its иначеЕсли branches (each with the line it starts on), иначе and the closing line.</summary>
internal sealed record FortIf(FortPos At, List<(FortPos At, FortExpr Condition, List<FortStatement> Body)> Branches, (FortPos At, List<FortStatement> Body)? Else, int End) : FortStatement(At);
/// <summary>
/// End is the line number of the closing ";" line.
/// </summary>
internal sealed record FortWhile(FortPos At, FortExpr Condition, List<FortStatement> Body, int End) : FortStatement(At);
/// <summary>
/// The counter is always introduced with пер; From and To are the expressions on either side of по.
/// </summary>
internal sealed record FortFor(FortPos At, FortName Counter, FortType? Type, FortExpr From, FortExpr To, List<FortStatement> Body, int End) : FortStatement(At);
internal sealed record FortBreak(FortPos At) : FortStatement(At);
internal sealed record FortCallStatement(FortPos At, FortCall Call) : FortStatement(At);
/// <summary>A method, or with External a C function (внешняя функция, no body) from Library when named.</summary>
internal sealed record FortMethod(FortPos At, bool Public, FortName Name, List<(FortName Name, FortType Type)> Parameters, FortType Result, List<FortStatement> Body, int End, bool External = false, string? Library = null) : FortStatement(At);

/// <summary>One parsed .ф file: its namespace, what it includes, its methods and its top-level statements.</summary>
internal sealed class FortUnit(Source source)
{
    public Source Source { get; } = source;
    /// <summary>
    /// Stays null unless the first non-empty line is a пространство line.
    /// </summary>
    public string? Namespace { get; set; }
    /// <summary>
    /// File is true for a quoted path, whose At is the position of the quoted text; a qualified
    /// name is recorded with the position where its line starts.
    /// </summary>
    public List<(FortPos At, string Name, bool File)> Imports { get; } = new();
    public List<FortMethod> Methods { get; } = new();
    /// <summary>
    /// Top-level statements other than methods, in source order.
    /// </summary>
    public List<FortStatement> Statements { get; } = new();
}

/// <summary>
/// Reads the Fort subset line by line: one statement per line, "//" comments, and blocks (метод,
/// если, пока, для) closed by a line holding only ";".
/// </summary>
internal sealed class FortParser
{
    /// <summary>
    /// End is appended to every line, so parsing a line never runs out of tokens.
    /// </summary>
    private enum Kind { Name, Number, Text, Symbol, End }

    /// <summary>
    /// Text is the raw slice of the line, quotes and backslashes included; Value is filled only for
    /// Text tokens and holds the unescaped string.
    /// </summary>
    private readonly record struct Token(Kind Kind, string Text, FortPos At, string Value = "");

    /// <summary>
    /// Compared ordinally, so case matters; Name() and Primary refuse these words wherever a name
    /// is expected.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "метод", "функция", "пер", "кон", "вернуть", "если", "иначеЕсли", "иначе", "пока", "для", "по", "прервать",
        "истина", "ложь", "не", "публично", "пространство", "подключить", "число", "булево", "строка", "внешняя", "адрес"
    };

    private readonly Source source;
    private readonly List<List<Token>> lines = new();
    private List<Token> tokens = new();
    /// <summary>
    /// row starts at -1 so that the first NextLine lands on the first line; next indexes into
    /// tokens, the current line's list.
    /// </summary>
    private int row = -1, next;

    private FortParser(Source source)
    {
        this.source = source;
        // Only CRLF is normalised; a lone CR stays in the line and Tokenize skips it as
        // whitespace. Line numbers are the array index plus one.
        string[] text = source.Text.Replace("\r\n", "\n").Split('\n');
        for (int index = 0; index < text.Length; ++index) lines.Add(Tokenize(text[index], index + 1));
    }

    internal static FortUnit Parse(Source source) => new FortParser(source).File();

    internal static bool IsKeyword(string name) => Keywords.Contains(name);

    /// <summary>
    /// Gives the source spelling of a type for messages; None gets a descriptive phrase instead,
    /// and a plain число is shown as число&lt;64&gt;.
    /// </summary>
    internal static string TypeName(FortType type) => type switch
    {
        FortType.Int32 => "число<32>", FortType.Int64 => "число<64>", FortType.Bool => "булево", FortType.String => "строка", FortType.Address => "адрес", _ => "нет значения"
    };

    private CompilationException Error(string message, FortPos at) => new(message, source.Name, at.Line, at.Column);

    /// <summary>
    /// Scans one line into tokens. "//" ends the line only outside a string, because a string
    /// literal is consumed whole, and a literal must close on the line where it opens.
    /// </summary>
    private List<Token> Tokenize(string text, int line)
    {
        var result = new List<Token>();
        int index = 0;
        // Columns are 1-based, hence start + 1.
        FortPos At(int start) => new(line, start + 1);
        while (index < text.Length)
        {
            char c = text[index];
            int start = index;
            if (char.IsWhiteSpace(c)) ++index;
            else if (c == '/' && index + 1 < text.Length && text[index + 1] == '/') break;
            else if (char.IsLetter(c) || c == '_')
            {
                while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == '_')) ++index;
                // char.IsLetter accepts Cyrillic, so a name may start with a letter in any script
                // or with an underscore.
                result.Add(new Token(Kind.Name, text.Substring(start, index - start), At(start)));
            }
            else if (char.IsDigit(c))
            {
                while (index < text.Length && char.IsLetterOrDigit(text[index])) ++index;
                // Letters are swallowed together with the digits, so 3x is reported as one
                // malformed number instead of a number followed by a name.
                string digits = text.Substring(start, index - start);
                if (!digits.All(char.IsDigit)) throw Error($"Неверная запись числа «{digits}»", At(start));
                // Only the digit string is kept here; the range check waits for Primary.
                result.Add(new Token(Kind.Number, digits, At(start)));
            }
            else if (c == '"')
            {
                // The recognised escapes are \\, \", \n, \r and \t; any other backslash sequence
                // is an error pointing at the backslash. For the source text "a\"b", the token's
                // Text keeps all six characters while Value is a"b.
                var value = new StringBuilder();
                for (++index; ; ++index)
                {
                    if (index >= text.Length) throw Error("Строка в кавычках не закрыта", At(start));
                    if (text[index] == '"') break;
                    if (text[index] != '\\') value.Append(text[index]);
                    else if (index + 1 < text.Length && "\\\"nrt".IndexOf(text[index + 1]) >= 0)
                        value.Append(text[++index] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var same => same });
                    else throw Error($"Неизвестная escape-последовательность «\\{(index + 1 < text.Length ? text[index + 1].ToString() : "")}»", At(index));
                }
                // Steps past the closing quote so that the raw Text includes it.
                ++index;
                result.Add(new Token(Kind.Text, text.Substring(start, index - start), At(start), value.ToString()));
            }
            else
            {
                // On the last character there is no pair, so only a one-character symbol can match
                // there.
                string pair = index + 1 < text.Length ? text.Substring(index, 2) : "";
                // A two-character operator wins over its first character, so a<=b yields <= as one
                // token; a lone ! is not in the single-character set and is refused.
                int length = pair is "==" or "!=" or "<=" or ">=" ? 2 : "()<>,:=+-*/?;.".IndexOf(c) >= 0 ? 1 : 0;
                if (length == 0) throw Error($"Недопустимый символ «{c}»", At(start));
                index += length;
                result.Add(new Token(Kind.Symbol, text.Substring(start, length), At(start)));
            }
        }
        // The End token sits one column past the last character, so errors about the line ending
        // point just after the text.
        result.Add(new Token(Kind.End, "", At(text.Length)));
        return result;
    }

    // ---- lines and blocks ----

    private bool NextLine()
    {
        // Skips lines whose only token is End, that is blank or comment-only lines, and resets the
        // cursor on the next real line.
        while (++row < lines.Count)
            if (lines[row].Count > 1)
            {
                tokens = lines[row];
                next = 0;
                return true;
            }
        return false;
    }

    private Token Peek => tokens[next];

    /// <summary>
    /// At End the cursor stays put, so repeated Take or Peek calls never index past the list.
    /// </summary>
    private Token Take() => Peek.Kind == Kind.End ? Peek : tokens[next++];

    private bool Accept(string text)
    {
        // Only Name and Symbol tokens match, so a quoted string with the same text is never taken
        // for a keyword or a symbol.
        if (Peek.Kind is Kind.Name or Kind.Symbol && Peek.Text == text)
        {
            ++next;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the token that Accept has just consumed.
    /// </summary>
    private Token Expect(string text) => Accept(text) ? tokens[next - 1] : throw Unexpected($"«{text}»");

    private CompilationException Unexpected(string wanted) => Peek.Kind == Kind.End
        ? Error($"Ожидается {wanted}, а строка закончилась", Peek.At)
        : Error($"Ожидается {wanted}, получено «{Peek.Text}»", Peek.At);

    /// <summary>
    /// Only checks that nothing is left; it consumes nothing.
    /// </summary>
    private void EndOfLine()
    {
        if (Peek.Kind != Kind.End) throw Error($"Лишнее в строке: «{Peek.Text}»", Peek.At);
    }

    private FortUnit File()
    {
        var unit = new FortUnit(source);
        // Tracks whether a non-empty line has been read yet; пространство is accepted only while
        // it is still true, so even an import placed before it is an error.
        bool first = true;
        while (NextLine())
        {
            Token start = Peek;
            if (Accept("пространство"))
            {
                if (!first) throw Error("«пространство» пишется первой строкой файла", start.At);
                unit.Namespace = QualifiedName().Name;
                EndOfLine();
            }
            else if (Accept("подключить"))
            {
                // Peek.At is read before Take advances, so a file import records the position of
                // its quoted path.
                unit.Imports.Add(Peek.Kind == Kind.Text ? (Peek.At, Take().Value, true) : (start.At, QualifiedName().Name, false));
                EndOfLine();
            }
            else
            {
                bool isPublic = Accept("публично");
                // публично may precede only кон or a method form; пер and every other statement
                // refuse it.
                if (isPublic && Peek.Text is not ("кон" or "метод" or "функция" or "внешняя"))
                    throw Error("«публично» ставится перед кон, метод или функция верхнего уровня", start.At);
                // The Name kind check keeps a quoted "метод" from opening a method.
                if (Peek.Text is "метод" or "функция" or "внешняя" && Peek.Kind == Kind.Name) unit.Methods.Add(Method(isPublic, start.At));
                else unit.Statements.Add(Statement(isPublic));
            }
            first = false;
        }
        return unit;
    }

    /// <summary>The lines up to the closing ";" (or one of <paramref name="stops"/>, left for the caller).</summary>
    private List<FortStatement> Block(Token opener, out int end, params string[] stops)
    {
        // Nested blocks consume their own closing lines through Statement, so the first ";" line
        // met here always closes this block. A stop keyword is left unconsumed for the caller to
        // Accept, and running out of lines reports the opener's position.
        var body = new List<FortStatement>();
        while (NextLine())
        {
            if (Accept(";"))
            {
                // The closing ";" must stand alone on its line.
                EndOfLine();
                // Peek is now the End token of the closing line, so this gives that line's number.
                end = Peek.At.Line;
                return body;
            }
            if (Peek.Kind == Kind.Name && stops.Contains(Peek.Text))
            {
                end = Peek.At.Line;
                return body;
            }
            // Top-level-only forms are refused inside any block, method bodies included.
            if (Peek.Text is "метод" or "функция" or "публично" or "пространство" or "подключить" && Peek.Kind == Kind.Name)
                throw Error($"«{Peek.Text}» пишется только на верхнем уровне файла", Peek.At);
            body.Add(Statement(false));
        }
        throw Error($"Блок «{opener.Text}» не закрыт строкой «;»", opener.At);
    }

    /// <summary>
    /// at is the start of the line, so a method declared with публично is positioned at that word.
    /// An external function needs функция after внешняя and has no body or closing line, so its End
    /// is its own line. For other methods, the opener token, already checked by File, is taken as
    /// it is and the body is read by Block.
    /// </summary>
    private FortMethod Method(bool isPublic, FortPos at)
    {
        bool external = Accept("внешняя");
        Token opener = external ? Expect("функция") : Take();
        FortName name = Name();
        var parameters = new List<(FortName, FortType)>();
        Expect("(");
        if (!Accept(")"))
        {
            do
            {
                FortName parameter = Name();
                Expect(":");
                parameters.Add((parameter, Type()));
            } while (Accept(","));
            Expect(")");
        }
        FortType result = Accept(":") ? Type() : FortType.None;
        // из is looked for only on external functions; anywhere else it stays in place and
        // EndOfLine rejects it.
        string? library = !external || !Accept("из") ? null : Peek.Kind == Kind.Text ? Take().Value : throw Unexpected("имя библиотеки в кавычках");
        EndOfLine();
        if (external) return new FortMethod(at, isPublic, name, parameters, result, [], at.Line, true, library);
        var body = Block(opener, out int end);
        return new FortMethod(at, isPublic, name, parameters, result, body, end);
    }

    /// <summary>
    /// Single-line forms break out of the switch to reach the final EndOfLine check. Block forms
    /// return directly, because after Block the token list belongs to the closing line.
    /// </summary>
    private FortStatement Statement(bool isPublic)
    {
        Token first = Peek;
        FortPos at = first.At;
        FortStatement statement;
        // A ";" that reaches here has no open block, since Block consumes every closing line of
        // its own.
        if (first.Kind == Kind.Symbol && first.Text == ";") throw Error("Лишняя «;»: нет открытого блока", at);
        if (first.Kind != Kind.Name) throw Error($"Неизвестная конструкция «{first.Text}»", at);
        switch (first.Text)
        {
            case "пер" or "кон":
                Take();
                FortName name = Name();
                // The type is optional; the initial value is not.
                FortType? type = Accept(":") ? Type() : null;
                Expect("=");
                statement = new FortDeclare(at, first.Text == "кон", isPublic, name, type, Expression());
                break;
            case "вернуть":
                Take();
                // A bare вернуть yields a FortReturn with no value.
                statement = new FortReturn(at, Peek.Kind == Kind.End ? null : Expression());
                break;
            case "прервать":
                Take();
                statement = new FortBreak(at);
                break;
            case "если":
            {
                Take();
                // For a line если x, one body line, a line иначе, one more body line and then ";",
                // Branches has one entry, Else holds the position of иначе, and End is the line of
                // the ";".
                var branches = new List<(FortPos, FortExpr, List<FortStatement>)>();
                // Each branch records where its keyword sits: если for the first branch, then the
                // иначеЕсли or иначе token on the line that ended the previous body.
                FortPos branchAt = at;
                while (true)
                {
                    FortExpr condition = Expression();
                    EndOfLine();
                    // Stopping at иначеЕсли or иначе leaves that line current, so the next Accept
                    // reads it.
                    var body = Block(first, out int end, "иначеЕсли", "иначе");
                    branches.Add((branchAt, condition, body));
                    branchAt = Peek.At;
                    if (Accept("иначеЕсли")) continue;
                    // Without иначе, the whole statement ends where the last branch's body ended.
                    if (!Accept("иначе")) return new FortIf(at, branches, null, end);
                    EndOfLine();
                    // The иначе body takes no stop words, so a later иначеЕсли inside it falls
                    // through to Statement and is refused as having no если.
                    var otherwise = Block(first, out end);
                    return new FortIf(at, branches, (branchAt, otherwise), end);
                }
            }
            case "пока":
            {
                Take();
                FortExpr condition = Expression();
                EndOfLine();
                var body = Block(first, out int end);
                return new FortWhile(at, condition, body, end);
            }
            case "для":
            {
                Take();
                // The counter must be introduced with пер and an optional type, followed by =
                // start по end.
                Expect("пер");
                FortName counter = Name();
                FortType? counterType = Accept(":") ? Type() : null;
                Expect("=");
                FortExpr from = Expression();
                Expect("по");
                FortExpr to = Expression();
                EndOfLine();
                var body = Block(first, out int end);
                return new FortFor(at, counter, counterType, from, to, body, end);
            }
            case "иначеЕсли" or "иначе":
                throw Error($"«{first.Text}» без «если»", at);
            default:
                // Keywords with no statement form of their own, such as истина or не, are refused
                // at the start of a line.
                if (IsKeyword(first.Text)) throw Error($"Неизвестная конструкция «{first.Text}»", at);
                // The target may be qualified; anything after it other than = must open an
                // argument list.
                FortIdentifier target = QualifiedName();
                if (Accept("="))
                {
                    statement = new FortAssign(at, target, Expression());
                    break;
                }
                if (Peek.Text != "(") throw Unexpected("«=» или вызов");
                statement = new FortCallStatement(at, Call(target));
                break;
        }
        // Reached only by single-line statements, and nothing may follow them on the line.
        EndOfLine();
        return statement;
    }

    private FortName Name()
    {
        Token name = Peek;
        // Checking before Take keeps the cursor on the offending token for the error message.
        if (name.Kind != Kind.Name || IsKeyword(name.Text)) throw Unexpected("имя");
        Take();
        return new FortName(name.Text, name.At);
    }

    /// <summary>
    /// Dotted parts are joined with a single dot regardless of spacing. Length runs from the first
    /// character to the end of the last part: for А.Б starting at column 5, end is 8 and Length is
    /// 3, and spaces around the dots would add to it.
    /// </summary>
    private FortIdentifier QualifiedName()
    {
        FortName first = Name();
        var text = new StringBuilder(first.Text);
        int end = first.At.Column + first.Text.Length;
        while (Peek.Text == "." && Peek.Kind == Kind.Symbol)
        {
            Take();
            FortName part = Name();
            text.Append('.').Append(part.Text);
            end = part.At.Column + part.Text.Length;
        }
        return new FortIdentifier(first.At, text.ToString(), end - first.At.Column);
    }

    private FortType Type()
    {
        if (Accept("булево")) return FortType.Bool;
        if (Accept("строка")) return FortType.String;
        if (Accept("адрес")) return FortType.Address;
        if (!Accept("число")) throw Unexpected("тип (число, число<32>, число<64>, булево, строка или адрес)");
        // A plain число without a bit width means Int64.
        if (!Accept("<")) return FortType.Int64;
        // At the end of the line Take returns End, whose empty text fails the 32 or 64 test.
        Token bits = Take();
        if (bits.Text is not ("32" or "64")) throw Error("Ожидается число<32> или число<64>", bits.At);
        Expect(">");
        return bits.Text == "32" ? FortType.Int32 : FortType.Int64;
    }

    // ---- expressions: не, then comparisons, + -, * /, unary minus, primaries ----

    private FortExpr Expression()
    {
        // не has the lowest precedence and covers the rest of the expression, so не a == b reads
        // as не (a == b); repeated не nest.
        FortPos at = Peek.At;
        return Accept("не") ? new FortUnary(at, "не", Expression()) : Comparison();
    }

    private FortExpr Comparison()
    {
        // Comparisons chain left to right, so a < b < c becomes (a < b) < c.
        FortExpr left = Sum();
        // The Symbol check keeps a quoted string from being taken for an operator.
        while (Peek.Kind == Kind.Symbol && Peek.Text is "==" or "!=" or "<" or "<=" or ">" or ">=")
        {
            Token op = Take();
            left = new FortBinary(op.At, op.Text, left, Sum());
        }
        return left;
    }

    private FortExpr Sum()
    {
        // Binds looser than * and /, so 1 + 2 * 3 groups as 1 + (2 * 3).
        FortExpr left = Product();
        while (Peek.Kind == Kind.Symbol && Peek.Text is "+" or "-")
        {
            Token op = Take();
            left = new FortBinary(op.At, op.Text, left, Product());
        }
        return left;
    }

    private FortExpr Product()
    {
        FortExpr left = Negation();
        while (Peek.Kind == Kind.Symbol && Peek.Text is "*" or "/")
        {
            Token op = Take();
            left = new FortBinary(op.At, op.Text, left, Negation());
        }
        return left;
    }

    private FortExpr Negation()
    {
        // Unary minus binds tighter than * and /, so -2 * 3 groups as (-2) * 3, and stacked
        // minuses nest.
        FortPos at = Peek.At;
        return Peek.Kind == Kind.Symbol && Accept("-") ? new FortUnary(at, "-", Negation()) : Primary();
    }

    private FortExpr Primary()
    {
        Token token = Peek;
        switch (token.Kind)
        {
            case Kind.Number:
                Take();
                // NumberStyles.None allows only digits; a value above long.MaxValue, including one
                // too big even for ulong, gets the same error.
                return ulong.TryParse(token.Text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong number) && number <= long.MaxValue
                    ? new FortNumber(token.At, (long)number)
                    : throw Error($"Число {token.Text} не помещается в число<64>", token.At);
            case Kind.Text:
                Take();
                return new FortText(token.At, token.Value);
            case Kind.Symbol when token.Text == "(":
            {
                // Parentheses leave no node of their own; the inner expression is returned
                // unchanged.
                Take();
                FortExpr inner = Expression();
                Expect(")");
                return inner;
            }
            case Kind.Symbol when token.Text == "?":
            {
                Take();
                Expect("(");
                FortExpr condition = Expression();
                Expect(",");
                FortExpr then = Expression();
                Expect(",");
                FortExpr otherwise = Expression();
                Expect(")");
                return new FortChoice(token.At, condition, then, otherwise);
            }
            case Kind.Name when token.Text is "истина" or "ложь":
                Take();
                return new FortBool(token.At, token.Text == "истина");
            case Kind.Name when token.Text is "число" or "булево" or "строка":
            {
                // Type() consumes the type word and any <32> or <64>; адрес has no conversion form
                // and falls through to the default error.
                FortType type = Type();
                Expect("(");
                FortExpr value = Expression();
                Expect(")");
                return new FortConvert(token.At, type, value);
            }
            case Kind.Name when !IsKeyword(token.Text):
                FortIdentifier name = QualifiedName();
                // A name directly followed by "(" becomes a call; otherwise it is a plain
                // identifier value.
                return Peek.Text == "(" && Peek.Kind == Kind.Symbol ? Call(name) : name;
            default:
                throw Unexpected("значение");
        }
    }

    /// <summary>
    /// Arguments are comma separated and may be empty; the call takes its callee's position.
    /// </summary>
    private FortCall Call(FortIdentifier callee)
    {
        Expect("(");
        var arguments = new List<FortExpr>();
        if (!Accept(")"))
        {
            do arguments.Add(Expression());
            while (Accept(","));
            Expect(")");
        }
        return new FortCall(callee.At, callee, arguments);
    }
}
