/*
 * Converts a folder that holds one WPF window, and optionally a minimal App.xaml, into a project
 * by accepting only a narrow subset of XAML and code-behind and rejecting everything else. The
 * window must be a Window with one Canvas of simple TextBlock, Button, TextBox and CheckBox
 * children, which become a FortForm. Convert sets the order of work: Form must run before Events,
 * because Form fills the elements and handlers maps that Events and Property read to turn Click
 * handlers into generated source text. Any unsupported construct raises a CompilationException
 * with the file and, where known, the line and column.
 */
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Baza;

/// <summary>
/// The layout path is kept only so that Failure can report XAML errors against the window file.
/// </summary>
internal sealed class WpfProjectImport(string layout)
{
    private static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    private string layoutFile = layout;
    /// <summary>
    /// Keys are the x:Name or Name values from the XAML, so code-behind expressions such as
    /// box.Text can be resolved to generated elements.
    /// </summary>
    private readonly Dictionary<string, FortFormElement> elements = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each distinct Click method name to its generated action name, so several buttons
    /// sharing one handler share one action.
    /// </summary>
    private readonly Dictionary<string, string> handlers = new(StringComparer.Ordinal);

    /// <summary>
    /// Every *.xaml file is loaded, so a malformed file throws here instead of being skipped.
    /// </summary>
    internal static FileInfo[] Windows(DirectoryInfo source) =>
        source.GetFiles("*.xaml").Where(file => Read(file.FullName).Name == Wpf + "Window").ToArray();

    private static XElement Read(string file)
    {
        try
        {
            // A missing root is turned into an XmlException so it is reported the same way, and
            // SetLineInfo is what lets Failure report positions later.
            return XDocument.Load(file, LoadOptions.SetLineInfo).Root ?? throw new XmlException();
        }
        catch (XmlException error)
        {
            throw new CompilationException(error.Message, file, error.LineNumber, error.LinePosition);
        }
    }

    internal static void Convert(DirectoryInfo source, string target)
    {
        var windows = Windows(source);
        // Zero windows and two or more windows both fail.
        if (windows.Length != 1)
            throw new CompilationException("Перенос WPF ожидает одно окно Window в выбранной папке.");

        var window = windows[0];
        var translator = new WpfProjectImport(window.FullName);
        var form = translator.Form(Read(window.FullName));
        // Every other XAML file is treated as a candidate App.xaml, and at most one is allowed.
        var extra = source.GetFiles("*.xaml").Where(file => file.FullName != window.FullName).ToArray();
        if (extra.Length > 1)
            throw new CompilationException("Поддерживается одно окно и обычный App.xaml.", window.FullName);

        var files = new List<string> { window.Name };
        if (extra is { Length: 1 })
        {
            var application = extra[0];
            var startup = Read(application.FullName);
            // The application file must have an Application root with no children, a StartupUri
            // equal to the window file name, and no attributes beyond x:Class and StartupUri,
            // apart from xmlns declarations.
            if (startup.Name != Wpf + "Application" || startup.HasElements
                || (string?)startup.Attribute("StartupUri") != window.Name
                || startup.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != Xaml + "Class" && a.Name != "StartupUri"))
                throw new CompilationException("В App.xaml требуется только StartupUri на переносимое окно.", application.FullName);
            files.Add(application.Name);
        }

        // Each .cs file must be the window's code-behind, for example MainWindow.xaml.cs for
        // MainWindow.xaml, or the application's code-behind with an empty class, and any other
        // file stops the import.
        foreach (var file in source.GetFiles("*.cs"))
        {
            if (file.Name == window.Name + ".cs")
            {
                // Events relies on the handlers map that Form has already filled.
                form.Code = translator.Events(file.FullName);
                files.Add(file.Name);
            }
            else if (extra is { Length: 1 } && file.Name == extra[0].Name + ".cs" && ReadClass(file.FullName).Members.Count == 0)
                files.Add(file.Name);
            else
                throw new CompilationException("Дополнительный код WPF требует ручного переноса.", file.FullName);
        }

        // Buttons with Click attributes need a code-behind file, and without one form.Code stays
        // as it was initialised.
        if (translator.handlers.Count > 0 && !files.Contains(window.Name + ".cs"))
            throw new CompilationException("У кнопок заданы обработчики, но файл кода окна отсутствует.", window.FullName);
        SourceProjectImport.WriteProject(source, target, "WPF", "", files, [], form);
    }

    private FortForm Form(XElement node)
    {
        // The root may carry only x:Class, Title, Width, Height and ResizeMode.
        Attributes(node, Xaml + "Class", "Title", "Width", "Height", "ResizeMode");
        var children = node.Elements().ToArray();
        // The list pattern requires exactly one child element.
        if (children is not [XElement canvas] || canvas.Name != Wpf + "Canvas")
            throw Failure(node, "Первый этап переноса WPF поддерживает окно с одним Canvas.");
        Attributes(canvas);
        // An absent ResizeMode counts as resizable, and only NoResize makes the form fixed.
        var resize = (string?)node.Attribute("ResizeMode");
        if (resize is not (null or "CanResize" or "CanResizeWithGrip" or "NoResize"))
            throw Failure(node, "Неподдерживаемый режим изменения размера.");
        var form = new FortForm
        {
            Title = Text(node, "Title", "Окно"),
            Width = Number(node, "Width"),
            Height = Number(node, "Height"),
            Resizable = resize != "NoResize",
        };

        foreach (var item in canvas.Elements())
        {
            // Each child must be in the WPF namespace and have no child elements and no text
            // content.
            if (item.Name.Namespace != Wpf || item.HasElements || !string.IsNullOrWhiteSpace(item.Value))
                throw Failure(item, "Ожидается простой элемент без вложенного содержимого.");
            var (kind, textAttribute) = item.Name.LocalName switch
            {
                "TextBlock" => (FortElementKind.Label, "Text"),
                "Button" => (FortElementKind.Button, "Content"),
                "TextBox" => (FortElementKind.Input, "Text"),
                "CheckBox" => (FortElementKind.CheckBox, "Content"),
                _ => throw Failure(item, $"Элемент WPF «{item.Name.LocalName}» пока не переносится."),
            };
            // Button also allows Click and CheckBox allows IsChecked, while for the other kinds
            // this repeats the text attribute and adds nothing.
            var extraAttribute = kind switch
            {
                FortElementKind.Button => "Click",
                FortElementKind.CheckBox => "IsChecked",
                _ => textAttribute,
            };
            Attributes(item, Xaml + "Name", "Name", "Canvas.Left", "Canvas.Top", "Width", "Height", textAttribute, extraAttribute);
            // x:Name wins when both x:Name and Name are present.
            var xamlName = (string?)item.Attribute(Xaml + "Name") ?? (string?)item.Attribute("Name");
            var fortElement = new FortFormElement
            {
                Name = "Элемент" + (form.Elements.Count + 1),
                Kind = kind,
                Text = Text(item, textAttribute, ""),
                X = Number(item, "Canvas.Left", 0),
                Y = Number(item, "Canvas.Top", 0),
                Width = Number(item, "Width"),
                Height = Number(item, "Height"),
            };
            if (item.Attribute("IsChecked") is { } attr)
            {
                if (!bool.TryParse(attr.Value, out var value))
                    throw Failure(item, "Для IsChecked ожидается true или false.");
                fortElement.Checked = value;
            }
            // Unnamed controls are not registered, so handlers cannot refer to them, and a
            // repeated name throws.
            if (xamlName != null && !elements.TryAdd(xamlName, fortElement))
                throw Failure(item, "Имя элемента повторяется.");
            if (item.Attribute("Click") is { } click)
            {
                var handler = click.Value;
                // The first distinct handler becomes ПриНажатии1 and the next new one ПриНажатии2,
                // while a repeated Click value reuses the existing name.
                if (!handlers.TryGetValue(handler, out var name))
                    handlers.Add(handler, name = "ПриНажатии" + (handlers.Count + 1));
                fortElement.Handler = name;
            }
            form.Elements.Add(fortElement);
        }
        return form;
    }

    private string Events(string file)
    {
        var source = ReadClass(file);
        // The output starts with a fixed header, then one "метод Name()" block per handler, each
        // closed by ";" and a blank line.
        var output = new System.Text.StringBuilder("подключить Базовая\n\n");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in source.Members)
        {
            switch (member)
            {
                // The only accepted constructor is parameterless, has no base or this initializer,
                // and contains exactly InitializeComponent(), and it produces no output.
                case ConstructorDeclarationSyntax { ParameterList.Parameters.Count: 0, Initializer: null, Body.Statements: [ExpressionStatementSyntax { Expression: InvocationExpressionSyntax { Expression: IdentifierNameSyntax { Identifier.ValueText: "InitializeComponent" }, ArgumentList.Arguments.Count: 0 } }] }:
                    continue;
                // A handler must be a void, non-generic method without attributes whose name is a
                // known Click value, not seen before, with exactly two parameters, and anything
                // else falls through to the default case.
                case MethodDeclarationSyntax { Body: { } body } method
                    when method.AttributeLists.Count == 0 && method.ReturnType.ToString() == "void" && method.TypeParameterList == null
                    && handlers.TryGetValue(method.Identifier.ValueText, out var actionName)
                    && seen.Add(method.Identifier.ValueText) && method.ParameterList.Parameters.Count == 2:
                    output.AppendLine($"метод {actionName}()");
                    foreach (var statement in body.Statements)
                    {
                        // Each statement must be a plain assignment to an element's Text or
                        // Content, as resolved by Property.
                        if (statement is not ExpressionStatementSyntax { Expression: AssignmentExpressionSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentExpression } assignment }
                            || !Property(assignment.Left, out var target))
                            throw Error(statement, file, "В обработчике поддерживается присваивание Text или Content элемента.");
                        // For example, label.Text = box.Text, with label first and box second,
                        // becomes Формы.УстановитьТекст(Элементы.Элемент1,
                        // Формы.Текст(Элементы.Элемент2)), while a string literal is quoted
                        // instead.
                        var value = assignment.Right is LiteralExpressionSyntax { RawKind: (int)SyntaxKind.StringLiteralExpression } literal
                            ? CSharpProjectImport.Quote(literal.Token.ValueText, literal)
                            : Property(assignment.Right, out var element) ? "Формы.Текст(Элементы." + element + ")"
                            : throw Error(assignment.Right, file, "Требуется строка или чтение Text/Content элемента.");
                        output.AppendLine($"    Формы.УстановитьТекст(Элементы.{target}, {value})");
                    }
                    output.AppendLine(";\n");
                    break;
                default:
                    // Fields, properties and other methods all stop the conversion.
                    throw Error(member, file, "Ожидается простой обработчик Click.");
            }
        }
        // seen holds only handler names, so equal counts mean every Click named in the XAML has
        // its method.
        if (seen.Count != handlers.Count)
            throw new CompilationException("Один или несколько Click не найдены.", file);
        return output.ToString();
    }

    private bool Property(ExpressionSyntax expression, out string name)
    {
        name = "";
        // Only the form id.Property is accepted, where id is a registered XAML name.
        if (expression is not MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax { Identifier.ValueText: var id }, Name.Identifier.ValueText: var property }
            || !elements.TryGetValue(id, out var element)) return false;
        // Label and Input expose Text, and Button and CheckBox expose Content, matching the XAML
        // attribute their text came from.
        var expected = element.Kind is FortElementKind.Label or FortElementKind.Input ? "Text" : "Content";
        if (property != expected) return false;
        name = element.Name;
        return true;
    }

    private static ClassDeclarationSyntax ReadClass(string file)
    {
        var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(file), path: file);
        var root = tree.GetRoot();
        var types = root.DescendantNodes().OfType<ClassDeclarationSyntax>().ToArray();
        // This rejects syntax errors, zero or several classes (nested classes count too),
        // top-level statements and any preprocessor directive.
        if (tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error) || types.Length != 1
            || root.DescendantNodes().OfType<GlobalStatementSyntax>().Any() || root.DescendantTrivia().Any(t => t.IsDirective))
            throw new CompilationException("Ожидается один простой класс WPF.", file);
        return types[0];
    }

    private void Attributes(XElement node, params XName[] allowed)
    {
        // Only the first disallowed attribute is reported, and xmlns declarations always pass.
        if (node.Attributes().FirstOrDefault(attr => !attr.IsNamespaceDeclaration && !allowed.Contains(attr.Name)) is { } extra)
            throw Failure(node, $"Атрибут WPF «{extra.Name.LocalName}» пока не переносится.");
    }

    private int Number(XElement node, string key, int? fallback = null)
    {
        var text = (string?)node.Attribute(key);
        // The fallback applies only when the attribute is absent, so a present but invalid value
        // still throws.
        if (text == null && fallback != null)
            return fallback.Value;
        // NumberStyles.None rejects signs, whitespace and decimals, so "-5", " 10" and "10.5" all
        // fail.
        if (!int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value))
            throw Failure(node, $"Для {key} требуется целое число.");
        return value;
    }

    private string Text(XElement node, string key, string fallback)
    {
        var text = (string?)node.Attribute(key) ?? fallback;
        // A leading brace marks a markup extension such as {Binding}, which cannot be converted.
        if (text.StartsWith('{'))
            throw Failure(node, "Привязки WPF требуют ручного переноса.");
        return text;
    }

    private CompilationException Failure(XObject node, string message)
    {
        // The positions exist only because Read loaded the document with SetLineInfo.
        IXmlLineInfo line = node;
        return new(message, layoutFile, line.LineNumber, line.LinePosition);
    }

    private static CompilationException Error(SyntaxNode node, string file, string message)
    {
        var position = node.GetLocation().GetLineSpan().StartLinePosition;
        // Roslyn positions are zero-based, so one is added to match the one-based XML line info.
        return new(message, file, position.Line + 1, position.Character + 1);
    }
}
