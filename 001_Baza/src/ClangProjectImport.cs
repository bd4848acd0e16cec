/*
 * Translates one C or C++ source file into C# text by having clang emit a JSON syntax tree and
 * walking that tree with mutually recursive translators (Statement, Effect, Condition, Expression,
 * Binary, Call). Each translator accepts a narrow set of node kinds and throws a
 * CompilationException carrying a source position for anything else. The static Convert checks the
 * folder, runs the tool, then passes the generated "static class ImportedC" text to
 * CSharpProjectImport.TranslateIntermediate and SourceProjectImport.WriteProject. The instance
 * Convert must run first, because it fills the function-name map that Function and Call read,
 * while variable names are assigned lazily as declarations are met.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Baza;

// Переносит один свободный файл C/C++ через parser Clang: JSON AST строится
// процессом выбранного тулчейна перед генерацией C#-исходника.
internal sealed class ClangProjectImport
{
    // Абсолютный путь переносимого исходного файла. Компонент обрабатывает ровно один файл.
    private string path;

    // Имена переменных по идентификатору объявления Clang.
    private readonly Dictionary<string, string> variables;

    // Имена функций по паре «имя, сигнатура»; прототип и определение получают одно имя.
    private readonly Dictionary<(string, string), string> functions;

    /// <summary>
    /// Both name maps start empty, so one instance is used for exactly one call of the instance
    /// Convert.
    /// </summary>
    public ClangProjectImport(string source)
    {
        path = source;
        // Keys are Clang's declaration ids, compared ordinally, so a declaration and every
        // DeclRefExpr pointing to it resolve to the same C# name.
        variables = new Dictionary<string, string>(StringComparer.Ordinal);
        functions = new Dictionary<(string, string), string>();
    }

    /// <summary>
    /// Lists only the folder's own files, skipping reparse points, and matches extensions
    /// case-sensitively: "main.C" counts as C++, while "main.c" counts as C.
    /// </summary>
    internal static FileInfo[] Files(DirectoryInfo folder, bool cpp) =>
        folder.EnumerateFiles("*", new EnumerationOptions()
        {
            AttributesToSkip = FileAttributes.ReparsePoint
        })
        .Where(item => cpp ? item.Extension is ".cpp" or ".cc" or ".cxx" or ".C" : item.Extension == ".c")
        .ToArray();

    // Получает от Clang семантический JSON-AST, переводит его и записывает проект.
    internal static void Convert(DirectoryInfo project, string target, bool cpp, string? tool)
    {
        FileInfo[] sources = Files(project, cpp);
        // Rejects the folder unless it holds exactly one file of the chosen language and none of
        // the other, so a mixed C and C++ folder also fails.
        if (sources.Length != 1 || Files(project, !cpp).Length != 0)
            throw new CompilationException(
                "Поддерживается проект с одной единицей трансляции C или C++.");

        FileInfo source = sources[0];
        string language = cpp ? "c++" : "c";
        // Runs the chosen tool, or "clang" by default, in syntax-only mode with a JSON AST dump,
        // blocking synchronously with a 30-second timeout and a 32 MiB limit passed to
        // ImportProcess.Run.
        ImportProcess.Execution execution = ImportProcess.Run(tool ?? "clang",
            ["-x", language,
             cpp ? "-std=c++20" : "-std=c17",
             "-fsyntax-only", "-fno-color-diagnostics",
             "-Xclang", "-ast-dump=json", "--", source.FullName],
            project.FullName, [], TimeSpan.FromSeconds(30), 32 * 1024 * 1024).GetAwaiter().GetResult();

        // A nonzero exit code turns clang's stderr, decoded as UTF-8, into the error message, so
        // diagnostics reach the user unchanged.
        if (execution.ExitCode != 0)
            throw new CompilationException(
                Encoding.UTF8.GetString(execution.Errors).TrimEnd());

        using JsonDocument document = JsonDocument.Parse(execution.Output,
            new JsonDocumentOptions { MaxDepth = 512 });

        // The same full path is given to the instance, which uses it in error positions, and to
        // TranslateIntermediate.
        string translated = CSharpProjectImport.TranslateIntermediate(
            new ClangProjectImport(source.FullName).Convert(document.RootElement), source.FullName);
        SourceProjectImport.WriteProject(project, target,
            cpp ? "C++" : "C", translated, [source.Name], []);
    }

    // Переносит главный файл, включая предварительные объявления функций.
    // Системные заголовки отбрасываются по положению, поэтому прототипы в них не
    // просачиваются в генерируемый класс.
    private string Convert(JsonElement tree)
    {
        // Keeps only top-level nodes located in the main file: a macro expansion location replaces
        // the spelling location, nodes with includedFrom come from headers, and nodes without an
        // offset or marked implicit are skipped.
        JsonElement[] declarations = Children(tree)
            .Where(node =>
            {
                JsonElement location = Get(node, "loc");
                JsonElement expansion = Get(location, "expansionLoc");
                if (expansion.ValueKind == JsonValueKind.Object)
                    location = expansion;

                return location.ValueKind == JsonValueKind.Object &&
                    !location.TryGetProperty("includedFrom", out _) &&
                    location.TryGetProperty("offset", out _) &&
                    Get(node, "isImplicit").ValueKind != JsonValueKind.True;
            })
            .ToArray();

        // Сначала фиксирует сопоставление имён на весь файл: вызовы допустимы
        // до определения, когда доступно только объявление прототипа.
        foreach (JsonElement node in declarations)
        {
            // Any other top-level kind, such as a global variable, typedef or struct, stops the
            // whole import.
            if (Kind(node) != "FunctionDecl")
                throw Failure(node, "Переносятся только свободные функции.");

            (string name, string signature) = (Text(node, "name"), TypeOf(node));
            // The key includes the type text, so C++ overloads get distinct names while a
            // prototype and its definition share one; for prototype add, then main, then the add
            // definition, add becomes c_add_0 and main takes Main but still uses index 1.
            if (!functions.ContainsKey((name, signature)))
                functions.Add((name, signature),
                    name == "main" ? "Main" : $"c_{name}_{functions.Count}");
        }

        // A function counts as defined only if one of its children is a CompoundStmt body;
        // prototypes have none.
        JsonElement[] defined = declarations.Where(node =>
            Children(node).Any(child => Kind(child) == "CompoundStmt")).ToArray();
        if (defined.Count(node => Text(node, "name") == "main") != 1)
            throw new CompilationException(
                "В файле C/C++ нужна одна функция main.",
                path);

        HashSet<(string, string)> available = defined
            .Select(node => (Text(node, "name"), TypeOf(node))).ToHashSet();

        // Library functions such as puts are declared in headers that were filtered out, so they
        // are absent from the map; only functions declared in this file must be defined in it.
        if (functions.Keys.Any(key => !available.Contains(key)))
            throw new CompilationException(
                "Обнаружена функция без определения в выбранном исходнике.",
                path);

        return "static class ImportedC {\n" +
            string.Join('\n', defined.Select(Function)) +
            "\n}";
    }

    // Переносит функцию с параметрами, передаваемыми по значению.
    private string Function(JsonElement node)
    {
        // Clang lists the parameters first and the body last, and the checks below rely on this
        // order.
        JsonElement[] children = Children(node);
        (string name, string signature) = (Text(node, "name"), TypeOf(node));
        if (Get(node, "variadic").ValueKind == JsonValueKind.True ||
            signature.Contains("...", StringComparison.Ordinal))
            throw Failure(node, "Функция с переменным числом аргументов пока не переносится.");

        // The return type is the qualType text before the parenthesis, so "int (int, int)" yields
        // "int ", which Scalar trims.
        int openBracket = signature.IndexOf('(');
        if (openBracket < 0 || children is null || children.Length < 1 ||
            Kind(children[^1]) != "CompoundStmt" ||
            children[..^1].Any(child => Kind(child) != "ParmVarDecl"))
            throw Failure(node, "Требуется обычная функция без атрибутов.");

        return $"static {Scalar(node, signature[..openBracket])} {functions[(name, signature)]}" +
            $"({string.Join(", ", children[..^1].Select(p => $"{Scalar(p)} {Variable(p)}"))}) " +
            Statement(children[^1]);
    }

    // Прочие инструкции переносятся как команды-выражения.
    private string Statement(JsonElement node)
    {
        // Children are read once and indexed by position; Clang keeps empty objects for absent
        // parts, so the counts below are fixed.
        JsonElement[] children = Children(node);
        return Kind(node) switch
        {
            "CompoundStmt" => "{\n" + string.Join('\n', children.Select(Statement)) + "\n}",
            "DeclStmt" => Local(node) + ";",
            "ReturnStmt" when children.Length <= 1 =>
                children.Length == 0 ? "return;" : $"return {Expression(children[0])};",
            "IfStmt" when children.Length is 2 or 3 =>
                $"if ({Condition(children[0])}) {Statement(children[1])}" +
                (children.Length == 3 ? $"\nelse {Statement(children[2])}" : ""),
            "WhileStmt" when children.Length == 2 =>
                $"while ({Condition(children[0])}) {Statement(children[1])}",
            "ForStmt" when children.Length == 5 && Kind(children[1]) == "" =>
                $"for ({Effect(children[0])}; {Condition(children[2])}; {Effect(children[3])}) " +
                Statement(children[4]),
            "BreakStmt" => "break;",
            "NullStmt" => "{}",
            _ => Effect(node) + ";"
        };
    }

    private string Local(JsonElement node)
    {
        // Requires exactly one VarDecl with no storage class and exactly one child as its
        // initializer, so "int a, b;", "static int x = 0;" and "int x;" are all refused.
        if (Children(node) is not [{ } declaration] || Kind(declaration) != "VarDecl" ||
            Get(declaration, "storageClass").ValueKind != JsonValueKind.Undefined ||
            Children(declaration) is not [{ } initial])
            throw Failure(node, "Ожидается одна локальная переменная с начальным значением.");

        return $"{Scalar(declaration)} {Variable(declaration)} = {Expression(initial)}";
    }

    private string Effect(JsonElement node)
    {
        JsonElement[] children = Children(node);
        // The opcode is "" for non-operator nodes; that value only matches the default branch.
        string opcode = Text(node, "opcode");
        return Kind(node) switch
        {
            "" => "",
            "DeclStmt" => Local(node),
            "BinaryOperator" or "CompoundAssignOperator"
                when opcode is "=" or "+=" or "-=" or "*=" &&
                    children is [{ } target, { } value] &&
                    Kind(target) == "DeclRefExpr" =>
                $"{Expression(target)} {opcode} {Expression(value)}",
            "UnaryOperator"
                when opcode is "++" or "--" && children is [{ } operand] &&
                    Kind(operand) == "DeclRefExpr" =>
                Expression(operand) + opcode,
            "CallExpr" => Call(node, true),
            _ => throw Failure(node, $"Команда C/C++ «{Kind(node)}» пока не переносится.")
        };
    }

    // Нелогическое скалярное условие C проверяется на неравенство нулю.
    private string Condition(JsonElement node)
    {
        // An empty condition slot, as in for(;;), becomes an empty C# condition, which loops
        // forever as in C.
        if (Kind(node) == "")
            return "";

        string opcode = Text(node, "opcode");
        if (Kind(node) == "BinaryOperator" && opcode is "==" or "!=" or "<" or ">" or
            "<=" or ">=" or "&&" or "||")
            return Binary(node, true);

        if (Kind(node) == "UnaryOperator" && opcode == "!" && Children(node) is [{ } value])
            return $"!({Condition(value)})";

        if (Kind(node) == "ParenExpr" && Children(node) is [{ } wrapped])
            return Condition(wrapped);

        // C++ wraps an int used as a condition in an IntegralToBoolean cast; stripping it lets the
        // int reach the != 0 test, so "if (n)" becomes "(c_n_0 != 0)".
        if (Kind(node) == "ImplicitCastExpr" && Text(node, "castKind") == "IntegralToBoolean" &&
            Children(node) is [{ } inner])
            return Condition(inner);

        string scalar = Expression(node);
        // In C, comparisons already have type int, so they are caught by the operator test above;
        // a plain int x here yields "(c_x_0 != 0)".
        return Scalar(node) == "bool" ? scalar : $"({scalar} != 0)";
    }

    private string Binary(JsonElement node, bool condition)
    {
        string opcode = Text(node, "opcode");
        if (Children(node) is not [{ } left, { } right])
            throw Failure(node, "Неподдерживаемые операнды.");

        // Only +, - and * are arithmetic; division, remainder and bitwise operators fall through
        // to the failure below.
        if (opcode is "+" or "-" or "*")
            return $"({Expression(left)} {opcode} {Expression(right)})";

        if (opcode is "==" or "!=" or "<" or ">" or "<=" or ">=" or "&&" or "||")
        {
            string value = opcode is "&&" or "||"
                ? $"({Condition(left)} {opcode} {Condition(right)})"
                : $"({Expression(left)} {opcode} {Expression(right)})";
            // In C a comparison has type int, so outside a condition "int t = a < b;" becomes
            // "((c_a_0 < c_b_1) ? 1 : 0)"; in C++ the type is bool and the bare comparison is
            // kept.
            return condition || Scalar(node) == "bool" ? value : $"({value} ? 1 : 0)";
        }

        throw Failure(node, $"Операция C/C++ «{opcode}» пока не переносится.");
    }

    private string Expression(JsonElement node)
    {
        JsonElement[] children = Children(node);
        return Kind(node) switch
        {
            "IntegerLiteral" => Integer(node),
            "CXXBoolLiteralExpr" => Get(node, "value").ValueKind == JsonValueKind.True ? "true" : "false",
            "DeclRefExpr" when Kind(Get(node, "referencedDecl")) is "VarDecl" or "ParmVarDecl" =>
                Variable(Get(node, "referencedDecl")),
            "BinaryOperator" => Binary(node, false),
            "ParenExpr" when children is [{ } wrapped] => $"({Expression(wrapped)})",
            "UnaryOperator" when Text(node, "opcode") == "-" && children is [{ } value] =>
                $"({(Scalar(node) == "long" ? "0L" : "0")} - {Expression(value)})",
            "UnaryOperator" when Text(node, "opcode") == "!" && children is [{ } logical] =>
                Scalar(node) == "bool" ? $"!({Condition(logical)})" : $"(!({Condition(logical)}) ? 1 : 0)",
            "ConditionalOperator" when children is [{ } condition, { } truth, { } falsity] =>
                $"({Condition(condition)} ? {Expression(truth)} : {Expression(falsity)})",
            "CStyleCastExpr" or "ImplicitCastExpr" or "CXXStaticCastExpr" when children is [{ } operand] =>
                Scalar(node) == "bool" ? Condition(operand) :
                Scalar(operand) == "bool" ? $"(({Scalar(node)})({Expression(operand)} ? 1 : 0))" :
                $"(({Scalar(node)})({Expression(operand)}))",
            "CallExpr" => Call(node, false),
            _ => throw Failure(node, $"Выражение C/C++ «{Kind(node)}» пока не переносится.")
        };
    }

    // Переносит целый литерал, записанный только десятичными цифрами.
    private string Integer(JsonElement node)
    {
        // Clang stores the literal's value, not its spelling, so a hexadecimal source literal
        // already arrives here as decimal digits.
        string value = Text(node, "value");
        if (value.Length == 0 || value.Any(digit => !char.IsAsciiDigit(digit)))
            throw Failure(node, "Неподдерживаемый целый литерал.");

        // The L suffix keeps a long long literal from being typed as int in C#.
        return value + (Scalar(node) == "long" ? "L" : "");
    }

    // Вызовы собственных функций передают аргументы по значению; из библиотеки C
    // переносятся только puts и printf с одним целым значением.
    private string Call(JsonElement node, bool effect)
    {
        JsonElement[] children = Children(node);
        if (children.Length == 0)
            throw Failure(node, "Не найдена вызываемая функция.");

        // The callee usually arrives wrapped in a decay cast, so it is unwrapped to reach the
        // DeclRefExpr and its referencedDecl.
        JsonElement callee = Unwrap(children[0]);
        JsonElement reference = Get(callee, "referencedDecl");
        (string name, string signature) = (Text(reference, "name"), TypeOf(reference));
        if (Kind(reference) != "FunctionDecl")
            throw Failure(node, "Переносится только вызов по имени функции.");

        // Own functions keep their argument order, and each argument goes through Expression, so
        // bool-to-int casts and similar conversions still apply.
        if (functions.TryGetValue((name, signature), out string? translated))
            return translated + "(" + string.Join(", ", children.Skip(1).Select(Expression)) + ")";

        // puts is accepted only as a statement with one argument; WriteLine appends the newline
        // that puts writes.
        if (effect && name == "puts" && children is [_, { } text])
            return "System.Console.WriteLine(" + StringLiteral(text) + ")";

        if (effect && name == "printf" && children is [_, { } format, { } value])
        {
            // The format must be exactly "%d\n" for int or "%lld\n" for long long; the expected
            // text is the JSON-serialized form StringLiteral returns.
            string expected = Scalar(value) == "long" ? "\"%lld\\n\"" : "\"%d\\n\"";
            if (StringLiteral(format) == expected)
                return "System.Console.WriteLine(" + Expression(value) + ")";
        }

        throw Failure(node, $"Вызов «{name}» требует ручного переноса.");
    }

    private string StringLiteral(JsonElement node)
    {
        JsonElement literal = Unwrap(node);
        if (Kind(literal) != "StringLiteral")
            throw Failure(node, "Нужен строковый литерал.");

        // Clang's value is the literal as written in C syntax, including the surrounding quotes.
        string value = Text(literal, "value");
        try
        {
            // Значение литерала разбирается как строка C и сериализуется
            // заново в экранированный литерал.
            return JsonSerializer.Serialize(CString(value));
        }
        catch (Exception problem) when (problem is FormatException or OverflowException or DecoderFallbackException)
        {
            throw Failure(node, "Строковый литерал Clang пока не поддерживается.");
        }
    }

    /// <summary>
    /// Clang prints a plain literal as C source: printable ASCII as is, backslash escapes, and
    /// every other byte as three octal digits, so "Г" arrives as "\320\223". The bytes must be
    /// UTF-8; prefixed literals such as L"..." are refused.
    /// </summary>
    private static string CString(string value)
    {
        // A prefixed literal such as L"..." does not start with a quote and is refused here.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"') throw new FormatException();
        List<byte> bytes = [];
        for (int i = 1; i < value.Length - 1; i++)
        {
            // A character above 255 overflows the checked cast and raises OverflowException, which
            // StringLiteral reports.
            if (value[i] != '\\') { bytes.Add(checked((byte)value[i])); continue; }
            // After a backslash, up to three octal digits form one byte; i is set to the last
            // digit so that the loop's increment continues after it.
            int end = ++i;
            while (end < i + 3 && value[end] is >= '0' and <= '7') end++;
            if (end > i) { bytes.Add(checked((byte)System.Convert.ToInt32(value[i..end], 8))); i = end - 1; }
            else bytes.Add(value[i] switch { 'n' => 10, 't' => 9, 'r' => 13, 'a' => 7, 'b' => 8, 'f' => 12, 'v' => 11, 'x' => throw new FormatException(), var other => checked((byte)other) });
        }
        // Invalid UTF-8 bytes throw a DecoderFallbackException instead of being replaced with a
        // substitute character.
        return new UTF8Encoding(false, true).GetString(bytes.ToArray());
    }

    // Каждое объявление Clang получает своё имя с порядковым номером.
    private string Variable(JsonElement node)
    {
        // The id is taken from the declaration, or from a DeclRefExpr's referencedDecl, which
        // carries the same id.
        string id = Text(node, "id");
        if (id.Length == 0)
            throw Failure(node, "Не найдена переменная.");
        if (!variables.TryGetValue(id, out string? value))
        {
            // Characters outside ASCII letters, digits and underscore become underscores, and the
            // running count makes names unique even when scopes shadow each other: an outer x and
            // an inner x become c_x_0 and c_x_1.
            string name = Regex.Replace(Text(node, "name"), "[^a-zA-Z0-9_]", "_");
            variables.Add(id, value = $"c_{name}_{variables.Count}");
        }

        return value;
    }

    // Поддерживаются только int, long long, bool и void.
    private string Scalar(JsonElement node, string? type = null)
    {
        // With no type argument, the node's qualType is used; the explicit argument serves for
        // return types cut from a function signature.
        string value = (type ?? TypeOf(node)).Trim();
        return value switch
        {
            "int" or "const int" => "int",
            "long long" or "long long int" or "const long long" => "long",
            "bool" or "_Bool" or "const bool" => "bool",
            "void" => "void",
            _ => throw Failure(node, $"Тип C/C++ «{value}» пока не поддерживается.")
        };
    }

    private static JsonElement Unwrap(JsonElement node)
    {
        // Strips only wrappers with a single child, which exposes a callee or string literal
        // hidden under decay casts or parentheses.
        while (Kind(node) is "ImplicitCastExpr" or "ParenExpr" &&
            Children(node) is [{ } wrapped])
            node = wrapped;
        return node;
    }

    private CompilationException Failure(JsonElement node, string message)
    {
        // Falls back to the start of the node's range when it has no loc of its own, and prefers
        // the macro expansion location.
        JsonElement location = Get(node, "loc");
        if (location.ValueKind == JsonValueKind.Undefined)
            location = Get(Get(node, "range"), "begin");

        JsonElement expansion = Get(location, "expansionLoc");
        if (expansion.ValueKind == JsonValueKind.Object)
            location = expansion;

        int line = 1;
        JsonElement lineNumber = Get(location, "line");
        // When the location has no line number, the line is recovered by counting newlines before
        // the byte offset in the source file: with offset 10 and one '\n' before it, the line is
        // 2.
        if (lineNumber.ValueKind == JsonValueKind.Number)
            line = lineNumber.GetInt32();
        else if (Get(location, "offset") is { ValueKind: JsonValueKind.Number } offset)
        {
            byte[] bytes = File.ReadAllBytes(path);
            line += bytes.AsSpan(0, Math.Clamp(offset.GetInt32(), 0, bytes.Length)).Count((byte)'\n');
        }

        // A missing column defaults to 1.
        int column = Get(location, "col").ValueKind == JsonValueKind.Number
            ? Get(location, "col").GetInt32()
            : 1;
        return new CompilationException(message, path, line, column);
    }

    /// <summary>
    /// A missing key or a non-object node yields a default element of kind Undefined, so chained
    /// lookups return empty results instead of throwing.
    /// </summary>
    private static JsonElement Get(JsonElement node, string key) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out JsonElement value)
            ? value : default;

    /// <summary>
    /// Returns "" for a missing or non-string value, which is why empty AST placeholders have Kind
    /// "".
    /// </summary>
    private static string Text(JsonElement node, string key) =>
        Get(node, key) is { ValueKind: JsonValueKind.String } value
            ? value.GetString()!
            : "";

    private static string Kind(JsonElement node) => Text(node, "kind");
    /// <summary>
    /// Reads the type text Clang writes in qualType, such as "long long" or "int (int, int)".
    /// </summary>
    private static string TypeOf(JsonElement node) => Text(Get(node, "type"), "qualType");

    /// <summary>
    /// Nodes without an inner array are treated as having no children.
    /// </summary>
    private static JsonElement[] Children(JsonElement node) =>
        Get(node, "inner") is { ValueKind: JsonValueKind.Array } inner
            ? [.. inner.EnumerateArray()]
            : [];
}
