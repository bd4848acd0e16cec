/*
 * Tests the form designer through a Designer wrapper that starts a Studio and opens the designer.
 * It opens it from the Tools menu, from a .форма file, or with a given NativeFormsCompiler, and
 * reaches private fields and canvas handlers by reflection. The tests cover the palette, mouse and
 * key moves, property rules, event-code stubs and limits. They also cover saving and reopening,
 * reporting damaged forms, and building a Windows GUI executable whose PE import table is read
 * back. Modal message boxes are answered through Studio.Answering, whose returned text holds what
 * was shown.
 */
using System.Reflection.PortableExecutable;

namespace Baza.Studio.Tests;

/// <summary>The form designer (Инструменты → Конструктор форм), opened from a shown Studio.</summary>
public class FormDesignerTests
{
    sealed class Designer : IDisposable
    {
        public readonly Studio Studio;
        public readonly FormDesigner Form;

        public Designer(string? start = null, NativeFormsCompiler? native = null)
        {
            Studio = new Studio(start);
            // The menu item is clicked only with neither a start file nor a compiler; opening a
            // .форма file brings the designer up by itself.
            if (native is null && start is null)
                Studio.Form.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(menu => menu.Text == "Инструменты")
                    .DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "Конструктор форм").PerformClick();
            // A designer built with a given compiler is separate from the Studio's own
            // «formDesigner».
            Form = native is null ? Studio.Get<FormDesigner>("formDesigner") : new FormDesigner(native);
            Form.Show();
            // Pumping after Show lets pending window messages run before the test acts.
            Studio.Pump();
        }

        public T Get<T>(string field) => (T)Studio.Member(typeof(FormDesigner), field, Form)!;
        public object? Call(string method, params object?[] args) => Studio.Invoke(typeof(FormDesigner), method, Form, args);
        public FortForm Project => Get<FortForm>("project");
        public string Status => Get<Label>("status").Text;
        public FormCanvas Canvas => Get<FormCanvas>("canvas");
        public void Click(string text) => Buttons(Form).First(button => button.Text == text).PerformClick();
        public void OnCanvas(string method, EventArgs args) => Studio.Invoke(typeof(FormCanvas), method, Canvas, args);
        /// <summary>
        /// Recursive, each control's descendant buttons before itself.
        /// </summary>
        static IEnumerable<Button> Buttons(Control control) =>
            control.Controls.Cast<Control>().SelectMany(Buttons).Concat(control is Button button ? [button] : []);

        public void Dispose()
        {
            // The designer is disposed before the Studio that opened it.
            Form.Dispose();
            Studio.Dispose();
        }
    }

    [Fact]
    public void ToolsMenuOpensANewFormAndNewAsksBeforeDroppingChanges()
    {
        using var designer = new Designer();
        Assert.Equal("Новая форма — Конструктор форм «Форта»", designer.Form.Text);
        designer.Click("Button");
        // The leading '*' marks unsaved changes.
        Assert.Equal("*Новая форма — Конструктор форм «Форта»", designer.Form.Text);
        // Cancel keeps the element; No then discards it and the title loses its '*'.
        Assert.Contains("Сохранить форму?", Studio.Answering(DialogResult.Cancel, () => designer.Click("Новая")));
        Assert.Single(designer.Project.Elements);
        Studio.Answering(DialogResult.No, () => designer.Click("Новая"));
        Assert.Empty(designer.Project.Elements);
        Assert.Equal("Новая форма — Конструктор форм «Форта»", designer.Form.Text);
    }

    [Fact]
    public void PaletteAddsEachKindByClickAndByDropAtThePointer()
    {
        using var designer = new Designer();
        foreach (var title in new[] { "Label", "Button", "Input", "Многострочное поле", "CheckBox", "Различия текста" }) designer.Click(title);
        // Each kind is named by its own counter from 1: the multiline field becomes TextBox1 and
        // the diff view Diff1.
        Assert.Equal(["Label1", "Button1", "Input1", "TextBox1", "CheckBox1", "Diff1"], designer.Project.Elements.Select(element => element.Name));
        Assert.Equal((24, 64, 220), (designer.Project.Elements[1].X, designer.Project.Elements[1].Y, designer.Project.Elements[2].Width));
        // The palette drags its kind under the format the canvas reads; the client area starts 20 px
        // right of and 56 px below the canvas corner.
        var data = new DataObject();
        data.SetData(FormCanvas.PaletteFormat, "Button");
        // Canvas point (320, 156) less the client offset (20, 56) gives (300, 100), where Button2
        // lands.
        var screen = designer.Canvas.PointToScreen(new Point(320, 156));
        designer.OnCanvas("OnDragDrop", new DragEventArgs(data, 0, screen.X, screen.Y, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(("Button2", 300, 100), (designer.Project.Elements[6].Name, designer.Project.Elements[6].X, designer.Project.Elements[6].Y));
    }

    [Fact]
    public void CanvasMovesAndDeletesElements()
    {
        using var designer = new Designer();
        designer.Click("Button");
        designer.Click("Input");
        var button = designer.Project.Elements[0];
        // Dragging from client (30, 30) to (60, 50) moves by (30, 20): the button goes from (24,
        // 24) to (54, 44).
        designer.OnCanvas("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20 + 30, 56 + 30, 0));
        designer.OnCanvas("OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 20 + 60, 56 + 50, 0));
        designer.OnCanvas("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 20 + 60, 56 + 50, 0));
        Assert.Equal((54, 44), (button.X, button.Y));
        // Ctrl+Right moves X from 54 to 62; Shift+Down leaves Y at 44 and makes the height 31.
        designer.OnCanvas("OnKeyDown", new KeyEventArgs(Keys.Right | Keys.Control));
        designer.OnCanvas("OnKeyDown", new KeyEventArgs(Keys.Down | Keys.Shift));
        Assert.Equal((62, 44, 31), (button.X, button.Y, button.Height));
        // Delete removes the selected element, the button just moved.
        designer.OnCanvas("OnKeyDown", new KeyEventArgs(Keys.Delete));
        Assert.Equal(["Input1"], designer.Project.Elements.Select(element => element.Name));
        designer.Call("SelectElement", designer.Project.Elements[0]);
        designer.Click("Удалить");
        Assert.Empty(designer.Project.Elements);
        // With no elements the list keeps only the «Окно» entry for the window.
        Assert.Equal(["Окно"], designer.Get<ListBox>("elements").Items.Cast<string>());
    }

    [Fact]
    public void PropertiesOfTheWindowAndOfElementsKeepTheirRules()
    {
        using var designer = new Designer();
        designer.Click("CheckBox");
        var box = designer.Project.Elements[0];
        var element = (CheckboxProperties)designer.Get<PropertyGrid>("properties").SelectedObject;
        (element.Name, element.Text, element.Handler, element.Checked, element.X) = ("Флаг", "Согласен", "ПриФлаге", true, 900);
        designer.Call("SelectElement", (object?)null);
        var window = (FormProperties)designer.Get<PropertyGrid>("properties").SelectedObject;
        (window.Title, window.Resizable) = ("Проба", false);
        element.StretchWidth = true;
        Assert.Equal(("Флаг", "Согласен", "ПриФлаге", true, 520, true), (box.Name, box.Text, box.Handler, box.Checked, box.X, window.Resizable));
        window.Resizable = false;
        // Width 100 reads back as 240, and the stretched box becomes X 120, width 120, with
        // StretchWidth off.
        window.Width = 100;
        Assert.Equal((240, 120, 120, false), (designer.Project.Width, box.X, box.Width, box.StretchWidth));
        window.Theme = FortFormTheme.Dark;
        // Setting a background after Dark switches the theme to Custom: alpha 128 is dropped to
        // #102030, and the Dark foreground #F3F3F3 stays.
        window.Background = Color.FromArgb(128, 16, 32, 48);
        Assert.Equal((FortFormTheme.Custom, "#102030", "#F3F3F3"), (designer.Project.Theme, designer.Project.Background, designer.Project.Foreground));
        Assert.Equal(Color.FromArgb(16, 32, 48), window.Background);
    }

    [Theory]
    [InlineData("", "ПриСобытии_Button1")]
    [InlineData("функция Нажать(): число<32>\n    вернуть 1\n;\n", "Нажать")]
    public void EventCodeInsertsTheHandlerStubOrFindsTheExistingOne(string code, string handler)
    {
        using var designer = new Designer();
        // The code is set before the button exists, so an existing function can serve as its
        // handler.
        designer.Get<TextBox>("code").Text = code;
        designer.Click("Button");
        if (code.Length > 0) designer.Project.Elements[0].Handler = handler;
        // The second click, made after returning to the first tab, must switch back and find the
        // stub rather than insert another.
        designer.Click("Код события");
        designer.Get<TabControl>("tabs").SelectedIndex = 0;
        designer.Click("Код события");
        var text = designer.Get<TextBox>("code");
        Assert.Same(designer.Get<TabPage>("codePage"), designer.Get<TabControl>("tabs").SelectedTab);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text.Text, "(метод|функция) " + handler + @"\("));
        // The caret is left on the handler's header.
        Assert.Matches("^(метод|функция) " + handler, text.Text.Substring(text.SelectionStart));
    }

    [Fact]
    public void RefusesA257thElementASecondDiffViewerAndAnInvalidHandlerName()
    {
        using var designer = new Designer();
        designer.Click("Различия текста");
        // A second diff view is refused and only the status changes.
        designer.Click("Различия текста");
        Assert.Equal(("На форме уже есть просмотр различий", 1), (designer.Status, designer.Project.Elements.Count));
        designer.Click("Button");
        // Each of these names is refused, and no stub goes into the code.
        foreach (var name in new[] { "1плохое", "начало", "пока" })
        {
            designer.Project.Elements[1].Handler = name;
            designer.Click("Код события");
            Assert.Equal("Задайте имя обработчика в свойствах элемента", designer.Status);
        }
        Assert.Equal("", designer.Get<TextBox>("code").Text);
        // Fills the form to 256 elements directly, so the palette's next one is the 257th.
        for (var count = 2; count < 256; count++) designer.Call("AddElement", FortElementKind.Label, Point.Empty);
        designer.Click("Label");
        Assert.Equal(("На форме можно разместить до 256 элементов", 256), (designer.Status, designer.Project.Elements.Count));
    }

    [Fact]
    public void OpenFileFromTheStudioOpensTheFormAndSaveWritesItBack()
    {
        var form = new FortForm { Title = "Проба", Theme = FortFormTheme.Dark, Code = "метод Нажать()\n    вернуть\n;\n" };
        form.Elements.Add(new FortFormElement { Kind = FortElementKind.Button, Name = "Кнопка", Text = "Нажми", Handler = "Нажать" });
        var path = Path.Combine(Studio.Folder(), "окно.форма");
        FortForms.Save(path, form);
        using var designer = new Designer(path);
        // The Studio keeps only its empty tab; the form goes to the designer.
        Assert.Equal(["Без имени.ф"], designer.Studio.TabTitles);
        Assert.Equal(("окно.форма — Конструктор форм «Форта»", FortFormTheme.Dark), (designer.Form.Text, designer.Project.Theme));
        // The text box shows the code with CRLF line ends.
        Assert.Equal(form.Code.Replace("\n", "\r\n"), designer.Get<TextBox>("code").Text);
        designer.Click("Button");
        designer.Click("Сохранить");
        Assert.Equal(("окно.форма — Конструктор форм «Форта»", "Сохранено · окно.форма"), (designer.Form.Text, designer.Status));
        var reopened = FortForms.Open(path);
        // The added button is placed at (0, 40), below the existing one at (0, 0).
        Assert.Equal([("Кнопка", 0, 0), ("Button1", 0, 40)], reopened.Elements.Select(element => (element.Name, element.X, element.Y)));
        Assert.Equal((form.Title, form.Code), (reopened.Title, reopened.Code));
    }

    [Theory]
    [InlineData("окно\n", "первая строка должна быть «форма»")]
    [InlineData("форма\nширина = много\n", "Для «ширина» требуется целое число.")]
    [InlineData("форма\n\nэлемент = Button\nимя = \\q\n", "Неизвестная escape-последовательность «\\q».")]
    public void DamagedFormIsReportedAndTheOpenFormStays(string text, string message)
    {
        // The intact form is opened first; loading the damaged one must report it and keep the
        // open form.
        var folder = Studio.Folder(("испорчена.форма", text), ("целая.форма", "форма\n\nэлемент = Button\nимя = Button1\n"));
        using var designer = new Designer(Path.Combine(folder, "целая.форма"));
        var path = Path.Combine(folder, "испорчена.форма");
        Assert.Contains(message, Studio.Answering(DialogResult.OK, () => designer.Studio.Call("LoadPath", path)));
        Assert.Equal(("Button1", "целая.форма — Конструктор форм «Форта»"), (designer.Project.Elements.Single().Name, designer.Form.Text));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BuildWritesAWindowProgramThatImportsTheFormsRuntime(bool native)
    {
        // The studio's build folder is found by swapping the test project's path segment.
        var studioFolder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "BazaStudio.Tests"), "002_BazaStudio");
        using var designer = new Designer(native: native ? new NativeFormsCompiler(studioFolder) : null);
        designer.Click("Button");
        designer.Click("Код события");
        var output = Path.Combine(Studio.Folder(), "окно.exe");
        var image = (byte[])designer.Call("Compile")!;
        // Writing the image also puts fort_forms.dll beside the executable.
        FortForms.WriteExecutable(output, image);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(output)!, "fort_forms.dll")));
        using var pe = new PEReader(File.OpenRead(output));
        Assert.Equal(Subsystem.WindowsGui, pe.PEHeaders.PEHeader!.Subsystem);
        // The import directory is read from its relative virtual address.
        var imports = pe.GetSectionData(pe.PEHeaders.PEHeader.ImportTableDirectory.RelativeVirtualAddress).GetReader();
        var names = new List<string>();
        // Each import descriptor is 20 bytes, with the RVA of the library name at offset 12.
        for (imports.Offset = 12; ; imports.Offset += 16)
        {
            // After reading the name RVA at 12 the offset is 16, and 16 more gives 32, field 12 of
            // the next 20-byte descriptor; a zero name ends the list.
            var name = imports.ReadInt32();
            if (name == 0) break;
            var reader = pe.GetSectionData(name).GetReader();
            // The library name is read up to its NUL byte.
            names.Add(reader.ReadUTF8(reader.IndexOf(0)));
        }
        Assert.Equal(["KERNEL32.dll", "fort_forms.dll"], names);
    }

    [Fact]
    public void RunEndsWhereTheWindowsProgramCannotStartAndCleansUp()
    {
        using var designer = new Designer();
        designer.Click("Button");
        var shown = Studio.Answering(DialogResult.OK, () => designer.Click("Запустить"));
        // Mono names the program it could not start; its temporary folder is gone afterwards.
        var program = System.Text.RegularExpressions.Regex.Match(shown, @"/\S*fort-form-[^/]+/preview\.exe").Value;
        Assert.NotEmpty(program);
        Assert.Contains(program, designer.Status);
        // The temporary folder must be removed even though the run failed.
        Assert.False(Directory.Exists(Path.GetDirectoryName(program)));
    }
}
