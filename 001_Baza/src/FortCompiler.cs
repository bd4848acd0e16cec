/*
 * Lowers a small Fort language to Baza assembler text, line by line, and records for each emitted
 * line the Fort source and line it came from. FortCompiler is the public side. Lower runs a
 * FortLowering for a build, FindSymbol runs one to map a position to a symbol's declaration and
 * uses, and CompleteMembers scans raw lines to suggest the next name after a dot. FortLowering.Run
 * parses the sources and their includes, registers every method, folds top-level constants, lowers
 * each method, then the root procedure baza, and finally appends the string data. Each function
 * body collects in code first, and its prologue is put in front once the frame size is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static System.FormattableString;

namespace Baza;

/// <summary>
/// The Fort front end: checks the subset that the project's importers and Studio write and lowers
/// it to Baza assembler text for <see cref="Compiler"/>; finds a symbol's declaration and uses;
/// lists the members after "имя." for completion.
/// </summary>
public static class FortCompiler
{
    /// <summary>Baza text for the Fort sources and, for each of its lines, the Fort line it came from.</summary>
    internal static (string Text, List<(Source Original, int Line)> Origins, List<(string Function, string Name, int Offset, FortType Type)> Variables, Dictionary<string, string> Libraries) Lower(IReadOnlyList<Source> sources, BuildOptions options)
    {
        // Forms enables the forms library calls, and Target decides how C functions are declared
        // and called.
        var lowering = new FortLowering(sources, options.ReadFortImport) { Forms = options.Forms, Target = options.Target };
        lowering.Run();
        return (lowering.Text, lowering.Origins, lowering.Variables, lowering.Libraries);
    }

    /// <summary>The symbol (method, parameter, variable, constant) whose name is at the point, or null.</summary>
    public static FortSymbolInfo? FindSymbol(IEnumerable<Source> sources, string target, FortSourcePoint point)
    {
        // The lowering runs without a Target, so the target checks on C functions are skipped. A
        // compile error anywhere makes Run throw before any symbol is looked up.
        Compiler.CheckTarget(target);
        var lowering = new FortLowering(sources.ToList(), SourceFiles.ReadFortImport);
        lowering.Run();
        // A place covers the point when it is on the same line, in the same file by full path, and
        // the column lies in [Column, Column + Length). For example, a name at column 5 with
        // length 3 covers columns 5 to 7.
        bool Covers((Source File, FortPos At, int Length) place) => place.At.Line == point.Line && point.Column >= place.At.Column
            && point.Column < place.At.Column + place.Length && string.Equals(Full(place.File.Name), Full(point.File), StringComparison.Ordinal);
        FortSourcePoint Point((Source File, FortPos At, int Length) place) => new(place.File.Name, place.At.Line, place.At.Column);
        // Symbols are in declaration order, and the first symbol whose declaration or any use
        // covers the point wins.
        foreach (var symbol in lowering.Symbols)
            if (Covers(symbol.Declaration) || symbol.Uses.Any(Covers))
                return new FortSymbolInfo(symbol.Name, symbol.Kind, symbol.Type == FortType.None ? "" : FortParser.TypeName(symbol.Type),
                    Point(symbol.Declaration), symbol.Uses.Select(Point).ToList());
        return null;
    }

    private static string Full(string path) => Path.GetFullPath(path);

    /// <summary>
    /// The members after the dot at (line, column): the next name segment of this source's
    /// top-level declarations, of its namespace and of the library's names, under the receiver as
    /// written, under Базовая and under each namespace the source includes.
    /// </summary>
    public static IReadOnlyList<FortSyntaxCard> CompleteMembers(Source source, string target, int line, int column)
    {
        Compiler.CheckTarget(target);
        string[] lines = source.Text.Replace("\r\n", "\n").Split('\n');
        // Works only when the character at the 1-based column is a dot; otherwise, or outside the
        // text, there are no cards.
        if (line < 1 || line > lines.Length || column < 2 || column > lines[line - 1].Length || lines[line - 1][column - 1] != '.') return [];
        string text = lines[line - 1];
        int start = column - 1;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '_' or '.')) start--;
        string receiver = text.Substring(start, column - 1 - start).Trim('.');
        // BAZA_LANG=en selects English descriptions, both for this source's names and for the
        // catalog.
        bool english = Environment.GetEnvironmentVariable("BAZA_LANG") == "en";
        var names = new List<(string FullName, string Signature, string Description)>();
        // Names are tried under the receiver as written and under Базовая; more prefixes are added
        // for namespaces found below.
        var prefixes = new List<string> { receiver, "Базовая." + receiver };
        string? space = null;
        int depth = 0;
        // A plain text scan, without parsing. depth counts the opening keywords (метод, функция,
        // если, пока, для) against lines that start with ";", so only declarations at depth 0 are
        // collected.
        foreach (string row in lines)
        {
            string[] words = row.Trim().Split(new[] { ' ', '\t', '(', ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == ";") depth = Math.Max(0, depth - 1);
            int first = words[0] == "публично" ? 1 : 0;
            // For example, "публично кон Пи = 3" adds Пи, prefixed with the namespace declared
            // before it.
            if (depth == 0 && words.Length > 1 + first && words[first] is "кон" or "пер" or "метод" or "функция")
                names.Add((space is null ? words[first + 1] : space + "." + words[first + 1], row.Trim(), english ? "From the current source" : "Из текущего исходника"));
            else if (depth == 0 && words.Length == 2 && words[0] is "пространство" or "подключить")
            {
                // A namespace line changes the prefix of the declarations that follow. Both kinds
                // of line also make the receiver searched under that namespace.
                if (words[0] == "пространство") space = words[1];
                prefixes.Add(words[1] + "." + receiver);
            }
            if (words[0] is "метод" or "функция" or "если" or "пока" or "для" || first == 1 && words.Length > 1 && words[1] is "метод" or "функция") depth++;
        }
        // The library catalog is added after this source's names, so a source name wins when both
        // give the same member.
        names.AddRange(FortReferenceCatalog.GetCards(english).Select(card => (card.FullName, card.Signature, card.Description)));
        var cards = new List<FortSyntaxCard>();
        foreach (var (fullName, signature, description) in names)
            foreach (string prefix in prefixes)
                if (fullName.StartsWith(prefix + ".", StringComparison.Ordinal))
                {
                    // The member is the next segment after the prefix. For example, receiver
                    // Базовая and Базовая.Служебная.СоединитьТекст give Служебная, which is not
                    // the last segment and becomes a namespace card.
                    string member = fullName.Substring(prefix.Length + 1).Split('.')[0];
                    bool last = prefix.Length + 1 + member.Length == fullName.Length;
                    // One card per member name; the first one found is kept.
                    if (cards.All(card => card.Name != member))
                        cards.Add(new FortSyntaxCard(member, last ? signature : prefix + "." + member, last ? description : english ? "Namespace" : "Пространство имён", ""));
                    // Each name is matched under its first fitting prefix only.
                    break;
                }
        return cards;
    }
}

/// <summary>
/// One run of the front end over a set of Fort sources (and the files they include). Checks names
/// and types while it writes the Baza text: methods become functions ф.ИМЯ, the top-level
/// statements the root procedure baza, string literals length-prefixed data after the code.
/// </summary>
/// <remarks>
/// Values travel in RAX (число&lt;32&gt; kept sign-extended, булево 0 or 1, строка a pointer to
/// an 8-byte length and the UTF-8 bytes). Arguments are pushed left to right and the caller
/// removes them; each variable has a 64-bit slot below RBP. R14 and R15 hold the runtime's heap and
/// are never touched here; the runtime (ядро) takes its arguments in RDI and RSI. A C function
/// (внешняя функция) is called by the target's C convention, see <see cref="CallC"/>.
/// </remarks>
internal sealed class FortLowering
{
    /// <summary>
    /// Calls to this library name are compiled inline as a call to ядро.соединить.
    /// </summary>
    private const string Join = "Базовая.Служебная.СоединитьТекст";
    /// <summary>
    /// Namespaces that подключить accepts without any source declaring them.
    /// </summary>
    private static readonly string[] LibrarySpaces = ["Базовая", "Базовая.Служебная"];
    /// <summary>The forms library of a form's program (формы-win64.бз): parameters, result and routine.</summary>
    private static readonly Dictionary<string, (FortType[] Parameters, FortType Result, string Routine)> FormsLibrary = new(StringComparer.Ordinal)
    {
        ["Формы.Открыть"] = ([FortType.String], FortType.None, "формы.открыть"),
        ["Формы.Ждать"] = ([], FortType.Int64, "формы.ждать"),
        ["Формы.Текст"] = ([FortType.Int64], FortType.String, "формы.текст"),
        ["Формы.УстановитьТекст"] = ([FortType.Int64, FortType.String], FortType.None, "формы.установить_текст"),
    };

    /// <summary>
    /// Offset is the RBP-relative slot: negative for variables, positive for parameters, 0 when the
    /// symbol has no slot. Constant holds a value folded while compiling. Label is the assembler
    /// name that calls go to.
    /// </summary>
    internal sealed class Symbol(string name, string kind, FortType type, (Source, FortPos, int) declaration)
    {
        public string Name { get; } = name;
        public string Kind { get; } = kind;
        public FortType Type { get; } = type;
        public (Source File, FortPos At, int Length) Declaration { get; } = declaration;
        public List<(Source File, FortPos At, int Length)> Uses { get; } = new();
        public int Offset;
        public object? Constant;
        public bool Narrow, ReadOnly, Counter, Public;
        public FortMethod? Method;
        public string Label = "";
    }

    /// <summary>
    /// An expression's type and, when known while compiling, its value. Narrow: a число&lt;64&gt;
    /// that is known to fit число&lt;32&gt; (a literal, or a для counter over such bounds).
    /// </summary>
    private readonly record struct Value(FortType Type, object? Constant = null, bool Narrow = false);

    /// <summary>
    /// The sources passed in; included files are found by Load.
    /// </summary>
    private readonly IReadOnlyList<Source> sources;
    /// <summary>
    /// Reads an included file by path. When it is null, including a file is an error.
    /// </summary>
    private readonly Func<string, Source>? read;
    /// <summary>
    /// Parsed sources and includes in load order; the root procedure runs their top-level
    /// statements in this order.
    /// </summary>
    private readonly List<FortUnit> units = new();
    /// <summary>
    /// Every top-level method and folded constant, keyed by its namespace-qualified name.
    /// </summary>
    private readonly Dictionary<string, Symbol> globals = new(StringComparer.Ordinal);
    /// <summary>
    /// Top-level constant declarations already folded by Run, keyed by file and position, so Root
    /// does not compile them again.
    /// </summary>
    private readonly HashSet<(string File, FortPos At)> folded = new();
    /// <summary>
    /// output is the final text in order; data holds the string literals, which are appended after
    /// all the code.
    /// </summary>
    private readonly List<(string Text, (Source, int) Origin)> output = new(), data = new();
    /// <summary>
    /// One data label per distinct string text, so equal literals share their bytes.
    /// </summary>
    private readonly Dictionary<string, string> texts = new(StringComparer.Ordinal);
    /// <summary>
    /// The body of the current function. It is kept apart so its prologue, which needs the final
    /// slot count, can be placed in front of it.
    /// </summary>
    private List<(string Text, (Source, int) Origin)> code = new();
    /// <summary>
    /// Local scopes, innermost last. Index 0 is the scope of a method or of one file's top level.
    /// </summary>
    private List<Dictionary<string, Symbol>> scopes = new();
    /// <summary>
    /// The end labels of the enclosing loops; прервать jumps to the innermost one.
    /// </summary>
    private readonly Stack<string> loops = new();
    private FortUnit unit = null!;
    /// <summary>
    /// Source and line attached to every line emitted next.
    /// </summary>
    private (Source, int) origin;
    private FortMethod? method;
    private string returnLabel = "";
    /// <summary>
    /// labels numbers the ф.N labels; slots counts the current function's 8-byte locals; frameBase
    /// is the number of bytes below RBP that come before the first slot.
    /// </summary>
    private int labels, slots, frameBase;

    internal FortLowering(IReadOnlyList<Source> sources, Func<string, Source>? read)
    {
        this.sources = sources;
        this.read = read;
    }

    internal List<Symbol> Symbols { get; } = new();
    internal bool Forms { get; init; }
    /// <summary>The target being built (null: names only, as for --символ); the C functions' DLLs by name.</summary>
    internal string? Target { get; init; }
    internal Dictionary<string, string> Libraries { get; } = new(StringComparer.Ordinal);
    /// <summary>Each function's variables and parameters with their RBP offsets, for debug information.</summary>
    internal List<(string Function, string Name, int Offset, FortType Type)> Variables { get; } = new();
    /// <summary>
    /// Lines joined with a trailing newline. BazaAssembler.Lines drops the final empty element, so
    /// line i of the text pairs with Origins[i].
    /// </summary>
    internal string Text => string.Join("\n", output.Select(item => item.Text)) + "\n";
    internal List<(Source Original, int Line)> Origins => output.Select(item => item.Origin).ToList();

    private CompilationException Error(string message, FortPos at) => new(message, unit.Source.Name, at.Line, at.Column);

    internal void Run()
    {
        Load();
        foreach (var item in units)
        {
            unit = item;
            // A namespace import must be a library space or match some unit's namespace, either
            // exactly or as a parent. For example, подключить Графика is accepted if a unit
            // declares Графика.Окна.
            foreach (var imported in item.Imports.Where(imported => !imported.File))
                if (!LibrarySpaces.Contains(imported.Name) && !units.Any(other => other.Namespace is { } space && (space == imported.Name || space.StartsWith(imported.Name + ".", StringComparison.Ordinal))))
                    throw Error($"Пространство «{imported.Name}» не найдено", imported.At);
            // All methods are registered before any body is lowered, so calls work in any order
            // and across files.
            foreach (var declared in item.Methods)
            {
                var symbol = Global(declared.Name, "метод", declared.Result, declared.Public);
                symbol.Method = declared;
                // A C function keeps its own name as the label; a Fort method gets ф. plus its
                // qualified name.
                symbol.Label = declared.External ? declared.Name.Text : "ф." + FullName(declared.Name.Text);
                if (declared.External) External(declared);
            }
        }
        // Top-level constants with values known while compiling are visible everywhere, also in methods.
        foreach (var item in units)
        {
            unit = item;
            // With a single scope, Known accepts identifiers only when they refer to constants
            // folded earlier.
            scopes = [new()];
            foreach (var declared in item.Statements.OfType<FortDeclare>())
            {
                // Non-constant declarations, or constants whose values are not known, are left for
                // Root to compute at run time. A public constant must be known.
                if (!declared.Constant || !Known(declared.Value))
                {
                    if (declared.Public) throw Error($"Публичная константа «{declared.Name.Text}» требует постоянного значения", declared.Value.At);
                    continue;
                }
                // Any code emitted while evaluating here is thrown away; only the folded value is
                // kept.
                code = new();
                var value = Evaluate(declared.Value);
                value = Expect(value, declared.Type ?? value.Type, declared.Value.At);
                Global(declared.Name, "константа", value.Type, declared.Public).Constant = value.Constant;
                folded.Add((unit.Source.Name, declared.At));
            }
        }
        // Method bodies are lowered after the folding pass, so they can use top-level constants.
        foreach (var item in units)
            foreach (var declared in item.Methods.Where(declared => !declared.External))
            {
                unit = item;
                Method(declared);
            }
        Root();
        // String literal data comes after every function.
        foreach (var item in data) output.Add(item);
    }

    /// <summary>
    /// A C function's name becomes an external symbol: the linker finds it in the project's
    /// libraries, a win64 executable imports it from the DLL named after «из».
    /// </summary>
    private void External(FortMethod declared)
    {
        // linux64 refuses C functions; win64 requires «из». Other targets only declare the name.
        if (Target == "linux64")
            throw Error($"Внешняя функция «{declared.Name.Text}» недоступна статической программе linux64: соберите проект компоновщиком с её библиотекой в «библиотеки»", declared.At);
        if (Target == "win64" && declared.Library is null)
            throw Error($"Для win64 укажите библиотеку внешней функции «{declared.Name.Text}»: из \"БИБЛИОТЕКА.dll\"", declared.At);
        if (declared.Library is not null) Libraries[declared.Name.Text] = declared.Library;
        // Written straight into output during registration, so every внешний line comes before all
        // function text.
        output.Add(("внешний " + declared.Name.Text, (unit.Source, declared.At.Line)));
    }

    /// <summary>Parses the sources and, once each, the files that they include (подключить "файл.ф").</summary>
    private void Load()
    {
        var queue = new Queue<Source>(sources);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (queue.Count > 0)
        {
            var source = queue.Dequeue();
            // The dedupe key: rooted paths are made full, and relative names get forward slashes,
            // so a file included twice is parsed once.
            if (!seen.Add(Path.IsPathRooted(source.Name) ? Path.GetFullPath(source.Name) : source.Name.Replace('\\', '/'))) continue;
            unit = FortParser.Parse(source);
            units.Add(unit);
            foreach (var (at, name, _) in unit.Imports.Where(imported => imported.File))
            {
                if (read is null) throw Error("Подключение файлов в этой сборке недоступно", at);
                try
                {
                    // An included path is relative to the directory of the including file.
                    queue.Enqueue(read(Path.Combine(Path.GetDirectoryName(source.Name) ?? "", name)));
                }
                catch (CompilationException problem)
                {
                    // A failed read is reported at the подключить line that asked for it.
                    throw Error($"Не удалось подключить «{name}»: {problem.Message}", at);
                }
            }
        }
    }

    private string FullName(string name) => unit.Namespace is null ? name : unit.Namespace + "." + name;

    private Symbol Global(FortName name, string kind, FortType type, bool isPublic)
    {
        // Globals are qualified with the file's namespace, and the same qualified name in two
        // files is an error.
        string full = FullName(name.Text);
        if (globals.ContainsKey(full)) throw Error($"Имя «{name.Text}» уже объявлено", name.At);
        var symbol = new Symbol(name.Text, kind, type, (unit.Source, name.At, name.Text.Length)) { Public = isPublic };
        globals[full] = symbol;
        Symbols.Add(symbol);
        return symbol;
    }

    private Symbol Local(FortName name, string kind, FortType type)
    {
        // A local cannot reuse a name from any enclosing scope in the same function.
        if (scopes.Any(scope => scope.ContainsKey(name.Text))) throw Error($"Имя «{name.Text}» уже объявлено", name.At);
        var symbol = new Symbol(name.Text, kind, type, (unit.Source, name.At, name.Text.Length));
        scopes[scopes.Count - 1][name.Text] = symbol;
        Symbols.Add(symbol);
        return symbol;
    }

    /// <summary>The name as written, in this file's namespace, then in each namespace the file includes.</summary>
    private IEnumerable<string> Candidates(string name) =>
        new[] { name, FullName(name) }.Concat(unit.Imports.Where(imported => !imported.File).Select(imported => imported.Name + "." + name));

    private Symbol? Find(string name, FortPos at)
    {
        // Dotted names are never locals.
        if (name.IndexOf('.') < 0)
            for (int index = scopes.Count - 1; index >= 0; --index)
                if (scopes[index].TryGetValue(name, out var local)) return local;
        foreach (string full in Candidates(name))
            if (globals.TryGetValue(full, out var global))
                return global.Public || global.Declaration.File == unit.Source ? global
                    : throw Error($"«{name}» объявлено в другом файле без «публично»", at);
        return null;
    }

    private Symbol Resolve(FortIdentifier name)
    {
        var symbol = Find(name.Name, name.At) ?? throw Error($"Имя «{name.Name}» не определено", name.At);
        // Uses are recorded for FindSymbol.
        symbol.Uses.Add((unit.Source, name.At, name.Length));
        return symbol;
    }

    /// <summary>Whether the value is known while compiling: literals, earlier constants and operations on them.</summary>
    private bool Known(FortExpr expression) => expression switch
    {
        FortNumber or FortText or FortBool => true,
        FortIdentifier name => scopes.Count == 1 && Find(name.Name, name.At) is { Constant: not null },
        FortUnary unary => Known(unary.Operand),
        FortBinary binary => Known(binary.Left) && Known(binary.Right),
        FortChoice choice => Known(choice.Condition) && Known(choice.Then) && Known(choice.Else),
        FortConvert convert => Known(convert.Value),
        _ => false
    };

    // ---- output ----

    private void Op(string text) => code.Add((text, origin));

    /// <summary>
    /// Numbered labels ф.1, ф.2, …, unique across the whole run.
    /// </summary>
    private string NewLabel() => Invariant($"ф.{++labels}");

    private void Label(string label) => Op(label + ":");

    /// <summary>
    /// For example, with frameBase 0 the first slots are -8 and -16; in the root procedure
    /// (frameBase 16) they are -24 and -32.
    /// </summary>
    private int NewSlot() => -(frameBase + 8 * ++slots);

    /// <summary>
    /// For example, offset -24 gives [rbp - 24], and a parameter at 16 gives [rbp + 16].
    /// </summary>
    private static string Slot(Symbol symbol) => symbol.Offset < 0 ? Invariant($"[rbp - {-symbol.Offset}]") : Invariant($"[rbp + {symbol.Offset}]");

    private void LoadConstant(object constant)
    {
        switch (constant)
        {
            case long number:
                Op(Invariant($"инструкция mov rax, {number}"));
                break;
            case bool truth:
                Op(truth ? "инструкция mov rax, 1" : "инструкция mov rax, 0");
                break;
            case string text:
                if (!texts.TryGetValue(text, out var label))
                {
                    // Writes the string data once: the label, then the 8-byte length from
                    // BitConverter followed by the UTF-8 bytes, all as hex for the байты line.
                    texts[text] = label = NewLabel();
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    data.Add((label + ":", origin));
                    data.Add(("байты \"" + BitConverter.ToString(BitConverter.GetBytes((long)bytes.Length).Concat(bytes).ToArray()).Replace("-", "") + "\"", origin));
                }
                // The [label] operand is RIP-relative, so RAX gets the address of the length
                // field.
                Op($"инструкция lea rax, [{label}]");
                break;
        }
    }

    // ---- methods and the root procedure ----

    private void Frame(string function, int first) => Variables.AddRange(Symbols.Skip(first)
        .Where(symbol => symbol.Kind is "переменная" or "параметр" && symbol.Offset != 0)
        .Select(symbol => (function, symbol.Name, symbol.Offset, symbol.Type)));

    /// <summary>
    /// The frame is rounded up to 16 bytes. For example, 3 slots (24 bytes) reserve 32.
    /// </summary>
    private List<(string, (Source, int))> Prologue(string name, params string[] lines)
    {
        var head = new List<(string, (Source, int))> { ("функция " + name, origin), ("инструкция push rbp", origin), ("инструкция mov rbp, rsp", origin) };
        head.AddRange(lines.Select(line => (line, origin)));
        if (slots > 0) head.Add((Invariant($"инструкция sub rsp, {(8 * slots + 15) / 16 * 16}"), origin));
        return head;
    }

    private void Method(FortMethod declared)
    {
        (code, scopes, method, slots, frameBase, returnLabel) = (new(), [new()], declared, 0, 0, NewLabel());
        origin = (unit.Source, declared.At.Line);
        var head = origin;
        var label = globals[FullName(declared.Name.Text)].Label;
        int first = Symbols.Count;
        for (int index = 0; index < declared.Parameters.Count; ++index)
            Local(declared.Parameters[index].Name, "параметр", declared.Parameters[index].Type).Offset = 16 + 8 * (declared.Parameters.Count - 1 - index);
        // The body is lowered before the prologue is written, because only then is the slot count
        // known.
        Block(declared.Body);
        origin = (unit.Source, declared.End);
        // A method with a result that runs off its end returns the type's zero value.
        if (declared.Result != FortType.None)
            LoadConstant(declared.Result switch { FortType.Bool => false, FortType.String => "", _ => (object)0L });
        // вернуть jumps here with its value already in RAX.
        Label(returnLabel);
        Op("инструкция mov rsp, rbp");
        Op("из_стека rbp");
        Op("возврат");
        Op("конец_функции");
        // The prologue lines point at the declaration line.
        origin = head;
        Frame(label, first);
        output.AddRange(Prologue(label));
        output.AddRange(code);
    }

    /// <summary>
    /// baza: saves RBP, R14 and R15, lets the runtime start (ядро.начало), runs every file's
    /// top-level statements in order and returns the exit code in EAX (0 unless вернуть says).
    /// </summary>
    private void Root()
    {
        (code, method, slots, frameBase, returnLabel) = (new(), null, 0, 16, NewLabel());
        var statements = units.SelectMany(item => item.Statements.Select(statement => (Unit: item, Statement: statement))).ToList();
        var first = statements.Count > 0 ? (statements[0].Unit.Source, statements[0].Statement.At.Line) : (units[0].Source, 1);
        var last = statements.Count > 0 ? (statements[statements.Count - 1].Unit.Source, statements[statements.Count - 1].Statement.At.Line) : first;
        int declared = Symbols.Count;
        foreach (var item in units)
        {
            (unit, scopes) = (item, [new()]);
            foreach (var statement in item.Statements)
                if (!folded.Contains((item.Source.Name, statement.At))) Statement(statement);
        }
        origin = last;
        // Running off the end gives exit code 0.
        Op("инструкция mov rax, 0");
        Label(returnLabel);
        // Puts RSP back at the saved R15, dropping the slots and anything still pushed.
        Op("инструкция lea rsp, [rbp - 16]");
        Op("из_стека r15");
        Op("из_стека r14");
        Op("из_стека rbp");
        Op("возврат");
        Op("конец_функции");
        origin = first;
        Frame("baza", declared);
        output.AddRange(Prologue("baza", "инструкция push r14", "инструкция push r15"));
        // ядро.начало runs after the registers are saved and before any statement.
        output.Add(("вызов ядро.начало", origin));
        output.AddRange(code);
    }

    // ---- statements ----

    private void Block(List<FortStatement> body)
    {
        scopes.Add(new());
        foreach (var statement in body) Statement(statement);
        scopes.RemoveAt(scopes.Count - 1);
    }

    private void Statement(FortStatement statement)
    {
        origin = (unit.Source, statement.At.Line);
        switch (statement)
        {
            case FortDeclare declared:
            {
                // The initializer is compiled before the name is declared, so it cannot refer to
                // the name itself.
                var value = Evaluate(declared.Value);
                value = Expect(value, declared.Type ?? value.Type, declared.Value.At);
                var symbol = Local(declared.Name, declared.Constant ? "константа" : "переменная", value.Type);
                if (declared.Constant && value.Constant is not null)
                {
                    // Evaluate left exactly one load for the known value, and that load is removed
                    // because the constant needs no slot.
                    code.RemoveAt(code.Count - 1);
                    symbol.Constant = value.Constant;
                    break;
                }
                // A константа whose value is only known at run time gets a read-only slot.
                symbol.Offset = NewSlot();
                symbol.ReadOnly = declared.Constant;
                Op($"инструкция mov {Slot(symbol)}, rax");
                break;
            }
            case FortAssign assign:
            {
                var target = Resolve(assign.Target);
                if (target.Method is not null) throw Error($"«{assign.Target.Name}» — метод, ему нельзя присвоить значение", assign.At);
                if (target.Counter) throw Error($"Счётчик цикла «{target.Name}» нельзя изменять", assign.At);
                // A constant cannot be assigned, whether it was folded or stored in a slot.
                if (target.ReadOnly || target.Constant is not null) throw Error($"Константе «{target.Name}» нельзя присвоить значение", assign.At);
                Expect(Evaluate(assign.Value), target.Type, assign.Value.At);
                Op($"инструкция mov {Slot(target)}, rax");
                break;
            }
            case FortReturn returned:
                if (method is null)
                {
                    // In the root procedure, вернуть sets the exit code. Without a value it is 0,
                    // and a число<32> value is widened by Expect.
                    if (returned.Value is null) Op("инструкция mov rax, 0");
                    else Expect(Evaluate(returned.Value), FortType.Int64, returned.Value.At);
                }
                else if (method.Result == FortType.None)
                {
                    if (returned.Value is not null) throw Error($"Метод «{method.Name.Text}» не возвращает значения", returned.Value.At);
                }
                else if (returned.Value is null) throw Error($"Метод «{method.Name.Text}» должен вернуть значение типа {FortParser.TypeName(method.Result)}", returned.At);
                else Expect(Evaluate(returned.Value), method.Result, returned.Value.At);
                // All returns go through the one epilogue at returnLabel.
                Op("прыжок " + returnLabel);
                break;
            case FortIf choice:
            {
                string end = NewLabel();
                for (int index = 0; index < choice.Branches.Count; ++index)
                {
                    var (at, condition, body) = choice.Branches[index];
                    origin = (unit.Source, at.Line);
                    Expect(Evaluate(condition), FortType.Bool, condition.At);
                    string next = NewLabel();
                    // Booleans are 0 or 1, so zero means false and skips to the next branch.
                    Op("если rax == 0 " + next);
                    Block(body);
                    // The jump to the end carries the line of the branch that follows (or of
                    // иначе, or of the end), so the listing shows it there.
                    origin = (unit.Source, index + 1 < choice.Branches.Count ? choice.Branches[index + 1].At.Line : choice.Else?.At.Line ?? choice.End);
                    Op("прыжок " + end);
                    Label(next);
                }
                // иначе is lowered after the last next label and runs only when every condition
                // was false.
                if (choice.Else is { } otherwise) Block(otherwise.Body);
                origin = (unit.Source, choice.End);
                Label(end);
                break;
            }
            case FortWhile loop:
            {
                string top = NewLabel(), end = NewLabel();
                Label(top);
                Expect(Evaluate(loop.Condition), FortType.Bool, loop.Condition.At);
                // The condition is tested at the top before each pass; false leaves through end.
                Op("если rax == 0 " + end);
                Loop(end, loop.Body);
                origin = (unit.Source, loop.End);
                Op("прыжок " + top);
                Label(end);
                break;
            }
            case FortFor loop:
                For(loop);
                break;
            case FortBreak:
                if (loops.Count == 0) throw Error("«прервать» вне цикла", statement.At);
                Op("прыжок " + loops.Peek());
                break;
            case FortCallStatement call:
                // A value-returning call used as a statement is an error.
                if (Call(call.Call, false).Type != FortType.None)
                    throw Error($"Значение вызова «{call.Call.Callee.Name}» не используется: сохраните его в пер", call.At);
                break;
        }
    }

    private void Loop(string end, List<FortStatement> body)
    {
        // Nested loops push their own label, so прервать leaves only the innermost loop.
        loops.Push(end);
        Block(body);
        loops.Pop();
    }

    /// <summary>
    /// для пер i = a по b: both bounds are computed once; the counter runs from a up to b
    /// inclusive and stops at b before it could overflow. The body cannot change the counter.
    /// </summary>
    private void For(FortFor loop)
    {
        var from = Number(Evaluate(loop.From), loop.From.At);
        // The start value waits on the stack while the end bound is computed.
        Op("инструкция push rax");
        var to = Number(Evaluate(loop.To), loop.To.At);
        // Without a declared type, the loop uses the common type of the two bounds.
        FortType type = loop.Type ?? Common(from, to);
        from = Expect(from, type, loop.From.At);
        to = Expect(to, type, loop.To.At);
        scopes.Add(new());
        var counter = Local(loop.Counter, "переменная", type);
        (counter.Offset, counter.ReadOnly, counter.Counter, counter.Narrow) = (NewSlot(), true, true, from.Narrow && to.Narrow);
        // The end bound stays in its own slot; the body cannot name it.
        string limit = Invariant($"[rbp - {-NewSlot()}]"), top = NewLabel(), end = NewLabel();
        Op($"инструкция mov {limit}, rax");
        Op("из_стека rax");
        Op($"инструкция mov {Slot(counter)}, rax");
        Label(top);
        Op($"инструкция mov rax, {Slot(counter)}");
        Op($"инструкция mov rcx, {limit}");
        // The signed test at the top makes an empty loop when from > to. After the body, the loop
        // stops when the counter equals the bound, before adding 1. For example, для i = 1 по 3
        // runs 1, 2, 3, and a bound of the largest число<64> never overflows.
        Op("если_знак rax > rcx " + end);
        Loop(end, loop.Body);
        origin = (unit.Source, loop.End);
        Op($"инструкция mov rax, {Slot(counter)}");
        Op($"инструкция mov rcx, {limit}");
        Op("если rax == rcx " + end);
        Op("инструкция add rax, 1");
        Op($"инструкция mov {Slot(counter)}, rax");
        Op("прыжок " + top);
        Label(end);
        // The counter's scope ends here, but its slots stay reserved in the frame.
        scopes.RemoveAt(scopes.Count - 1);
    }

    // ---- expressions: the value ends in RAX ----

    private static bool IsNumber(Value value) => value.Type is FortType.Int32 or FortType.Int64;

    /// <summary>
    /// An число&lt;32&gt; constant wraps to 32 bits; for example, 2147483648 becomes -2147483648.
    /// Narrow records whether the value fits 32 bits.
    /// </summary>
    private static Value Constant(FortType type, long value) =>
        new(type, type == FortType.Int32 ? (long)unchecked((int)value) : value, value is >= int.MinValue and <= int.MaxValue);

    /// <summary>The wider of two number types, unless the 64-bit side is known to fit 32 bits.</summary>
    private static FortType Common(Value left, Value right) =>
        left.Type == FortType.Int64 && !left.Narrow || right.Type == FortType.Int64 && !right.Narrow ? FortType.Int64
        : left.Type == FortType.Int32 || right.Type == FortType.Int32 ? FortType.Int32 : FortType.Int64;

    private Value Number(Value value, FortPos at) =>
        IsNumber(value) ? value : throw Error($"Ожидается значение типа число, получено {FortParser.TypeName(value.Type)}", at);

    private Value Expect(Value value, FortType type, FortPos at)
    {
        // Allowed: the same type; число<32> to число<64>; and число<64> to число<32> only when
        // Narrow. The constant itself is not rewrapped.
        if (value.Type == type || type == FortType.Int64 && value.Type == FortType.Int32 || type == FortType.Int32 && value.Type == FortType.Int64 && value.Narrow)
            return value with { Type = type };
        // For example, assigning 3000000000 to a число<32> fails here, because the literal is not
        // Narrow.
        if (type == FortType.Int32 && value.Constant is long number) throw Error(Invariant($"Число {number} не помещается в число<32>"), at);
        throw Error($"Ожидается значение типа {FortParser.TypeName(type)}, получено {FortParser.TypeName(value.Type)}", at);
    }

    /// <summary>Computes the expression into RAX; a value known while compiling becomes one load.</summary>
    private Value Evaluate(FortExpr expression)
    {
        // Everything emitted after this mark is replaced by one load when the value turns out to
        // be known.
        int mark = code.Count;
        Value value = expression switch
        {
            FortNumber number => Constant(FortType.Int64, number.Value),
            FortText text => new Value(FortType.String, text.Value),
            FortBool truth => new Value(FortType.Bool, truth.Value),
            FortIdentifier name => Read(name),
            FortCall call => Call(call, true),
            FortConvert convert => Convert(convert),
            FortUnary unary => Unary(unary),
            FortBinary binary => Binary(binary),
            FortChoice choice => Choice(choice),
            _ => throw Error("Неизвестное выражение", expression.At)
        };
        if (value.Constant is { } known)
        {
            code.RemoveRange(mark, code.Count - mark);
            LoadConstant(known);
        }
        return value;
    }

    private Value Read(FortIdentifier name)
    {
        var symbol = Resolve(name);
        if (symbol.Method is not null) throw Error($"Метод «{name.Name}» вызывается со скобками: {name.Name}(...)", name.At);
        // Folded numbers go back through Constant so their Narrow flag is recomputed.
        if (symbol.Constant is long number) return Constant(symbol.Type, number);
        if (symbol.Constant is not null) return new Value(symbol.Type, symbol.Constant);
        Op($"инструкция mov rax, {Slot(symbol)}");
        return new Value(symbol.Type, null, symbol.Narrow);
    }

    private Value Unary(FortUnary unary)
    {
        if (unary.Operator == "не")
        {
            var truth = Expect(Evaluate(unary.Operand), FortType.Bool, unary.Operand.At);
            // Booleans are 0 or 1, so xor with 1 negates them.
            Op("инструкция xor rax, 1");
            return new Value(FortType.Bool, truth.Constant is bool known ? !known : null);
        }
        var value = Number(Evaluate(unary.Operand), unary.Operand.At);
        Op("инструкция neg rax");
        // cdqe sign-extends EAX again, so a число<32> stays sign-extended after 64-bit negation.
        if (value.Type == FortType.Int32) Op("инструкция cdqe");
        return value.Constant is long number ? Constant(value.Type, unchecked(-number)) : new Value(value.Type);
    }

    private Value Binary(FortBinary binary)
    {
        var left = Evaluate(binary.Left);
        // The left value waits on the stack while the right one is computed. The right value then
        // goes to RCX and the left one back to RAX.
        Op("инструкция push rax");
        var right = Evaluate(binary.Right);
        Op("инструкция mov rcx, rax");
        Op("из_стека rax");
        if (binary.Operator is "+" or "-" or "*" or "/")
        {
            Number(left, binary.Left.At);
            Number(right, binary.Right.At);
            FortType type = Common(left, right);
            if (binary.Operator == "/") Divide();
            else Op(binary.Operator switch { "+" => "инструкция add rax, rcx", "-" => "инструкция sub rax, rcx", _ => "инструкция imul rax, rcx" });
            // cdqe wraps a число<32> result to 32 bits and sign-extends it; for example,
            // 2147483647 + 1 becomes -2147483648.
            if (type == FortType.Int32) Op("инструкция cdqe");
            // Only two known operands give a folded result.
            if (left.Constant is not long x || right.Constant is not long y) return new Value(type);
            // Division by a known zero is an error while compiling.
            if (binary.Operator == "/" && y == 0) throw Error("Деление на ноль", binary.Right.At);
            // Folded division by -1 negates, just as Divide does at run time, and Constant wraps
            // the result to the type.
            return Constant(type, unchecked(binary.Operator switch { "+" => x + y, "-" => x - y, "*" => x * y, _ => y == -1 ? -x : x / y }));
        }
        // Two booleans or two addresses may be compared only with == or !=.
        bool truths = left.Type == right.Type && left.Type is FortType.Bool or FortType.Address && binary.Operator is "==" or "!=";
        if (!truths && !(IsNumber(left) && IsNumber(right)))
        {
            // When the left operand fixes the expected type, Expect reports the specific mismatch;
            // otherwise the general message is thrown.
            if (IsNumber(left) || left.Type is FortType.Bool or FortType.Address && binary.Operator is "==" or "!=") Expect(right, left.Type, binary.Right.At);
            throw Error("Сравниваются два числа или, на равенство, два булевых значения или два адреса", binary.At);
        }
        Op("инструкция cmp rax, rcx");
        // Every comparison is signed and uses all 64 bits, which matches the sign-extended
        // число<32> values.
        Op(binary.Operator switch { "==" => "инструкция sete al", "!=" => "инструкция setne al", "<" => "инструкция setl al", "<=" => "инструкция setle al", ">" => "инструкция setg al", _ => "инструкция setge al" });
        // movzx makes RAX exactly 0 or 1.
        Op("инструкция movzx eax, al");
        if (left.Constant is null || right.Constant is null) return new Value(FortType.Bool);
        // Booleans compare false < true, and numbers compare as 64-bit values.
        int order = truths ? ((bool)left.Constant).CompareTo((bool)right.Constant) : ((long)left.Constant).CompareTo((long)right.Constant);
        return new Value(FortType.Bool, binary.Operator switch { "==" => order == 0, "!=" => order != 0, "<" => order < 0, "<=" => order <= 0, ">" => order > 0, _ => order >= 0 });
    }

    /// <summary>RAX / RCX, truncating; a zero divisor stops the program, −1 negates (no #DE on the minimum).</summary>
    private void Divide()
    {
        string negate = NewLabel(), end = NewLabel();
        // A zero divisor jumps straight to the runtime routine; nothing returns from there to this
        // code.
        Op("если rcx == 0 ядро.деление_на_ноль");
        Op("если rcx == -1 " + negate);
        // cqo sign-extends RAX into RDX before the signed 128-by-64 division.
        Op("инструкция cqo");
        Op("инструкция idiv rcx");
        Op("прыжок " + end);
        Label(negate);
        Op("инструкция neg rax");
        Label(end);
    }

    /// <summary>?(условие, да, нет): only the chosen branch is computed.</summary>
    private Value Choice(FortChoice choice)
    {
        var condition = Expect(Evaluate(choice.Condition), FortType.Bool, choice.Condition.At);
        string otherwise = NewLabel(), end = NewLabel();
        // A false condition jumps to the else branch, so only one branch runs.
        Op("если rax == 0 " + otherwise);
        var then = Evaluate(choice.Then);
        Op("прыжок " + end);
        Label(otherwise);
        var other = Evaluate(choice.Else);
        Label(end);
        // Two numbers take their common type; otherwise the else branch must have the then
        // branch's type.
        FortType type = IsNumber(then) && IsNumber(other) ? Common(then, other) : Expect(other, then.Type, choice.Else.At).Type;
        // With a known condition, the result is whichever branch is chosen. default has no
        // constant and falls to the general value below.
        var chosen = condition.Constant is bool known ? known ? then : other : default;
        if (chosen.Constant is long number) return Constant(type, number);
        // The result is Narrow only when both branches are.
        return chosen.Constant is not null ? chosen : new Value(type, null, then.Narrow && other.Narrow);
    }

    /// <summary>число&lt;32&gt;(x) checks that x fits (stopping the program otherwise); число&lt;64&gt;(x) widens.</summary>
    private Value Convert(FortConvert convert)
    {
        if (convert.Type is not (FortType.Int32 or FortType.Int64)) throw Error("Преобразуется только число: число<32>(x) или число<64>(x)", convert.At);
        var value = Number(Evaluate(convert.Value), convert.Value.At);
        // A known value is checked while compiling and never emits a run-time check.
        if (value.Constant is long number)
            return convert.Type == FortType.Int64 || number == (int)number ? Constant(convert.Type, number)
                : throw Error(Invariant($"Число {number} не помещается в число<32>"), convert.At);
        if (convert.Type == FortType.Int32 && value.Type == FortType.Int64)
        {
            Op("инструкция mov rcx, rax");
            Op("инструкция cdqe");
            // cdqe sign-extends the low 32 bits. If the result differs from the original, the
            // value did not fit, and the code jumps to ядро.переполнение32; 5000000000, for
            // example, changes.
            Op("если rax != rcx ядро.переполнение32");
        }
        // Widening, or converting a value that is already число<32>, emits nothing.
        return new Value(convert.Type);
    }

    private Value Call(FortCall call, bool needed)
    {
        string name = call.Callee.Name;
        void Count(int count)
        {
            if (call.Arguments.Count != count) throw Error(Invariant($"«{name}» ожидает {count} аргумент(ов), передано {call.Arguments.Count}"), call.At);
        }
        // A built-in is used only when the program does not declare the same name itself.
        if (name == "сообщить" && Find(name, call.At) is null)
        {
            if (needed) throw Error("«сообщить» не возвращает значения", call.At);
            Count(1);
            var value = Evaluate(call.Arguments[0]);
            string routine = value.Type == FortType.String ? "ядро.сообщить_строку" : IsNumber(value) ? "ядро.сообщить_число"
                : throw Error($"«сообщить» выводит строку или число, получено {FortParser.TypeName(value.Type)}", call.Arguments[0].At);
            // The runtime takes its single argument in RDI.
            Op("инструкция mov rdi, rax");
            Op("вызов " + routine);
            return new Value(FortType.None);
        }
        // Reached through any candidate name. For example, after подключить Базовая.Служебная,
        // СоединитьТекст(a, b) is joined inline.
        if (Find(name, call.At) is null && Candidates(name).Contains(Join))
        {
            Count(2);
            var left = Expect(Evaluate(call.Arguments[0]), FortType.String, call.Arguments[0].At);
            Op("инструкция push rax");
            var right = Expect(Evaluate(call.Arguments[1]), FortType.String, call.Arguments[1].At);
            Op("инструкция mov rsi, rax");
            Op("из_стека rdi");
            Op("вызов ядро.соединить");
            // Two known strings fold into their concatenation, and Evaluate then replaces the call
            // with one load.
            return new Value(FortType.String, left.Constant is string a && right.Constant is string b ? a + b : null);
        }
        if (Forms && Find(name, call.At) is null && Candidates(name).FirstOrDefault(FormsLibrary.ContainsKey) is { } library)
        {
            var (parameters, result, routine) = FormsLibrary[library];
            Count(parameters.Length);
            for (int index = 0; index < parameters.Length; ++index)
            {
                Expect(Evaluate(call.Arguments[index]), parameters[index], call.Arguments[index].At);
                Op("инструкция push rax");
            }
            // The arguments were pushed in order, so the second comes off into RSI first and the
            // first into RDI. The table has at most two parameters.
            if (parameters.Length > 1) Op("из_стека rsi");
            if (parameters.Length > 0) Op("из_стека rdi");
            Op("вызов " + routine);
            if (needed && result == FortType.None) throw Error($"Метод «{name}» не возвращает значения", call.At);
            return new Value(result);
        }
        // A user method: arguments are pushed left to right, and the method reads them through its
        // positive slots.
        var symbol = Resolve(call.Callee);
        var declared = symbol.Method ?? throw Error($"«{name}» — не метод", call.At);
        Count(declared.Parameters.Count);
        for (int index = 0; index < call.Arguments.Count; ++index)
        {
            Expect(Evaluate(call.Arguments[index]), declared.Parameters[index].Type, call.Arguments[index].At);
            Op("инструкция push rax");
        }
        if (declared.External) CallC(symbol.Label, call.Arguments.Count);
        else Op("вызов " + symbol.Label);
        // The caller removes its pushed arguments after the call.
        if (call.Arguments.Count > 0) Op(Invariant($"инструкция add rsp, {8 * call.Arguments.Count}"));
        // C leaves the upper half of RAX undefined for an int.
        if (declared.External && declared.Result == FortType.Int32) Op("инструкция cdqe");
        if (needed && declared.Result == FortType.None) throw Error($"Метод «{name}» не возвращает значения", call.At);
        return new Value(declared.Result);
    }

    /// <summary>
    /// Calls a C function with the arguments pushed left to right: RSP is aligned to 16 below the
    /// old RSP, which is kept above the outgoing area; the arguments go to RDI, RSI, RDX, RCX, R8, R9
    /// (System V) or RCX, RDX, R8, R9 above 32 bytes of shadow space (win64), the rest to the stack.
    /// </summary>
    private void CallC(string label, int count)
    {
        bool windows = Target?.StartsWith("win64", StringComparison.Ordinal) == true;
        string[] registers = windows ? ["rcx", "rdx", "r8", "r9"] : ["rdi", "rsi", "rdx", "rcx", "r8", "r9"];
        // area plus the 8 bytes of the saved RSP is a multiple of 16, so RSP is aligned at the
        // call. For example, win64 with 5 arguments: 32 + 8 = 40, (40 + 23) / 16 × 16 - 8 = 40,
        // and 40 + 8 = 48. Stack arguments start at [rsp + shadow].
        int shadow = windows ? 32 : 0, area = (shadow + 8 * Math.Max(0, count - registers.Length) + 23) / 16 * 16 - 8;
        // RAX keeps the old RSP, where the pushed arguments lie: the last one at [rax], the first
        // at [rax + 8 × (count - 1)].
        Op("инструкция mov rax, rsp");
        Op("инструкция and rsp, -16");
        // The old RSP is saved here and ends up at [rsp + area] once the area is reserved.
        Op("инструкция push rax");
        Op(Invariant($"инструкция sub rsp, {area}"));
        for (int index = 0; index < count; ++index)
        {
            // For example, with 3 arguments, index 0 reads [rax + 16].
            string argument = Invariant($"[rax + {8 * (count - 1 - index)}]");
            if (index < registers.Length) Op($"инструкция mov {registers[index]}, {argument}");
            else
            {
                // R11 carries stack arguments, because RAX is needed as the base and the argument
                // registers may already be filled.
                Op($"инструкция mov r11, {argument}");
                Op(Invariant($"инструкция mov [rsp + {shadow + 8 * (index - registers.Length)}], r11"));
            }
        }
        Op("вызов " + label);
        // RSP is restored from the saved slot. The caller's add rsp then removes the pushed
        // arguments.
        Op(Invariant($"инструкция mov rsp, [rsp + {area}]"));
    }
}
