/*
 * Exposes a form being edited and its elements to a property grid through wrapper objects that
 * read and write the underlying FortForm and FortFormElement directly. Setters apply layout rules
 * as they write: the form size is clamped and every element is shrunk or moved back inside it, and
 * element position and size are clamped to the form. Turning element stretching on makes the form
 * resizable, and making the form fixed-size clears stretching. Enum properties use converters that
 * show localized names and, in the English interface, parse them back.
 */
using System.ComponentModel;

namespace Baza.Studio;

// Преобразователь значений перечислений: в английской версии интерфейса
// показывает и принимает локализованные названия.
internal class FormEnumConverter : EnumConverter
{
    public FormEnumConverter(Type type) : base(type) { }

    /// <summary>
    /// Any enum value shown as text goes through UiLanguage.Localize; every other conversion falls
    /// to the base EnumConverter.
    /// </summary>
    public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type? destinationType)
    {
        if (destinationType == typeof(string) && value is Enum e)
            return UiLanguage.Localize(e.ToString());
        return base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>
    /// Each member's localized name is tried, ignoring case, but only in the English interface; if
    /// none matches, or the interface is not English, the base converter parses the text by member
    /// name.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object value)
    {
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
    private readonly FortForm form;
    public FormProperties(FortForm form) { this.form = form; }

    [FormCategory("Окно"), FormLabel("Заголовок")]
    public string Title { get => form.Title; set => form.Title = value; }

    /// <summary>
    /// RefreshProperties.All makes the grid re-read the properties after a change, since the stored
    /// value can differ from what was typed.
    /// </summary>
    [FormCategory("Размер"), FormLabel("Ширина"), RefreshProperties(RefreshProperties.All)]
    public int Width
    {
        get => form.Width;
        set
        {
            // The width is kept within 240..1920, then each element is fitted: its width is cut
            // first, so the X bound below cannot go negative. Setting the form to 300 turns an
            // element 400 wide at X 50 into one 300 wide at X 0.
            form.Width = Math.Clamp(value, 240, 1920);
            foreach (var element in form.Elements)
            {
                element.Width = Math.Min(element.Width, form.Width);
                element.X = Math.Min(element.X, form.Width - element.Width);
            }
        }
    }

    [FormCategory("Размер"), FormLabel("Высота"), RefreshProperties(RefreshProperties.All)]
    public int Height
    {
        get => form.Height;
        set
        {
            // Same fitting as Width, on the vertical axis with a 160..1080 range.
            form.Height = Math.Clamp(value, 160, 1080);
            foreach (var element in form.Elements)
            {
                element.Height = Math.Min(element.Height, form.Height);
                element.Y = Math.Min(element.Y, form.Height - element.Height);
            }
        }
    }

    [FormCategory("Положение"), FormLabel("Изменяемый размер")]
    public bool Resizable
    {
        get => form.Resizable;
        set
        {
            form.Resizable = value;
            // A fixed-size form keeps no stretched elements, so both stretch flags are cleared on
            // every element.
            if (!value)
                foreach (var element in form.Elements)
                    element.StretchWidth = element.StretchHeight = false;
        }
    }

    [FormCategory("Оформление"), FormLabel("Тема"), TypeConverter(typeof(FormThemeConverter)), RefreshProperties(RefreshProperties.All)]
    public FortFormTheme Theme { get => form.Theme; set => form.Theme = value; }

    [FormCategory("Оформление"), FormLabel("Фон"), RefreshProperties(RefreshProperties.All)]
    public Color Background
    {
        get => FormCanvas.FromRgb(form.Palette.Background);
        set { UseCustomTheme(); form.Background = ColorCode(value); }
    }

    [FormCategory("Оформление"), FormLabel("Текст"), RefreshProperties(RefreshProperties.All)]
    public Color Foreground
    {
        get => FormCanvas.FromRgb(form.Palette.Foreground);
        set { UseCustomTheme(); form.Foreground = ColorCode(value); }
    }

    [FormCategory("Оформление"), FormLabel("Акцент кнопок"), RefreshProperties(RefreshProperties.All)]
    public Color Accent
    {
        get => FormCanvas.FromRgb(form.Palette.Accent);
        set { UseCustomTheme(); form.Accent = ColorCode(value); }
    }

    /// <summary>
    /// Before the first custom color edit, all three palette colors are copied into the form as
    /// #RRGGBB strings, so the two colors not being edited keep what was shown; the palette is read
    /// before Theme changes. If the theme is already Custom, earlier edits are left as they are.
    /// </summary>
    private void UseCustomTheme()
    {
        if (form.Theme == FortFormTheme.Custom) return;
        var palette = form.Palette;
        form.Theme = FortFormTheme.Custom;
        form.Background = $"#{palette.Background:X6}";
        form.Foreground = $"#{palette.Foreground:X6}";
        form.Accent = $"#{palette.Accent:X6}";
    }

    /// <summary>
    /// Alpha is dropped: R 255, G 128, B 0 gives #FF8000.
    /// </summary>
    private static string ColorCode(Color value) => $"#{value.R:X2}{value.G:X2}{value.B:X2}";
}

// Свойства элемента; свойства конкретного вида добавляют наследники.
internal class ElementProperties
{
    private readonly FortForm form;
    protected FortFormElement Item { get; }

    public ElementProperties(FortForm form, FortFormElement item)
    {
        this.form = form;
        Item = item;
    }

    [FormCategory("Элемент"), FormLabel("Имя"), FormDescription("Имя для обращения по записи Элементы.Имя в коде «Форта».")]
    public string Name { get => Item.Name; set => Item.Name = value; }

    /// <summary>
    /// This property has no setter, so the grid shows the kind but cannot change it.
    /// </summary>
    [FormCategory("Элемент"), FormLabel("Вид"), TypeConverter(typeof(FormKindConverter))]
    public FortElementKind Kind => Item.Kind;

    [FormCategory("Элемент"), FormLabel("Текст")]
    public virtual string Text { get => Item.Text; set => Item.Text = value; }

    /// <summary>
    /// X runs from 0 to the form width minus the element width: on a 400-wide form, a 100-wide
    /// element stays within 0..300. Y works the same way with heights.
    /// </summary>
    [FormCategory("Положение"), FormLabel("Слева")]
    public int X { get => Item.X; set => Item.X = Math.Clamp(value, 0, form.Width - Item.Width); }

    [FormCategory("Положение"), FormLabel("Сверху")]
    public int Y { get => Item.Y; set => Item.Y = Math.Clamp(value, 0, form.Height - Item.Height); }

    /// <summary>
    /// The upper bound uses the current X, so an element at X 300 on a 400-wide form is at most 100
    /// wide. The lower bound is 24, and 20 for height.
    /// </summary>
    [FormCategory("Положение"), FormLabel("Ширина")]
    public int Width { get => Item.Width; set => Item.Width = Math.Clamp(value, 24, form.Width - Item.X); }

    [FormCategory("Положение"), FormLabel("Высота")]
    public int Height { get => Item.Height; set => Item.Height = Math.Clamp(value, 20, form.Height - Item.Y); }

    /// <summary>
    /// Stretching needs a resizable form, so turning it on also sets form.Resizable. Turning it off
    /// leaves the form as it is.
    /// </summary>
    [FormCategory("Положение"), FormLabel("Растянуть по ширине")]
    public bool StretchWidth { get => Item.StretchWidth; set { Item.StretchWidth = value; if (value) form.Resizable = true; } }

    [FormCategory("Положение"), FormLabel("Растянуть по высоте")]
    public bool StretchHeight { get => Item.StretchHeight; set { Item.StretchHeight = value; if (value) form.Resizable = true; } }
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

/// <summary>
/// Each converter fixes one enum type, so the TypeConverter attributes on Theme and Kind can name
/// it directly.
/// </summary>
internal sealed class FormThemeConverter : FormEnumConverter
{
    public FormThemeConverter() : base(typeof(FortFormTheme)) { }
}

internal sealed class FormKindConverter : FormEnumConverter
{
    public FormKindConverter() : base(typeof(FortElementKind)) { }
}
