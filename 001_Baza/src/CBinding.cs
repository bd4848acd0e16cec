/*
 * Generates binding declarations from a C header by running Clang on it. Generate reads the
 * command-line options and checks the target, the header path and the output extension. For a .ф
 * output it can emit external function declarations, found through AppendFortFunctions in Clang's
 * JSON AST dump, and, when a struct is named, layout constants. A .бз output always gets struct
 * and field layout records. Layout numbers come from compiling a generated C array of sizeof,
 * _Alignof and offsetof values to LLVM IR and reading that constant array back out of the text;
 * RunClang feeds each generated source to Clang through stdin.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Baza;

static partial class CBinding {
    /// <summary>
    /// Accepts a plain ASCII C identifier: a letter or underscore followed by letters, digits or
    /// underscores, anchored to the whole string.
    /// </summary>
    [GeneratedRegex("\\A[A-Za-z_][A-Za-z_0-9]*\\z")]
    private static partial Regex CName();
    [GeneratedRegex(@"(?m)^@baza_c_layout\s*=.*?\bconstant\s+\[\d+ x i64\]\s*\[(?<values>[^\r\n]+)\]")]
    private static partial Regex Declaration();
    /// <summary>
    /// Matches one comma-separated IR element such as " i64 8" and captures only its digits, so an
    /// element of any other type or form fails.
    /// </summary>
    [GeneratedRegex(@"\A\s*i64\s+(?<number>[0-9]+)\s*\z")]
    private static partial Regex Element();
    /// <summary>
    /// Strips C type qualifiers before type spellings are mapped, so "const unsigned int" is looked
    /// up as "unsigned int".
    /// </summary>
    [GeneratedRegex(@"\b(?:const|volatile|restrict)\b")]
    private static partial Regex CQualifiers();
    public static void Generate(string[] args) {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var flags = new List<string>();
        // Each option is either key=value or a key followed by its value as the next argument; in
        // the second form i is advanced past the value.
        for (int i = 0; i < args.Length; i++) {
            var parts = args[i].Split('=', 2);
            var key = parts[0];
            // Any other key, including a bare positional argument, is rejected.
            if (key is not ("--clang" or "--цель" or "--поля" or "--флаг" or "--заголовок" or "--структура"
                    or "--функции" or "--пространство" or "--библиотека" or "-o"))
                throw new CompilationException($"Неизвестный параметр привязки «{key}»");
            string value = parts.Length == 2 ? parts[1]
                : ++i < args.Length ? args[i] : throw new CompilationException($"Укажите значение «{key}»");
            // --флаг may repeat, and its values are passed to Clang in order; every other key may
            // appear only once.
            if (key == "--флаг") flags.Add(value);
            else if (!options.TryAdd(key, value))
                throw new CompilationException($"Повторный параметр «{key}»");
        }
        string clang = options.GetValueOrDefault("--clang", "clang");
        string target = Required("--цель");
        // The target triple decides type sizes and alignment, so the same header can give
        // different layout numbers per target.
        string triple = target switch {
            "win64" => "x86_64-pc-windows-msvc",
            "linux64" => "x86_64-linux-gnu",
            "rv32i" => "riscv32-unknown-elf",
            _ => throw new CompilationException("Привязка C поддерживает цели win64, linux64 и rv32i")
        };
        // The path is normalised to forward slashes because it is spliced into an #include "..."
        // line; a newline or quote would break that directive, so those are rejected.
        string header = Path.GetFullPath(Required("--заголовок")).Replace('\\', '/');
        if (header.Any(ch => ch is '\n' or '\r' or '"') || !File.Exists(header))
            throw new CompilationException($"Заголовок C не найден или путь недопустим: {header}");
        string output = Required("-o");
        // The extension picks the format: .ф gets declarations, .бз gets layout records. The
        // output may not resolve to the header itself, compared case-insensitively.
        bool fortBinding = Path.GetExtension(output).Equals(".ф", StringComparison.OrdinalIgnoreCase);
        if (!fortBinding && !Path.GetExtension(output).Equals(".бз", StringComparison.OrdinalIgnoreCase)
            || Path.GetFullPath(output).Replace('\\', '/').Equals(header, StringComparison.OrdinalIgnoreCase))
            throw new CompilationException("Для привязки укажите отдельный файл .бз или .ф");

        var binding = new StringBuilder();
        if (fortBinding) {
            if (target == "rv32i")
                throw new CompilationException("Объявления «Форта» требуют цели x64");
            string name = options.GetValueOrDefault("--пространство", "Связи.C");
            // Each dot-separated part must be an ASCII C name or a Unicode identifier that starts
            // with a letter or underscore; an empty part, as in "A..B", fails.
            if (!name.Split('.').All(part => CName().IsMatch(part) || part.Length > 0 && (char.IsLetter(part[0]) || part[0] == '_') && part.All(ch => char.IsLetterOrDigit(ch) || ch == '_')))
                throw new CompilationException("Укажите корректное пространство имён «Форта»");
            binding.AppendLine($"пространство {name}").AppendLine();
            if (options.TryGetValue("--функции", out string? functionNames)) {
                string? functionLibrary = options.GetValueOrDefault("--библиотека");
                // The library must be a bare non-empty file name made of ASCII letters, digits,
                // '-', '.' or '_'.
                if (functionLibrary is not null && (functionLibrary.Length == 0 || functionLibrary.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or '_'))))
                    throw new CompilationException("Укажите имя динамической библиотеки без пути");
                // Function signatures are taken from a syntax-only JSON AST dump of a one-line
                // source that includes the header.
                string functionAst = RunClang(clang, triple, flags, $"#include \"{header}\"\n", ["-fsyntax-only", "-Xclang", "-ast-dump=json"]);
                AppendFortFunctions(binding, functionAst, functionNames, functionLibrary, target, header);
            }
            // Without --структура, a .ф output ends after the functions, so at least one of the
            // two must be requested.
            if (!options.ContainsKey("--структура")) {
                if (!options.ContainsKey("--функции")) throw new CompilationException("Укажите --функции или --структура и --поля");
                SourceFiles.Save(output, binding.ToString(), true);
                return;
            }
        } else if (options.ContainsKey("--функции") || options.ContainsKey("--пространство") || options.ContainsKey("--библиотека"))
            throw new CompilationException("Для функций, пространства имён или библиотеки укажите выходной файл .ф");
        string structure = Required("--структура");
        string[] fields = Required("--поля").Split(',', StringSplitOptions.TrimEntries);
        // Fields must be distinct simple identifiers; a member path such as a.b fails CName
        // because of the dot.
        if (!CName().IsMatch(structure) || fields.Any(field => !CName().IsMatch(field)) || fields.Distinct(StringComparer.Ordinal).Count() != fields.Length)
            throw new CompilationException("Укажите имя struct и уникальные имена простых полей C через запятую");

        // The generated array holds the struct's size and alignment, then an offset and size pair
        // per field. For struct {int a; char b;} on linux64 it would read 8, 4, 0, 4, 4, 1.
        var source = new StringBuilder($"#include \"{header}\"\n");
        source.AppendLine("const unsigned long long baza_c_layout[] = {")
              .AppendLine($"sizeof(struct {structure}), _Alignof(struct {structure}),");
        foreach (string field in fields)
            source.AppendLine($"__builtin_offsetof(struct {structure}, {field}), sizeof(((struct {structure} *)0)->{field}),");
        source.AppendLine("};");
        // For rv32i the ISA and the ilp32 ABI are set explicitly, so int and pointer layout follow
        // 32-bit rules.
        string[] outputOptions = target == "rv32i" ? ["-march=rv32i", "-mabi=ilp32", "-S", "-emit-llvm", "-o", "-"]
            : ["-S", "-emit-llvm", "-o", "-"];
        var match = Declaration().Match(RunClang(clang, triple, flags, source.ToString(), outputOptions));
        if (!match.Success) throw new CompilationException("В машинно-независимом выводе Clang отсутствует таблица размещения C");
        var elements = match.Groups["values"].Value.Split(',').Select(text => Element().Match(text)).ToArray();
        // The element count must be 2 + 2n for n fields, so a field list of 3 needs exactly 8
        // numbers.
        if (elements.Length != 2 + 2 * fields.Length || elements.Any(element => !element.Success))
            throw new CompilationException("Clang вернул неподдерживаемую таблицу размещения C");
        // Re-parsing as ulong and printing with the invariant culture writes each value as plain
        // decimal digits.
        string Number(int index) =>
            ulong.Parse(elements[index].Groups["number"].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        // A local function may be called before the line that declares it, so the earlier Required
        // calls are valid.
        string Required(string key) => options.TryGetValue(key, out string? value) && value.Length > 0
            ? value : throw new CompilationException($"Укажите параметр «{key}»");
        if (fortBinding) {
            // Field i reads its offset at 2 + 2i and its size at 3 + 2i, so the second field (i =
            // 1) uses elements 4 and 5.
            binding.AppendLine($"публично кон {structure}_размер: число = {Number(0)}");
            binding.AppendLine($"публично кон {structure}_выравнивание: число = {Number(1)}");
            for (int i = 0; i < fields.Length; i++) {
                binding.AppendLine($"публично кон {structure}_{fields[i]}_смещение: число = {Number(2 + 2 * i)}");
                binding.AppendLine($"публично кон {structure}_{fields[i]}_размер: число = {Number(3 + 2 * i)}");
            }
            SourceFiles.Save(output, binding.ToString(), true);
            return;
        }
        // The .бз format is a comment line naming the triple, one структура_с record, then one
        // поле_с record per field.
        binding.AppendLine($"# Clang, {triple}");
        binding.AppendLine($"структура_с {structure} {Number(0)} {Number(1)} {target}");
        for (int i = 0; i < fields.Length; i++)
            binding.AppendLine($"поле_с {structure} {fields[i]} {Number(2 + 2 * i)} {Number(3 + 2 * i)}");
        SourceFiles.Save(output, binding.ToString(), true);
    }
    private static string RunClang(string compiler, string triple, IEnumerable<string> flags,
        string source, IEnumerable<string> arguments) {
        // Stdin is written as UTF-8 without a byte order mark, so Clang does not read a BOM as the
        // first source bytes.
        var info = new ProcessStartInfo(compiler) {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        foreach (string flag in flags) info.ArgumentList.Add(flag);
        // The trailing "-" makes Clang read the source from stdin; user flags come first, before
        // the target and the language.
        foreach (string argument in new[] { $"--target={triple}", "-x", "c" }.Concat(arguments).Append("-"))
            info.ArgumentList.Add(argument);
        var process = Process.Start(info) ?? throw new IOException("Не удалось запустить Clang");
        using (process) {
            // Complete stdout/stderr before exit and close stdin immediately after
            // queuing the source. Draining stdout while the child blocks reading its
            // stdin is otherwise enough to deadlock the compiler.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(source);
            process.StandardInput.Close();
            process.WaitForExit();
            // On a non-zero exit the stderr text is attached to the error and stdout is dropped.
            if (process.ExitCode != 0)
                throw new CompilationException("Clang отклонил описание C. Поддерживаются именованные поля фиксированного размера.\n" + errors.GetAwaiter().GetResult().Trim());
            return output.GetAwaiter().GetResult();
        }
    }
    /// <summary>
    /// Each requested name is looked up, checked and written as one external function line, in the
    /// order the names were given.
    /// </summary>
    private static void AppendFortFunctions(StringBuilder binding, string ast, string names, string? library, string target, string header) {
        var requestedNames = names.Split(',', StringSplitOptions.TrimEntries);
        if (requestedNames.Any(name => !CName().IsMatch(name)) || requestedNames.Distinct(StringComparer.Ordinal).Count() != requestedNames.Length)
            throw new CompilationException("Укажите уникальные имена функций C через запятую");
        // The depth limit is raised above the default because Clang's AST JSON for real headers
        // can nest deeply.
        using var document = JsonDocument.Parse(ast, new JsonDocumentOptions { MaxDepth = 512 });
        // Only top-level declarations are searched, and the first FunctionDecl with the name wins
        // if the header redeclares it.
        var declarations = document.RootElement.GetProperty("inner").EnumerateArray().ToArray();
        foreach (string name in requestedNames) {
            var declaration = declarations.FirstOrDefault(node =>
                node.GetProperty("kind").GetString() == "FunctionDecl" && node.GetProperty("name").GetString() == name);
            // FirstOrDefault yields a default JsonElement, whose kind is Undefined, when no
            // declaration matched.
            if (declaration.ValueKind == JsonValueKind.Undefined)
                throw new CompilationException($"В заголовке C не объявлена функция «{name}»", header, 1, 0);
            var loc = declaration.GetProperty("loc");
            int line = loc.TryGetProperty("line", out var lineNode) ? lineNode.GetInt32() : 1;
            int column = loc.TryGetProperty("col", out var columnNode) ? columnNode.GetInt32() : 0;
            string qualType = declaration.GetProperty("type").GetProperty("qualType").GetString()!;
            // In a qualType such as "long (int, char *)", the text before the first '(' is the
            // return type. "(*" right there marks a returned function pointer, which is rejected,
            // as are variadic, attributed or static functions.
            int openBracket = qualType.IndexOf('(');
            if (openBracket < 0 || qualType.AsSpan(openBracket).StartsWith("(*", StringComparison.Ordinal)
                    || qualType.Contains("...", StringComparison.Ordinal) || qualType.Contains("__attribute__", StringComparison.Ordinal)
                    || declaration.TryGetProperty("storageClass", out var storage) && storage.GetString() == "static")
                throw new CompilationException($"«{name}» требует внешнего символа и стандартного соглашения C с фиксированным числом параметров", header, line, column);
            // Only ParmVarDecl children are parameters; a declaration with no inner array has
            // none.
            var parameterTypes = declaration.TryGetProperty("inner", out var inner) ? inner.EnumerateArray()
                .Where(node => node.GetProperty("kind").GetString() == "ParmVarDecl").ToArray() : [];
            string Convert(string type) {
                // Any pointer maps to адрес. long is 32-bit on win64 and 64-bit elsewhere, and
                // signedness is not kept. Types such as char, float or void reach the default case
                // and throw.
                string c = string.Join(' ', CQualifiers().Replace(type, "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (c.Contains('*')) return "адрес";
                return c switch {
                    "int" or "signed" or "unsigned" or "signed int" or "unsigned int" or "int32_t" or "uint32_t" => "число<32>",
                    "long" or "long int" or "unsigned long" or "unsigned long int" => target == "win64" ? "число<32>" : "число<64>",
                    "long long" or "long long int" or "unsigned long long" or "unsigned long long int"
                        or "int64_t" or "uint64_t" or "ssize_t" or "size_t" or "intptr_t" or "uintptr_t" => "число<64>",
                    _ => throw new CompilationException($"Тип C «{type}» в функции «{name}» пока не поддерживается", header, line, column)
                };
            }
            // desugaredQualType is preferred so that a typedef parameter maps through its
            // underlying type. Parameters are named аргумент1, аргумент2 and so on, whatever their
            // C names are.
            string Parameter(JsonElement node, int index) => $"аргумент{index + 1}: {Convert((node.GetProperty("type").TryGetProperty("desugaredQualType", out var desugared) ? desugared : node.GetProperty("type").GetProperty("qualType")).GetString()!)}";
            // The return type uses the written spelling, not the desugared one, so a typedef
            // return type is accepted only if its name is in the table.
            string result = Convert(qualType[..openBracket].Trim());
            string source = library is null ? "" : " из \"" + library + "\"";
            binding.AppendLine($"публично внешняя функция {name}({string.Join(", ", parameterTypes.Select(Parameter))}): {result}{source}");
        }
    }
}
