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

    public static void Save(string path, FortForm form)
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
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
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
