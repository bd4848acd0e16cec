/*
 * Converts a C# console program (its project file, any referenced library projects and their .cs
 * sources) into Baza source text, refusing anything outside a small supported subset with a
 * located CompilationException. Convert picks one executable project and loads it with
 * LoadProject, which loads referenced libraries depth-first so they are compiled before the
 * projects that use them. Roslyn then type-checks each compilation. Translate walks every syntax
 * tree in that order and uses the semantic model's IOperation tree to emit Baza lines into two
 * buffers, one for method definitions and one for top-level code. The fields model, output and
 * depth are shared state that each walk step sets before emitting, so the translation methods must
 * run in that sequence.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Baza;

/// Переносит простой исполняемый проект из .csproj и файлов .cs в новый каталог языка Baza.
/// Перенос охватывает простые консольные программы: константы, изменяемые переменные,
/// условия, циклы, методы и сравнение значений. Классы, перегрузки, коллекции и исключения
/// пока нужно переносить отдельно по конкретной делегации.
internal sealed class CSharpProjectImport
{
    /// <summary>
    /// The source folder must hold exactly one executable project. Its dependencies are loaded
    /// first, and the list order ends with the entry project, which Translate takes from the last
    /// position. Example: App references Lib, so order becomes [Lib, App]. The written project
    /// receives every translated tree's path relative to the source folder, plus the counted-loop
    /// notes gathered during translation.
    /// </summary>
    internal static void Convert(DirectoryInfo source, string target)
    {
        var projectFiles = FindEntryProjects(source);
        if (projectFiles.Length != 1)
            throw new CompilationException("В выбранной папке ожидается один исполняемый проект C#.");
        var converter = new CSharpProjectImport();
        var loaded = new Dictionary<string, LoadedProject>(PathComparer);
        var loading = new HashSet<string>(PathComparer);
        var order = new List<LoadedProject>();
        var runtime = Reference("System.Runtime");
        var console = Reference("System.Console");
        converter.LoadProject(projectFiles[0], source.FullName, loaded, loading, order, [runtime, console]);
        var program = converter.Translate(order);
        SourceProjectImport.WriteProject(source, target, "C#", program,
            [.. order.SelectMany(project => project.Trees).Select(tree => Path.GetRelativePath(source.FullName, tree.FilePath!))],
            converter.optimizations);
    }

    /// <summary>
    /// Translates a single source text directly. It uses the same embedded reference assemblies, a
    /// console-application output kind and the default unchecked overflow mode. The first
    /// type-checking error is reported at its source location before any translation is attempted.
    /// </summary>
    internal static string TranslateIntermediate(string source, string name)
    {
        var tree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Preview), name);
        var compilation = CSharpCompilation.Create("FortImport", [tree], [Reference("System.Runtime"), Reference("System.Console")],
            new CSharpCompilationOptions(OutputKind.ConsoleApplication));
        var error = compilation.GetDiagnostics().FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);
        if (error != null)
            throw Failure(error.Location, "Перенос не прошёл проверку типов: " + error.GetMessage(CultureInfo.InvariantCulture));
        return new CSharpProjectImport().Translate([new LoadedProject(compilation, [tree])]);
    }
    /// <summary>
    /// Memoizes generated Baza identifiers per Roslyn symbol, so every reference to one local,
    /// parameter or method gets the same name.
    /// </summary>
    private readonly Dictionary<ISymbol, string> names = new(SymbolEqualityComparer.Default);
    /// <summary>
    /// Receives method definitions. Methods are written here, while top-level statements and the
    /// call to a Main-style entry point go to the entry buffer.
    /// </summary>
    private readonly StringBuilder definitions = new();
    private readonly StringBuilder entry = new();
    /// <summary>
    /// Human-readable notes, one per for-loop that CountedLoop turned into a counted Baza loop,
    /// passed on to the written project.
    /// </summary>
    private readonly List<string> optimizations = [];
    /// <summary>
    /// Replaced with the semantic model of each tree before that tree's members are translated.
    /// Operation and CountedLoop query whichever model is current.
    /// </summary>
    private SemanticModel model = null!;
    private IMethodSymbol? entryPoint;
    /// <summary>
    /// Points at either definitions or entry. Method and each global statement switch it before
    /// calling Line.
    /// </summary>
    private StringBuilder output = null!;
    private int depth;
    /// <summary>
    /// Set once any unchecked 32-bit result needs wrapping, so that Translate prepends the
    /// импорт_целое32 helper exactly when it is referenced.
    /// </summary>
    private bool wrapInt32;
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// The only MSBuild properties ReadProject accepts, compared case-insensitively. Any other
    /// property makes the project unsupported.
    /// </summary>
    private static readonly HashSet<string> ProjectProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "OutputType", "TargetFramework", "ImplicitUsings", "Nullable",
        "AssemblyName", "CheckForOverflowUnderflow", "RootNamespace"
    };
    /// <summary>
    /// Project paths are keyed case-insensitively only on Windows, matching how that file system
    /// resolves names.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    /// <summary>
    /// Skipping reparse points keeps the recursive scans from following symbolic links or junctions
    /// into other trees or back into loops.
    /// </summary>
    private static readonly EnumerationOptions FileEnumeration = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint
    };
    private sealed record ProjectSettings(string AssemblyName, bool Executable,
        bool ImplicitUsings, bool Checked, string[] References);
    private sealed record LoadedProject(CSharpCompilation Compilation, SyntaxTree[] Trees);

    /// <summary>
    /// Top-level .csproj files marked as executables are preferred. Subdirectories are searched
    /// only when none is found at the top. AllProjects never yields the top level's own files, so
    /// the two searches don't overlap.
    /// </summary>
    private static FileInfo[] FindEntryProjects(DirectoryInfo source)
    {
        var files = source.GetFiles("*.csproj");
        var selected = files.Where(file => HasExecutableOutput(file)).ToArray();
        if (selected.Length != 0)
            return selected;
        return [.. AllProjects(source).Where(file => HasExecutableOutput(file))];

        // Looks only for an OutputType of Exe inside a PropertyGroup, ignoring case and
        // surrounding whitespace. Malformed XML is reported as an unreadable project rather than
        // an XML error.
        static bool HasExecutableOutput(FileInfo file)
        {
            try
            {
                var project = XDocument.Load(file.FullName).Root;
                return project != null && project.Elements("PropertyGroup").Elements("OutputType")
                    .Any(value => value.Value.Trim().Equals("Exe", StringComparison.OrdinalIgnoreCase));
            }
            catch (System.Xml.XmlException)
            {
                throw new CompilationException("Не удалось прочитать .csproj.", file.FullName);
            }
        }
    }

    /// <summary>
    /// Accepts only a plain SDK-style project with no conditions or imports and returns the few
    /// settings the compilation needs.
    /// </summary>
    private static ProjectSettings ReadProject(FileInfo project)
    {
        XElement root;
        try
        {
            root = XDocument.Load(project.FullName).Root ?? throw new System.Xml.XmlException();
        }
        catch (System.Xml.XmlException)
        {
            throw new CompilationException("Не удалось прочитать .csproj.", project.FullName);
        }
        // The shape test requires the root to be Project with a single Sdk attribute equal to
        // Microsoft.NET.Sdk. Each child must be an attribute-free PropertyGroup or ItemGroup,
        // which rules out Condition. Properties must come from the whitelist and carry no
        // attributes or nested elements. Items must be ProjectReference with only a non-blank
        // Include.
        if (root.Name != "Project" || (string?)root.Attribute("Sdk") != "Microsoft.NET.Sdk" ||
            root.Attributes().Any(a => a.Name != "Sdk") ||
            root.Elements().Any(group => group.HasAttributes || group.Name.LocalName switch
            {
                "PropertyGroup" => group.Elements().Any(p =>
                    p.HasAttributes || p.HasElements || !ProjectProperties.Contains(p.Name.ToString())),
                "ItemGroup" => group.Elements().Any(item =>
                    item.Name != "ProjectReference" || item.HasElements || item.Attributes().Count() != 1 ||
                    string.IsNullOrWhiteSpace((string?)item.Attribute("Include"))),
                _ => true
            }))
            throw new CompilationException("Поддерживаются исходники Microsoft.NET.Sdk и ссылки ProjectReference. NuGet, формы и нестандартные параметры сборки требуют другого способа переноса.", project.FullName);
        // Values are grouped by property name. Property then takes the last value, so a property
        // repeated in later groups overrides earlier ones.
        var properties = root.Elements("PropertyGroup").SelectMany(group => group.Elements())
            .ToLookup(p => p.Name.LocalName, p => p.Value.Trim(), StringComparer.OrdinalIgnoreCase);
        // A missing OutputType is allowed and is treated as a library below. Any value containing
        // $ or @ is refused, because MSBuild would expand it and the text here would not be the
        // real value.
        if (Property("OutputType")?.ToLowerInvariant() is not (null or "exe" or "library") ||
            Property("TargetFramework") is not ("net8.0" or "net9.0" or "net10.0") ||
            properties.Any(p => p.Any(v => v.Contains('$') || v.Contains('@'))))
            throw new CompilationException("Поддерживается консольный проект или библиотека для .NET 8, 9 или 10.", project.FullName);
        // Every ancestor directory up to the file-system root is checked, since such files would
        // inject build settings that this reader never sees.
        for (var directory = project.Directory; directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "Directory.Build.props")) ||
                File.Exists(Path.Combine(directory.FullName, "Directory.Build.targets")))
                throw new CompilationException("Проект зависит от Directory.Build.props или Directory.Build.targets.", project.FullName);
        var references = root.Elements("ItemGroup").Elements("ProjectReference")
            .Select(item => ((string)item.Attribute("Include")!).Trim()).ToArray();
        // Wildcards, property or item expansions and semicolon lists would name several or unknown
        // files, so each reference must be one literal path.
        if (references.Any(path => path.IndexOfAny(['$', '@', '*', '?', ';']) >= 0))
            throw new CompilationException("Для ProjectReference укажите конкретный файл .csproj.", project.FullName);
        var assemblyName = Property("AssemblyName") ?? Path.GetFileNameWithoutExtension(project.Name);
        // Only an explicit Exe makes an executable. Library and an absent OutputType both produce
        // a DLL compilation.
        var executable = string.Equals(Property("OutputType"), "Exe", StringComparison.OrdinalIgnoreCase);
        var implicitUsings = Property("ImplicitUsings")?.ToLowerInvariant() is "enable" or "true";
        return new ProjectSettings(assemblyName, executable, implicitUsings,
            string.Equals(Property("CheckForOverflowUnderflow"), "true", StringComparison.OrdinalIgnoreCase), references);

        string? Property(string name) => properties[name].LastOrDefault();
    }

    /// <summary>
    /// Yields immediate subdirectories that can hold sources, skipping hidden dot-folders and the
    /// bin and obj build-output folders.
    /// </summary>
    private static IEnumerable<DirectoryInfo> SourceDirectories(DirectoryInfo directory)
    {
        foreach (var child in directory.EnumerateDirectories("*", FileEnumeration))
            if (!child.Name.StartsWith('.') && !child.Name.Equals("obj", StringComparison.OrdinalIgnoreCase) &&
                !child.Name.Equals("bin", StringComparison.OrdinalIgnoreCase))
                yield return child;
    }

    /// <summary>
    /// Recursively yields .cs files: first those in this directory, then those in each eligible
    /// subdirectory. Because this is a lazy iterator, a nested .csproj is reported only while
    /// LoadProject enumerates the results.
    /// </summary>
    private static IEnumerable<FileInfo> Sources(DirectoryInfo directory)
    {
        foreach (var file in directory.EnumerateFiles("*.cs", FileEnumeration))
            yield return file;
        foreach (var child in SourceDirectories(directory))
        {
            if (child.EnumerateFiles("*.csproj", FileEnumeration).Any())
                throw new CompilationException("Обнаружен вложенный проект C#.", child.FullName);
            foreach (var file in Sources(child))
                yield return file;
        }
    }

    /// <summary>
    /// Yields .csproj files from every eligible subdirectory at any depth, but not from the
    /// starting directory itself.
    /// </summary>
    private static IEnumerable<FileInfo> AllProjects(DirectoryInfo directory)
    {
        foreach (var child in SourceDirectories(directory))
        {
            foreach (var file in child.GetFiles("*.csproj", FileEnumeration))
                yield return file;
            foreach (var file in AllProjects(child))
                yield return file;
        }
    }

    /// <summary>
    /// Depth-first load with memoization: loaded holds finished projects, and active holds projects
    /// whose references are still being resolved. Meeting an active project again means the
    /// references form a cycle. A project is appended to order only after all its references, so
    /// order is a post-order.
    /// </summary>
    private LoadedProject LoadProject(FileInfo project, string root,
        Dictionary<string, LoadedProject> loaded, HashSet<string> active, List<LoadedProject> order,
        MetadataReference[] framework)
    {
        if (loaded.TryGetValue(project.FullName, out var existing)) return existing;
        if (!active.Add(project.FullName))
            throw new CompilationException("Цикл ссылок ProjectReference.", project.FullName);
        var settings = ReadProject(project);
        var references = settings.References.Select(relative =>
        {
            // Обратные слеши внутри .csproj переносимы и на Windows, и на Unix.
            var referenced = Path.GetFullPath(relative.Replace('\\', '/'), project.DirectoryName!);
            // A reference must stay inside the selected root. A relative path beginning with ".."
            // or an absolute result, such as another drive, means it points outside.
            var inside = Path.GetRelativePath(root, referenced);
            if (Path.IsPathRooted(inside) || inside.Split(Path.DirectorySeparatorChar).First() == ".." ||
                !referenced.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) || !File.Exists(referenced))
                throw new CompilationException("ProjectReference должен находиться в выбранной папке проекта.", referenced);
            var dependency = LoadProject(new FileInfo(referenced), root, loaded, active, order, framework);
            if (dependency.Compilation.Options.OutputKind != OutputKind.DynamicallyLinkedLibrary)
                throw new CompilationException("ProjectReference должен ссылаться на библиотеку.", referenced);
            return dependency.Compilation.ToMetadataReference();
        }).ToArray();
        // The name is compared against every project already loaded, dependencies included,
        // because two compilations with the same assembly name could not be referenced side by
        // side.
        if (order.Any(other => string.Equals(other.Compilation.AssemblyName, settings.AssemblyName,
            StringComparison.OrdinalIgnoreCase)))
            throw new CompilationException("Проекты имеют совпадающие имена сборок.", project.FullName);

        var parseOptions = new CSharpParseOptions(LanguageVersion.Preview);
        // Sorting by ordinal full path makes tree order, and therefore the order of translated
        // output, the same on every run.
        var trees = Sources(project.Directory!).OrderBy(file => file.FullName, StringComparer.Ordinal)
            .Select(file => CSharpSyntaxTree.ParseText(File.ReadAllText(file.FullName), parseOptions, file.FullName))
            .ToArray();
        if (trees.Length == 0)
            throw new CompilationException("В проекте отсутствуют файлы .cs.", project.FullName);
        // The implicit-usings tree is only compiled, not kept in Trees, so it is neither
        // translated nor listed among the project's sources. It adds only System.
        var allTrees = settings.ImplicitUsings
            ? trees.Append(CSharpSyntaxTree.ParseText("global using System;", parseOptions)) : trees;
        var compilation = CSharpCompilation.Create(settings.AssemblyName, allTrees,
            framework.Concat(references),
            new CSharpCompilationOptions(settings.Executable ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary,
                checkOverflow: settings.Checked));
        // Only the first error-severity diagnostic is reported. Warnings do not stop the import.
        var error = compilation.GetDiagnostics().FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);
        if (error != null)
            throw Failure(error.Location, error.GetMessage(CultureInfo.InvariantCulture));
        var result = new LoadedProject(compilation, trees);
        loaded.Add(project.FullName, result);
        active.Remove(project.FullName);
        order.Add(result);
        return result;
    }

    /// <summary>
    /// Translates every tree of every project into one text laid out as the optional helper, then
    /// definitions, then entry code. The entry point comes from the last project, which is the
    /// entry project in Convert's order.
    /// </summary>
    private string Translate(List<LoadedProject> projects)
    {
        entryPoint = projects[^1].Compilation.GetEntryPoint(default) ??
            throw new CompilationException("Не найдена точка входа C#.");
        foreach (var project in projects)
            foreach (var tree in project.Trees)
            {
                var root = (CompilationUnitSyntax)tree.GetRoot();
                // Directive trivia anywhere in the tree is refused, because a conditional
                // directive would make the translated code depend on symbols this import does not
                // evaluate.
                if (root.AttributeLists.Count != 0 || root.DescendantTrivia().Any(t => t.IsDirective))
                    throw Failure(root.GetLocation(), "Атрибуты сборки и директивы препроцессора пока не переносятся.");
                model = project.Compilation.GetSemanticModel(tree);
                Members(root.Members);
            }
        output = entry;
        // A classic Main method is only defined in definitions, so a call to it is added to the
        // entry code. With top-level statements the entry point's syntax is not a method
        // declaration, and the global statements already sit in entry.
        if (entryPoint.DeclaringSyntaxReferences.Any(r => r.GetSyntax() is MethodDeclarationSyntax))
            Line(entryPoint.ReturnsVoid ? Name(entryPoint) + "()" : "вернуть " + Name(entryPoint) + "()");
        // The helper wraps a 64-bit value into the signed 32-bit range modulo 2^32, which is C#
        // unchecked int behaviour. Example: 3000000000 / 4294967296 is 0, so the remainder stays
        // 3000000000. That exceeds 2147483647, so 4294967296 is subtracted, giving -1294967296.
        var helpers = wrapInt32 ?
            """
            метод импорт_целое32(значение: число<64>): число<32>
                пер остаток: число<64> = значение - (значение / 4294967296) * 4294967296
                если остаток > 2147483647
                    остаток = остаток - 4294967296
                иначеЕсли остаток < -2147483648
                    остаток = остаток + 4294967296
                ;
                вернуть число<32>(остаток)
            ;

            """ : null;
        return helpers + definitions + entry;
    }

    /// <summary>
    /// Reads a reference assembly embedded in this program's own resources, so compilation does not
    /// depend on an installed SDK. The stream is disposed once the metadata reference has been
    /// created from it.
    /// </summary>
    private static MetadataReference Reference(string name)
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"ImportReference.{name}.dll") ??
            throw new CompilationException($"В комплекте отсутствует справочная сборка C# {name}.");
        return MetadataReference.CreateFromStream(stream);
    }

    /// <summary>
    /// Flattens namespaces and plain classes, since only their static methods and global statements
    /// are translated. Classes with attributes, bases, type parameters or a primary constructor are
    /// refused, as is any other member kind such as a field, property, struct or record.
    /// </summary>
    private void Members(SyntaxList<MemberDeclarationSyntax> members)
    {
        foreach (var member in members)
            switch (member)
            {
                case BaseNamespaceDeclarationSyntax ns:
                    Members(ns.Members);
                    break;
                case ClassDeclarationSyntax type when type.AttributeLists.Count == 0 && type.BaseList == null &&
                    type.TypeParameterList == null && type.ParameterList == null:
                    Members(type.Members);
                    break;
                case MethodDeclarationSyntax method:
                    Method(method);
                    break;
                case GlobalStatementSyntax global:
                    output = entry;
                    Statement(global.Statement);
                    break;
                default:
                    throw Unavailable(member);
            }
    }

    /// <summary>
    /// Emits a Baza method for a static, non-generic, synchronous method whose parameters are all
    /// plain by-value parameters without defaults or params. An abstract or extern method without a
    /// body is refused.
    /// </summary>
    private void Method(MethodDeclarationSyntax syntax)
    {
        var method = model.GetDeclaredSymbol(syntax)!;
        if (!method.IsStatic || method.IsGenericMethod || method.IsAsync || method.ReturnsByRef ||
            method.ReturnsByRefReadonly || syntax.AttributeLists.Count != 0 || method.Parameters.Any(p => p.RefKind != RefKind.None || p.IsOptional || p.IsParams) ||
            (syntax.Body == null && syntax.ExpressionBody == null))
            throw Unavailable(syntax);
        output = definitions;
        // The single string[] parameter of the entry point is dropped from the signature. Any use
        // of it in the body then fails in Expression, which refuses array-typed parameters.
        var parameters = method.Parameters.Where(p => !(SymbolEqualityComparer.Default.Equals(method, entryPoint) &&
            method.Parameters.Length == 1 && p.Type is IArrayTypeSymbol { ElementType.SpecialType: SpecialType.System_String })).Select(p =>
            Name(p) + ": " + Type(p.Type, syntax));
        var result = method.ReturnsVoid ? "" : ": " + Type(method.ReturnType, syntax);
        Line($"метод {Name(method)}({string.Join(", ", parameters)}){result}");
        depth++;
        // An expression-bodied method becomes a single line: a statement effect when it returns
        // void, otherwise a return of the expression's value.
        if (syntax.Body != null) Statements(syntax.Body);
        else if (syntax.ExpressionBody?.Expression is { } expression)
            Line(method.ReturnsVoid ? Effect(expression) : "вернуть " + Expression(Operation(expression)));
        depth--;
        Line(";");
        Line("");
    }

    /// <summary>
    /// A block's statements are emitted in place without opening a new Baza scope. Nesting is
    /// expressed only through depth.
    /// </summary>
    private void Statements(StatementSyntax body)
    {
        if (body is BlockSyntax block)
            foreach (var statement in block.Statements) Statement(statement);
        else
            Statement(body);
    }

    private void Statement(StatementSyntax statement)
    {
        switch (statement)
        {
            // Only ordinary local declarations qualify here, including const. Using and
            // await-using declarations and other modifiers fall through to the default refusal.
            case LocalDeclarationStatementSyntax
                {
                    UsingKeyword.RawKind: 0,
                    AwaitKeyword.RawKind: 0,
                    Modifiers: var modifiers
                } local when modifiers.All(m => m.IsKind(SyntaxKind.ConstKeyword)):
                Declare(local.Declaration, local.IsConst);
                break;
            case ExpressionStatementSyntax expressionStatement:
                Line(Effect(expressionStatement.Expression));
                break;
            case ReturnStatementSyntax { Expression: not RefExpressionSyntax } returned:
                Line(returned.Expression == null ? "вернуть" : "вернуть " + Expression(Operation(returned.Expression)));
                break;
            case IfStatementSyntax @if:
                Line("если " + Expression(Operation(@if.Condition)));
                depth++;
                Statements(@if.Statement);
                depth--;
                // An else-if chain appears as an иначе branch whose body holds its own nested если
                // ... ; block.
                if (@if.Else is { Statement: var otherwise })
                {
                    Line("иначе");
                    depth++;
                    Statements(otherwise);
                    depth--;
                }
                Line(";");
                break;
            case WhileStatementSyntax loop:
                Line("пока " + Expression(Operation(loop.Condition)));
                depth++;
                Statements(loop.Statement);
                depth--;
                Line(";");
                break;
            // Loops containing continue anywhere in their body, including nested loops, go to the
            // default refusal. The fallback below places the incrementors at the end of the body,
            // and a continue would skip them.
            case ForStatementSyntax loop when !loop.Statement.DescendantNodesAndSelf().Any(n => n is ContinueStatementSyntax):
                if (CountedLoop(loop))
                    break;
                // Fallback form: declarations and initializers go before a while-style loop, and
                // the incrementors go last inside it. A missing condition becomes истина.
                if (loop.Declaration != null) Declare(loop.Declaration, false);
                foreach (var initializer in loop.Initializers) Line(Effect(initializer));
                Line("пока " + (loop.Condition == null ? "истина" : Expression(Operation(loop.Condition))));
                depth++;
                Statements(loop.Statement);
                foreach (var incrementor in loop.Incrementors) Line(Effect(incrementor));
                depth--;
                Line(";");
                break;
            // Checked blocks need no output of their own, because each operation's IsChecked
            // already carries the overflow mode into Arithmetic.
            case CheckedStatementSyntax checkedBlock:
                Statements(checkedBlock.Block);
                break;
            case BreakStatementSyntax:
                Line("прервать");
                break;
            case BlockSyntax block:
                Statements(block);
                break;
            case EmptyStatementSyntax: break;
            default:
                throw Unavailable(statement);
        }
    }

    /// <summary>
    /// Recognizes for (int or long i = constant; i &lt; or &lt;= constant; i++) where the body
    /// never writes i, and emits a Baza counted loop with an inclusive upper bound. It returns
    /// false to let Statement use the general translation.
    /// </summary>
    private bool CountedLoop(ForStatementSyntax loop)
    {
        if (loop.Declaration == null || loop.Declaration.Variables.Count != 1 || loop.Initializers.Count != 0 ||
            model.GetDeclaredSymbol(loop.Declaration.Variables[0]) is not ILocalSymbol counter ||
            counter.Type.SpecialType is not (SpecialType.System_Int32 or SpecialType.System_Int64) ||
            loop.Declaration.Variables[0].Initializer is not { Value: var startExpression } ||
            ConstantInteger(Operation(startExpression)) is not { } start ||
            loop.Condition is not { } condition || Operation(condition) is not IBinaryOperation
            { OperatorKind: BinaryOperatorKind.LessThan or BinaryOperatorKind.LessThanOrEqual } test ||
            test.LeftOperand is not ILocalReferenceOperation testedCounter ||
            !SymbolEqualityComparer.Default.Equals(counter, testedCounter.Local) ||
            ConstantInteger(test.RightOperand) is not { } limit ||
            loop.Incrementors.Count != 1 || Operation(loop.Incrementors[0]) is not IIncrementOrDecrementOperation
            { Kind: OperationKind.Increment } increment ||
            increment.Target is not ILocalReferenceOperation incrementedCounter ||
            !SymbolEqualityComparer.Default.Equals(counter, incrementedCounter.Local))
            return false;
        // An exclusive bound is made inclusive. Example: i < 10 gives limit 9, so the output is
        // "для пер cs_i_N = 0 по 9". Checking long.MinValue first keeps the decrement from
        // overflowing.
        if (test.OperatorKind == BinaryOperatorKind.LessThan)
        {
            if (limit == long.MinValue) return false;
            limit--;
        }
        long maximum = counter.Type.SpecialType == SpecialType.System_Int32 ? int.MaxValue : long.MaxValue;
        var flow = model.AnalyzeDataFlow(loop.Statement);
        // A limit equal to the type's maximum is refused, because the C# loop would then overflow
        // the counter instead of stopping. A start past the limit, which gives zero iterations, is
        // also left to the general form, as are bodies whose data flow cannot be analysed.
        if (limit >= maximum || start > limit || flow is not { Succeeded: true } ||
            flow.WrittenInside.Contains(counter, SymbolEqualityComparer.Default))
            return false;
        var span = loop.GetLocation().GetLineSpan();
        optimizations.Add($"{Path.GetFileName(span.Path)}:{span.StartLinePosition.Line + 1} — цикл с постоянными границами");
        Line($"для пер {Name(counter)} = {Expression(Operation(startExpression))} по {limit.ToString(CultureInfo.InvariantCulture)}");
        depth++;
        Statements(loop.Statement);
        depth--;
        Line(";");
        return true;
    }

    /// <summary>
    /// Returns a compile-time constant only when it is an int or long value. Constants of other
    /// types, and non-constant operations, give null.
    /// </summary>
    private static long? ConstantInteger(IOperation op) => op.ConstantValue.HasValue
        ? op.ConstantValue.Value is int value ? value : op.ConstantValue.Value is long number ? number : null
        : null;

    /// <summary>
    /// Every declarator becomes its own кон or пер line with an explicit type. A declarator without
    /// an initializer, or a ref local, is refused.
    /// </summary>
    private void Declare(VariableDeclarationSyntax declaration, bool constant)
    {
        foreach (var variable in declaration.Variables)
            if (model.GetDeclaredSymbol(variable) is not ILocalSymbol { RefKind: RefKind.None } local ||
                variable.Initializer is not { Value: { } value })
                throw Unavailable(variable);
            else
                Line($"{(constant ? "кон" : "пер")} {Name(local)}: {Type(local.Type, variable)} = {Expression(Operation(value))}");
    }

    /// Операция пропускает только скобки; типы, константы и преобразования берутся из
    /// разрешения имён C# и его конкретных графов.
    private IOperation Operation(ExpressionSyntax syntax)
    {
        while (syntax is ParenthesizedExpressionSyntax parenthesized) syntax = parenthesized.Expression;
        return model.GetOperation(syntax) ?? throw Unavailable(syntax);
    }

    /// В C# побочный эффект является самостоятельной формой выражения.
    private string Effect(ExpressionSyntax syntax)
    {
        // Only a few effects are statements here: assignment, ++ or -- and built-in compound
        // assignment to a local or parameter, plus calls returning void. A discarded non-void call
        // is refused.
        switch (Operation(syntax))
        {
            case ISimpleAssignmentOperation { Target: ILocalReferenceOperation or IParameterReferenceOperation } assignment when !assignment.IsRef:
                return Expression(assignment.Target) + " = " + Expression(assignment.Value);
            case IIncrementOrDecrementOperation
                {
                    Target: ILocalReferenceOperation or IParameterReferenceOperation
                } increment:
                // Побочный эффект остаётся явным присваиванием, без зависимости выражения от порядка Baza.
                var name = Expression(increment.Target);
                var step = increment.Kind == OperationKind.Increment ? "+" : "-";
                // Increments reuse Arithmetic, so the int overflow rules apply. Example: unchecked
                // x++ on an int becomes "x = импорт_целое32(число<64>(x) + число<64>(1))".
                return name + " = " + Arithmetic(step, name, "1", increment.Type, increment.IsChecked, syntax);
            case ICompoundAssignmentOperation
                {
                    OperatorMethod: null,
                    Target: ILocalReferenceOperation or IParameterReferenceOperation,
                    Target.Type: var type
                } assignment when SymbolEqualityComparer.Default.Equals(type, assignment.Value.Type):
                var target = Expression(assignment.Target);
                // The value is the right operand, one rank above its operator as in Expression (* 4, + - 3).
                return target + " = " + Arithmetic(MathOperator(assignment.OperatorKind, syntax), target,
                    Expression(assignment.Value, assignment.OperatorKind == BinaryOperatorKind.Multiply ? 5 : 4), assignment.Type, assignment.IsChecked, syntax);
            case IInvocationOperation { TargetMethod.ReturnsVoid: true } call:
                return Call(call);
            default:
                throw Unavailable(syntax);
        }
    }

    /// <summary>
    /// Builds Baza text for an operation. parentPrecedence is the binding strength the surrounding
    /// context requires: 0 means no parentheses are needed, 3 is + or -, 4 is *, 1 is equality and
    /// 2 is ordering.
    /// </summary>
    private string Expression(IOperation op, int parentPrecedence = 0)
    {
        // Any constant-valued expression is emitted as its folded value. Example: 2 + 3 becomes 5.
        // Constants of types other than int, long, bool and string, such as char, double or null,
        // are refused.
        if (op.ConstantValue.HasValue)
        {
            return op.ConstantValue.Value switch
            {
                int value => value.ToString(CultureInfo.InvariantCulture),
                long value => value == long.MinValue ? "(-9223372036854775807 - 1)" :
                    value.ToString(CultureInfo.InvariantCulture),
                bool value => value ? "истина" : "ложь",
                string value => Quote(value, op.Syntax),
                _ => throw Unavailable(op.Syntax)
            };
        }
        switch (op)
        {
            case ILocalReferenceOperation local:
                return Name(local.Local);
            case IParameterReferenceOperation { Parameter.Type: not IArrayTypeSymbol } parameter:
                return Name(parameter.Parameter);
            case IParenthesizedOperation parenthesized:
                return Expression(parenthesized.Operand, parentPrecedence);
            case IConversionOperation { Conversion.IsIdentity: false, Type.SpecialType: SpecialType.System_Int64,
                Operand.Type.SpecialType: SpecialType.System_Int32 } conversion:
                return "число<64>(" + Expression(conversion.Operand) + ")";
            // Identity conversions are transparent and pass the parent's precedence through
            // unchanged.
            case IConversionOperation { Conversion.IsIdentity: true } identity:
                return Expression(identity.Operand, parentPrecedence);
            // Unchecked narrowing from long to int must wrap like C#, so it goes through the
            // helper. Checked narrowing uses a plain число<32> conversion.
            case IConversionOperation { Type.SpecialType: SpecialType.System_Int32, Operand.Type.SpecialType: SpecialType.System_Int64 } narrowing:
                if (narrowing.IsChecked)
                    return "число<32>(" + Expression(narrowing.Operand) + ")";
                wrapInt32 = true;
                return "импорт_целое32(" + Expression(narrowing.Operand) + ")";
            case IConditionalOperation { WhenFalse: { } whenFalse } conditional:
                // Called only to refuse conditionals whose result type has no Baza equivalent. The
                // returned name is not needed.
                Type(conditional.Type!, conditional.Syntax);
                return $"?({Expression(conditional.Condition)}, {Expression(conditional.WhenTrue)}, {Expression(whenFalse)})";
            // The logical operators become conditional forms with the same truth table: a && b is
            // ?(a, b, ложь) and a || b is ?(a, истина, b).
            case IBinaryOperation { OperatorKind: BinaryOperatorKind.ConditionalAnd or BinaryOperatorKind.ConditionalOr, Type.SpecialType: SpecialType.System_Boolean } logical:
                {
                    var condition = Expression(logical.LeftOperand);
                    var other = Expression(logical.RightOperand);
                    return logical.OperatorKind == BinaryOperatorKind.ConditionalAnd
                        ? $"?({condition}, {other}, ложь)"
                        : $"?({condition}, истина, {other})";
                }
            case IBinaryOperation { OperatorMethod: null } arithmetic
                when arithmetic.OperatorKind is BinaryOperatorKind.Add or BinaryOperatorKind.Subtract or BinaryOperatorKind.Multiply:
                if (arithmetic.OperatorKind == BinaryOperatorKind.Add &&
                    arithmetic.Type.SpecialType == SpecialType.System_String &&
                    arithmetic.LeftOperand.Type.SpecialType == SpecialType.System_String &&
                    arithmetic.RightOperand.Type.SpecialType == SpecialType.System_String)
                    return $"Базовая.Служебная.СоединитьТекст({Expression(arithmetic.LeftOperand)}, {Expression(arithmetic.RightOperand)})";
                // Only unchecked int or long arithmetic passes precedences down. Example: a - (b -
                // c) gives the right operand precedence 4, its own 3 is less than that, so the
                // output is "a - (b - c)". The left-nested (a - b) - c gets 3, which is not less,
                // so the output is "a - b - c".
                var precedence = arithmetic.OperatorKind == BinaryOperatorKind.Multiply ? 4 : 3;
                var wraps = arithmetic.Type.SpecialType is SpecialType.System_Int32 or SpecialType.System_Int64 && !arithmetic.IsChecked;
                var left = Expression(arithmetic.LeftOperand, wraps ? precedence : 0);
                var right = Expression(arithmetic.RightOperand, wraps ? precedence + 1 : 0);
                var inside = Arithmetic(MathOperator(arithmetic.OperatorKind, op.Syntax),
                    left, right, arithmetic.Type, arithmetic.IsChecked, op.Syntax);
                return wraps ? Group(inside, precedence, parentPrecedence) : inside;
            // Every remaining built-in binary operator arrives here. Division, remainder and
            // bitwise operators are refused by Comparison's operator switch.
            case IBinaryOperation { OperatorMethod: null } comparison:
                var test = Comparison(comparison);
                var testPrecedence = comparison.OperatorKind is BinaryOperatorKind.Equals or BinaryOperatorKind.NotEquals ? 1 : 2;
                return Group(Expression(comparison.LeftOperand, testPrecedence) + " " + test +
                    " " + Expression(comparison.RightOperand, testPrecedence + 1), testPrecedence, parentPrecedence);
            case IUnaryOperation { OperatorKind: UnaryOperatorKind.Not, Type.SpecialType: SpecialType.System_Boolean } negation:
                return "(не " + Expression(negation.Operand) + ")";
            case IInvocationOperation { TargetMethod.ReturnsVoid: false } call:
                return Call(call);
            default:
                throw Unavailable(op.Syntax);
        }
    }

    /// <summary>
    /// Parentheses are added only when the child binds more loosely than its context requires. A
    /// parent of 0 never adds them.
    /// </summary>
    private static string Group(string text, int precedence, int parentPrecedence) =>
        precedence < parentPrecedence ? "(" + text + ")" : text;

    /// <summary>
    /// Accepts only explicit positional arguments, so named arguments and omitted defaults are
    /// refused. Arguments are translated before the target is checked, so an unsupported argument
    /// is reported first.
    /// </summary>
    private string Call(IInvocationOperation call)
    {
        var method = call.TargetMethod;
        if (call.Arguments.Any(a => a.ArgumentKind != ArgumentKind.Explicit ||
            a.Syntax is ArgumentSyntax { NameColon: not null }))
            throw Unavailable(call.Syntax);
        var arguments = call.Arguments.Select(a => Expression(a.Value)).ToArray();
        // Console.WriteLine maps to сообщить only with no argument, or with one int, long or
        // string parameter. The empty call prints an empty string.
        if (method is { IsStatic: true, Name: nameof(Console.WriteLine) } &&
            method.ContainingType.ToDisplayString() == "System.Console" &&
            (arguments.Length == 0 || arguments.Length == 1 && method.Parameters[0].Type.SpecialType is
                SpecialType.System_Int32 or SpecialType.System_Int64 or SpecialType.System_String))
            return arguments.Length == 0 ? "сообщить(\"\")" : "сообщить(" + arguments[0] + ")";
        // Calls are allowed only to static ordinary methods declared exactly once in source, which
        // excludes metadata methods and local functions. The entry point may be called only when
        // it has no parameters, because its string[] parameter was removed from the Baza
        // signature.
        if (method is { IsStatic: true, MethodKind: MethodKind.Ordinary, IsGenericMethod: false } &&
            (method.Parameters.Length == 0 || !SymbolEqualityComparer.Default.Equals(method, entryPoint)) &&
            method.Parameters.All(p => p.RefKind == RefKind.None) && method.DeclaringSyntaxReferences.Length == 1 &&
            method.DeclaringSyntaxReferences[0].GetSyntax() is MethodDeclarationSyntax)
            return Name(method) + "(" + string.Join(", ", arguments) + ")";
        throw Failure(call.Syntax.GetLocation(), "Вызов «" + method.ToDisplayString() + "» пока не переносится.");
    }

    /// <summary>
    /// Unchecked long arithmetic is written directly. Other int arithmetic is widened to 64 bits,
    /// computed there, then narrowed. Example: with x = 2147483647, unchecked x + 1 computes
    /// 2147483648 in 64 bits, and the helper returns -2147483648 as C# does. Checked int uses a
    /// plain число&lt;32&gt; conversion instead. Checked long and every other type are refused.
    /// </summary>
    private string Arithmetic(string op, string left, string right, ITypeSymbol? type,
        bool check, SyntaxNode context)
    {
        if (type is { SpecialType: SpecialType.System_Int64 } && !check) return $"{left} {op} {right}";
        if (type is not { SpecialType: SpecialType.System_Int32 })
            throw Failure(context.GetLocation(), "Арифметика long с проверкой переполнения (checked) пока не переносится.");
        var unchecked64 = $"число<64>({left}) {op} число<64>({right})";
        if (check) return "число<32>(" + unchecked64 + ")";
        wrapInt32 = true;
        return "импорт_целое32(" + unchecked64 + ")";
    }

    private static string MathOperator(BinaryOperatorKind kind, SyntaxNode context) =>
        kind switch
        {
            BinaryOperatorKind.Add => "+",
            BinaryOperatorKind.Subtract => "-",
            BinaryOperatorKind.Multiply => "*",
            _ => throw Unavailable(context)
        };

    /// <summary>
    /// Both operands must be bool, int or long, so string and other comparisons are refused before
    /// the operator is mapped.
    /// </summary>
    private static string Comparison(IBinaryOperation op)
    {
        if (op.LeftOperand.Type?.SpecialType is not (SpecialType.System_Boolean or SpecialType.System_Int32 or
                SpecialType.System_Int64) ||
            op.RightOperand.Type?.SpecialType is not (SpecialType.System_Boolean or SpecialType.System_Int32 or
                SpecialType.System_Int64))
            throw Unavailable(op.Syntax);
        return op.OperatorKind switch
        {
            BinaryOperatorKind.Equals => "==",
            BinaryOperatorKind.NotEquals => "!=",
            BinaryOperatorKind.LessThan => "<",
            BinaryOperatorKind.LessThanOrEqual => "<=",
            BinaryOperatorKind.GreaterThan => ">",
            BinaryOperatorKind.GreaterThanOrEqual => ">=",
            _ => throw Unavailable(op.Syntax)
        };
    }

    /// <summary>
    /// Maps the four supported C# types to Baza type names and refuses every other type at the
    /// given syntax location.
    /// </summary>
    private static string Type(ITypeSymbol type, SyntaxNode context) => type.SpecialType switch
    {
        SpecialType.System_Int32 => "число<32>",
        SpecialType.System_Int64 => "число<64>",
        SpecialType.System_Boolean => "булево",
        SpecialType.System_String => "строка",
        _ => throw Failure(context.GetLocation(), "Тип «" + type.ToDisplayString() + "» пока не переносится.")
    };

    /// <summary>
    /// Every character outside ASCII letters, digits and underscore becomes '_'. Appending the
    /// current map size keeps names distinct even when source names collide. Example: a third
    /// symbol named i becomes "cs_i_2".
    /// </summary>
    private string Name(ISymbol symbol)
    {
        if (names.TryGetValue(symbol, out var name)) return name;
        var clean = new string(symbol.Name.Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        name = $"cs_{clean}_{names.Count}";
        names.Add(symbol, name);
        return name;
    }

    internal static string Quote(string value, SyntaxNode context)
    {
        // Текст писателя остаётся литералом; UTF-8 и управляющие символы не теряются.
        if (value.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')) ||
            !string.Equals(Utf8.GetString(Utf8.GetBytes(value)), value, StringComparison.Ordinal))
            throw Unavailable(context);
        // Backslashes are escaped first, so the backslashes added by the later escapes are not
        // doubled.
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
    }

    /// <summary>
    /// Each line is indented by four spaces per depth level and ends with a bare \n whatever the
    /// platform.
    /// </summary>
    private void Line(string text) => output.Append(' ', depth * 4).Append(text).Append('\n');

    /// <summary>
    /// Reports an unsupported construct by its Roslyn syntax kind at its location.
    /// </summary>
    private static CompilationException Unavailable(SyntaxNode syntax) =>
        Failure(syntax.GetLocation(), $"Пока не переносится конструкция C# «{syntax.Kind()}».");

    /// <summary>
    /// Converts Roslyn's zero-based line and column to the one-based numbers carried by
    /// CompilationException.
    /// </summary>
    private static CompilationException Failure(Location location, string message)
    {
        var span = location.GetLineSpan();
        return new(message, span.Path, span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1);
    }
}
