using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Baza;

/// <summary>Оформление окна: светлая и тёмная темы или свои цвета (Background, Foreground, Accent).</summary>
public enum FortFormTheme { Light, Dark, Custom }

/// <summary>Виды элементов формы; палитра конструктора показывает их в этом порядке.</summary>
public enum FortElementKind { Label, Button, Input, TextBox, CheckBox, Diff }

/// <summary>Элемент формы: положение и размер в точках клиентской области окна.</summary>
public sealed class FortFormElement
{
    /// <summary>Имя для обращения Элементы.Имя в коде событий.</summary>
    public string Name { get; set; } = "";
    public FortElementKind Kind { get; set; }
    public string Text { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 120;
    public int Height { get; set; } = 30;
    /// <summary>Имя метода «Форта» без параметров; пусто — без обработчика.</summary>
    public string Handler { get; set; } = "";
    /// <summary>Только для флажка: отмечен при запуске.</summary>
    public bool Checked { get; set; }
    public bool StretchWidth { get; set; }
    public bool StretchHeight { get; set; }
    /// <summary>Надпись и просмотр различий событий не вызывают.</summary>
    public bool SupportsHandler => Kind is not (FortElementKind.Label or FortElementKind.Diff);
}

/// <summary>Окно «Форта»: свойства, элементы и код событий (файл .форма).</summary>
public sealed class FortForm
{
    public string Title { get; set; } = "Окно";
    public int Width { get; set; } = 640;
    public int Height { get; set; } = 480;
    public bool Resizable { get; set; } = true;
    public FortFormTheme Theme { get; set; }
    /// <summary>Свои цвета «#RRGGBB»; действуют только при теме Custom.</summary>
    public string Background { get; set; } = "";
    public string Foreground { get; set; } = "";
    public string Accent { get; set; } = "";
    public List<FortFormElement> Elements { get; } = new();
    /// <summary>Код событий на «Форте», строки разделены "\n".</summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// Colours in effect as 0xRRGGBB. A Custom colour that is empty or malformed falls back to the
    /// light theme's colour in the same place.
    /// </summary>
    public (int Background, int Foreground, int Accent) Palette => Theme switch
    {
        FortFormTheme.Dark => (0x202020, 0xF3F3F3, 0x4CC2FF),
        FortFormTheme.Custom => (FortForms.Color(Background) ?? 0xFFFFFF, FortForms.Color(Foreground) ?? 0x1F1F1F, FortForms.Color(Accent) ?? 0x0067C0),
        _ => (0xFFFFFF, 0x1F1F1F, 0x0067C0),
    };
}

/// <summary>Чтение и запись файлов .форма.</summary>
public static partial class FortForms
{
    // The file is plain UTF-8 text: "форма" on the first line, then "ключ = значение" lines for
    // the window. "элемент = Вид" starts an element and the keys after it belong to that element.
    // A line "код" ends the keys, and everything after it is the event code as written. Values
    // escape \, line breaks and tabs, so each key stays on one line.
    const string Header = "форма";
    const string CodeMarker = "код";

    public static void Save(string path, FortForm form) => File.WriteAllText(path, Format(form), new UTF8Encoding(false));

    /// <summary>The text of a .форма file for the form.</summary>
    internal static string Format(FortForm form)
    {
        var text = new StringBuilder(Header + "\n");
        // A value equal to the default that Open starts from is left out.
        void Put(string key, string value, string? fallback = null)
        {
            if (value != fallback) text.Append(key).Append(" = ").Append(Escape(value)).Append('\n');
        }
        string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
        string Flag(bool value) => value ? "да" : "нет";
        Put("заголовок", form.Title);
        Put("ширина", Number(form.Width));
        Put("высота", Number(form.Height));
        Put("изменяемый", Flag(form.Resizable), "да");
        Put("тема", form.Theme.ToString());
        Put("фон", form.Background, "");
        Put("цвет_текста", form.Foreground, "");
        Put("акцент", form.Accent, "");
        foreach (var element in form.Elements)
        {
            text.Append('\n');
            Put("элемент", element.Kind.ToString());
            Put("имя", element.Name);
            Put("текст", element.Text, "");
            Put("x", Number(element.X));
            Put("y", Number(element.Y));
            Put("ширина", Number(element.Width));
            Put("высота", Number(element.Height));
            Put("обработчик", element.Handler, "");
            Put("отмечен", Flag(element.Checked), "нет");
            Put("растянуть_ширину", Flag(element.StretchWidth), "нет");
            Put("растянуть_высоту", Flag(element.StretchHeight), "нет");
        }
        text.Append('\n').Append(CodeMarker).Append('\n').Append(form.Code);
        return text.ToString();
    }

    public static FortForm Open(string path)
    {
        var lines = File.ReadAllText(path, Encoding.UTF8).Replace("\r\n", "\n").Split('\n');
        if (lines[0].Trim() != Header) throw new CompilationException("Файл не является формой «Форта»: первая строка должна быть «форма».", path, 1, 1);
        var form = new FortForm();
        FortFormElement? element = null;
        for (int index = 1; index < lines.Length; index++)
        {
            var line = lines[index];
            if (line.Trim().Length == 0) continue;
            if (line.Trim() == CodeMarker)
            {
                form.Code = string.Join("\n", lines, index + 1, lines.Length - index - 1);
                break;
            }
            CompilationException Bad(string message) => new(message, path, index + 1, 1);
            int separator = line.IndexOf('=');
            if (separator < 0) throw Bad("Ожидается строка «ключ = значение».");
            var key = line.Substring(0, separator).Trim();
            // One space after "=" belongs to the layout; the rest of the line is the value.
            var raw = line.Substring(separator + 1);
            var value = Unescape(raw.Length > 0 && raw[0] == ' ' ? raw.Substring(1) : raw, Bad);
            int Number()
            {
                if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
                    throw Bad($"Для «{key}» требуется целое число.");
                return number;
            }
            bool Flag() => value switch
            {
                "да" => true,
                "нет" => false,
                _ => throw Bad($"Для «{key}» требуется «да» или «нет»."),
            };
            string Color() => value.Length == 0 || FortForms.Color(value) != null ? value : throw Bad($"Цвет «{value}» должен иметь вид #RRGGBB.");
            if (key == "элемент")
            {
                if (!Enum.TryParse(value, out FortElementKind kind) || !Enum.IsDefined(typeof(FortElementKind), kind))
                    throw Bad($"Неизвестный вид элемента «{value}».");
                form.Elements.Add(element = new FortFormElement { Kind = kind });
                continue;
            }
            switch (element is null ? "окно:" + key : key)
            {
                case "окно:заголовок": form.Title = value; break;
                case "окно:ширина": form.Width = Number(); break;
                case "окно:высота": form.Height = Number(); break;
                case "окно:изменяемый": form.Resizable = Flag(); break;
                case "окно:тема":
                    if (!Enum.TryParse(value, out FortFormTheme theme) || !Enum.IsDefined(typeof(FortFormTheme), theme))
                        throw Bad($"Неизвестная тема «{value}».");
                    form.Theme = theme;
                    break;
                case "окно:фон": form.Background = Color(); break;
                case "окно:цвет_текста": form.Foreground = Color(); break;
                case "окно:акцент": form.Accent = Color(); break;
                case "имя": element!.Name = value; break;
                case "текст": element!.Text = value; break;
                case "x": element!.X = Number(); break;
                case "y": element!.Y = Number(); break;
                case "ширина": element!.Width = Number(); break;
                case "высота": element!.Height = Number(); break;
                case "обработчик": element!.Handler = value; break;
                case "отмечен": element!.Checked = Flag(); break;
                case "растянуть_ширину": element!.StretchWidth = Flag(); break;
                case "растянуть_высоту": element!.StretchHeight = Flag(); break;
                default: throw Bad($"Неизвестный ключ «{key}».");
            }
        }
        return form;
    }

    /// <summary>"#1E90FF" gives 0x1E90FF; anything but # and six hex digits gives null.</summary>
    internal static int? Color(string text) =>
        text.Length == 7 && text[0] == '#' && text.Skip(1).All(Uri.IsHexDigit)
            ? int.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null;

    static string Escape(string value) =>
        value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");

    static string Unescape(string value, Func<string, CompilationException> bad)
    {
        var text = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\') { text.Append(value[i]); continue; }
            text.Append(++i < value.Length ? value[i] switch
            {
                '\\' => '\\',
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                _ => throw bad($"Неизвестная escape-последовательность «\\{value[i]}»."),
            } : throw bad("Строка оканчивается одиночной «\\»."));
        }
        return text.ToString();
    }
}

/// <summary>A form's program: a win64 window program whose window fort_forms.dll keeps.</summary>
public static partial class FortForms
{
    private const string FormsLibrary = "fort_forms.dll";

    /// <summary>A Fort name: a letter or «_», then letters, digits and «_», and no word of the language.</summary>
    public static bool ValidIdentifier(string name) =>
        name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_') && !FortParser.IsKeyword(name);

    /// <summary>
    /// Compiles the form for win64: its elements as the constants Элементы.Имя (the element's
    /// number), its event code, and after it a loop that opens the window from the form's own
    /// description (Формы.Открыть) and, for each event (Формы.Ждать), calls the handler of that
    /// element, until the window is closed.
    /// </summary>
    public static byte[] Compile(string path, FortForm form)
    {
        string events = path + ".события.ф";
        var elements = new StringBuilder("пространство Элементы\n");
        var loop = new StringBuilder("\nФормы.Открыть(" + Literal(Format(form)) + ")\nпока истина\n    пер событие: число = Формы.Ждать()\n    если событие < 0\n        прервать\n    ;\n");
        for (int index = 0; index < form.Elements.Count; index++)
        {
            var element = form.Elements[index];
            if (element.Name.Length > 0)
            {
                if (!ValidIdentifier(element.Name)) throw new CompilationException($"Недопустимое имя элемента «{element.Name}»", path);
                elements.Append("публично кон ").Append(element.Name).Append(": число = ").Append(index.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            if (element.Handler.Length == 0 || !element.SupportsHandler) continue;
            if (!ValidIdentifier(element.Handler)) throw new CompilationException($"Недопустимое имя обработчика «{element.Handler}»", path);
            var method = System.Text.RegularExpressions.Regex.Match(form.Code,
                @"(?m)^[ \t]*(?:публично[ \t]+)?(?:метод|функция)[ \t]+" + System.Text.RegularExpressions.Regex.Escape(element.Handler) + @"[ \t]*\([ \t]*\)[ \t]*(?::[ \t]*(?<type>\S+))?[ \t]*\r?$");
            if (!method.Success) throw new CompilationException($"В коде событий нет метода «{element.Handler}()»", events);
            string number = index.ToString(CultureInfo.InvariantCulture), call = element.Handler + "()";
            // A handler with a result (the designer's stub returns число<32>) is kept in a variable.
            loop.Append("    если событие == ").Append(number).Append("\n        ")
                .Append(method.Groups["type"].Success ? $"пер результат{number}: {method.Groups["type"].Value} = {call}" : call).Append("\n    ;\n");
        }
        loop.Append(";\n");
        string code = form.Code.Replace("\r\n", "\n");
        return Compiler.Compile([new Source(path + ".элементы.ф", elements.ToString()), new Source(events, (code.Length == 0 || code.EndsWith("\n", StringComparison.Ordinal) ? code : code + "\n") + loop)],
            new BuildOptions("win64") { ReadFortImport = SourceFiles.ReadFortImport, Forms = true });
    }

    /// <summary>Writes the program; one that imports the forms runtime gets fort_forms.dll beside it when this program has it.</summary>
    public static void WriteExecutable(string path, byte[] bytes)
    {
        SourceFiles.WriteArtifact(path, "win64", bytes, true);
        string runtime = Path.Combine(AppContext.BaseDirectory, FormsLibrary), beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, FormsLibrary);
        if (!HasEmbeddedRuntime(bytes) && File.Exists(runtime) && !string.Equals(Path.GetFullPath(runtime), beside, StringComparison.OrdinalIgnoreCase))
            File.Copy(runtime, beside, true);
    }

    /// <summary>Whether the program carries the forms runtime itself, that is, imports nothing from fort_forms.dll.</summary>
    public static bool HasEmbeddedRuntime(byte[] bytes)
    {
        byte[] name = Encoding.ASCII.GetBytes(FormsLibrary + "\0");
        for (int start = 0, matched = 0; start < bytes.Length; start++)
        {
            matched = bytes[start] == name[matched] ? matched + 1 : bytes[start] == name[0] ? 1 : 0;
            if (matched == name.Length) return false;
        }
        return true;
    }

    private static string Literal(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
}
