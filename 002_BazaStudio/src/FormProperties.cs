using System.ComponentModel;

namespace Baza.Studio;

// Преобразователь значений перечислений: в английской версии интерфейса
// показывает и принимает локализованные названия.
internal class FormEnumConverter : EnumConverter
{
    public FormEnumConverter(Type type) : base(type) { }

    public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type? destinationType)
    {
        if (destinationType == typeof(string) && value is Enum e)
            return UiLanguage.Localize(e.ToString());
        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object value)
    {
        // Only in the English interface is a typed name matched, case-insensitively, against each
        // localized name. Anything unmatched falls back to the base parse.
        if (value is string name && UiLanguage.IsEnglish)
            foreach (string e in Enum.GetNames(EnumType))
                if (UiLanguage.Localize(e).Equals(name, StringComparison.OrdinalIgnoreCase))
                    return Enum.Parse(EnumType, e);
        return base.ConvertFrom(context, culture, value);
    }
}

// Свойства окна; из них строится таблица редактора страницы.
internal sealed class FormProperties
{
    private readonly FortForm _f;
    public FormProperties(FortForm form) { _f = form; }

    [FormCategory("Окно"), FormLabel("Заголовок")]
    public string Title { get => _f.Title; set => _f.Title = value; }

    [FormCategory("Размер"), FormLabel("Ширина"), RefreshProperties(RefreshProperties.All)]
    public int Width
    {
        get => _f.Width;
        set
        {
            // The window stays within 240..1920, then elements are shrunk and pulled left so none
            // crosses the new right edge. At width 300, an element 400 wide at X 50 becomes 300
            // wide at X 0. Width is cut before X, so X never goes negative.
            _f.Width = Math.Clamp(value, 240, 1920);
            foreach (var el in _f.Elements)
            {
                el.Width = Math.Min(el.Width, _f.Width);
                el.X = Math.Min(el.X, _f.Width - el.Width);
            }
        }
    }

    [FormCategory("Размер"), FormLabel("Высота"), RefreshProperties(RefreshProperties.All)]
    public int Height
    {
        get => _f.Height;
        set
        {
            // Same rule vertically within 160..1080: height is cut before Y, so Y cannot go
            // negative.
            _f.Height = Math.Clamp(value, 160, 1080);
            foreach (var el in _f.Elements)
            {
                el.Height = Math.Min(el.Height, _f.Height);
                el.Y = Math.Min(el.Y, _f.Height - el.Height);
            }
        }
    }

    [FormCategory("Положение"), FormLabel("Изменяемый размер")]
    public bool Resizable
    {
        get => _f.Resizable;
        set
        {
            _f.Resizable = value;
            // Stretching is kept only in a resizable window, so turning resizing off clears it on
            // every element. The stretch setters in ElementProperties keep the same rule from the
            // other side.
            if (!value)
                foreach (var el in _f.Elements)
                    el.StretchWidth = el.StretchHeight = false;
        }
    }

    [FormCategory("Оформление"), FormLabel("Тема"), TypeConverter(typeof(FormThemeConverter)), RefreshProperties(RefreshProperties.All)]
    public FortFormTheme Theme { get => _f.Theme; set => _f.Theme = value; }

    /// <summary>
    /// Editing any colour switches Theme to Custom, so every row is reread.
    /// </summary>
    [FormCategory("Оформление"), FormLabel("Фон"), RefreshProperties(RefreshProperties.All)]
    public Color Background
    {
        get => FormCanvas.FromRgb(_f.Palette.Item1);
        set { UseCustomTheme(); _f.Background = ColorCode(value); }
    }

    [FormCategory("Оформление"), FormLabel("Текст"), RefreshProperties(RefreshProperties.All)]
    public Color Foreground
    {
        get => FormCanvas.FromRgb(_f.Palette.Item2);
        set { UseCustomTheme(); _f.Foreground = ColorCode(value); }
    }

    [FormCategory("Оформление"), FormLabel("Акцент кнопок"), RefreshProperties(RefreshProperties.All)]
    public Color Accent
    {
        get => FormCanvas.FromRgb(_f.Palette.Item3);
        set { UseCustomTheme(); _f.Accent = ColorCode(value); }
    }

    private void UseCustomTheme()
    {
        // Already custom, so the stored colours are the ones shown and nothing needs copying.
        if (_f.Theme == FortFormTheme.Custom) return;
        // The palette is captured before Theme changes, and all three colours are written. That
        // way the two not being edited keep the values they had under the previous theme. X6 gives
        // six hex digits: 0x1E90FF becomes "#1E90FF".
        var p = _f.Palette;
        _f.Theme = FortFormTheme.Custom;
        _f.Background = $"#{p.Item1:X6}";
        _f.Foreground = $"#{p.Item2:X6}";
        _f.Accent = $"#{p.Item3:X6}";
    }

    /// <summary>
    /// Alpha is dropped: ARGB (128, 255, 0, 16) gives "#FF0010".
    /// </summary>
    private static string ColorCode(Color value) => $"#{value.R:X2}{value.G:X2}{value.B:X2}";
}

// Свойства элемента; свойства конкретного вида добавляют наследники.
internal class ElementProperties
{
    private readonly FortForm Form;
    protected FortFormElement Item { get; }

    public ElementProperties(FortForm form, FortFormElement item)
    {
        Form = form;
        Item = item;
    }

    [FormCategory("Элемент"), FormLabel("Имя"), FormDescription("Имя для обращения по записи Элементы.Имя в коде «Форта».")]
    public string Name { get => Item.Name; set => Item.Name = value; }

    [FormCategory("Элемент"), FormLabel("Вид"), TypeConverter(typeof(FormKindConverter))]
    public FortElementKind Kind => Item.Kind;

    [FormCategory("Элемент"), FormLabel("Текст")]
    public virtual string Text { get => Item.Text; set => Item.Text = value; }

    /// <summary>
    /// The bound keeps the right edge inside the window. In a 640-wide window, an element 100 wide
    /// may sit at X 0 to 540.
    /// </summary>
    [FormCategory("Положение"), FormLabel("Слева")]
    public int X { get => Item.X; set => Item.X = Math.Clamp(value, 0, Form.Width - Item.Width); }

    [FormCategory("Положение"), FormLabel("Сверху")]
    public int Y { get => Item.Y; set => Item.Y = Math.Clamp(value, 0, Form.Height - Item.Height); }

    /// <summary>
    /// At least 24, and at most what fits right of X. Height below works the same way with a
    /// minimum of 20.
    /// </summary>
    [FormCategory("Положение"), FormLabel("Ширина")]
    public int Width { get => Item.Width; set => Item.Width = Math.Clamp(value, 24, Form.Width - Item.X); }

    [FormCategory("Положение"), FormLabel("Высота")]
    public int Height { get => Item.Height; set => Item.Height = Math.Clamp(value, 20, Form.Height - Item.Y); }

    /// <summary>
    /// Stretching forces the window to be resizable.
    /// </summary>
    [FormCategory("Положение"), FormLabel("Растянуть по ширине")]
    public bool StretchWidth { get => Item.StretchWidth; set { Item.StretchWidth = value; if (value) Form.Resizable = true; } }

    [FormCategory("Положение"), FormLabel("Растянуть по высоте")]
    public bool StretchHeight { get => Item.StretchHeight; set { Item.StretchHeight = value; if (value) Form.Resizable = true; } }
}

internal sealed class DiffProperties : ElementProperties
{
    public DiffProperties(FortForm form, FortFormElement item) : base(form, item) { }

    // Текст различий в таблице свойств не показывается.
    [Browsable(false)]
    public override string Text { get => base.Text; set => base.Text = value; }
}

// Элемент с обработчиком события, объявленным в коде страницы.
internal class EventProperties : ElementProperties
{
    public EventProperties(FortForm form, FortFormElement item) : base(form, item) { }

    [FormCategory("События"), FormLabel("Обработчик"), FormDescription("Имя функции на «Форте» без параметров. Откройте её кнопкой «Код события».")]
    public string Handler { get => Item.Handler; set => Item.Handler = value; }
}

// Флажок.
internal sealed class CheckboxProperties : EventProperties
{
    public CheckboxProperties(FortForm form, FortFormElement item) : base(form, item) { }

    [FormCategory("Элемент"), FormLabel("Отмечен при запуске")]
    public bool Checked { get => Item.Checked; set => Item.Checked = value; }
}

internal sealed class FormThemeConverter : FormEnumConverter
{
    public FormThemeConverter() : base(typeof(FortFormTheme)) { }
}

internal sealed class FormKindConverter : FormEnumConverter
{
    public FormKindConverter() : base(typeof(FortElementKind)) { }
}
