/*
 * A Windows Forms designer for form documents. Elements are placed from a palette onto a
 * FormCanvas, a list box and a PropertyGrid mirror the current selection, and a text box holds the
 * event-handler source that is kept in project.Code. Every edit goes through Changed, which sets
 * the dirty flag that CanLeave checks before a new, opened or closing document replaces the
 * current one. SetProject is the one place that swaps in a FortForm and resets every view, while
 * the updating flag mutes the list-box and code echo events during programmatic fills. Save, Build
 * and Preview go through FortForms or the optional NativeFormsCompiler, and operation failures
 * reach ReportError, which can jump to the failing line of handler code.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace Baza.Studio;

sealed class FormDesigner : Form
{
    /// <summary>
    /// Shared by the open dialog in ChooseForm and the save dialog in Save.
    /// </summary>
    static string Filter => UiLanguage.Localize("Формы «Форта» (*.форма)|*.форма");
    readonly Button handlerButton, deleteButton;
    /// <summary>
    /// When null, Compile falls back to FortForms.Compile.
    /// </summary>
    readonly NativeFormsCompiler? nativeCompiler;
    /// <summary>
    /// Null while the form has never been saved or opened; CompilerPath then substitutes a name in
    /// the current directory.
    /// </summary>
    string? path;
    FortForm project = new();
    /// <summary>
    /// updating is raised while views are filled from code so their change events do not feed back.
    /// followsEditorTheme is true only for a new, unsaved form; it is cleared by opening, saving or
    /// editing a colour property.
    /// </summary>
    bool dirty, updating, followsEditorTheme;
    readonly FormCanvas canvas = new();
    /// <summary>
    /// Item 0 always stands for the window itself, and item i &gt; 0 maps to project.Elements[i -
    /// 1].
    /// </summary>
    readonly ListBox elements = new() { Dock = DockStyle.Fill, AccessibleName = UiLanguage.Localize("Элементы формы") };
    readonly PropertyGrid properties = new()
    {
        Dock = DockStyle.Fill,
        ToolbarVisible = false,
        AccessibleName = UiLanguage.Localize("Свойства")
    };
    readonly StudioTabControl tabs = new() { Dock = DockStyle.Fill };
    readonly TabPage codePage = new(UiLanguage.Localize("Код событий"));
    readonly TextBox code = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        AcceptsTab = true,
        AcceptsReturn = true,
        WordWrap = false,
        ScrollBars = ScrollBars.Both,
        AccessibleName = UiLanguage.Localize("Обработчики событий на Форте")
    };
    /// <summary>
    /// Assigned to the code box but owned here, and released in the Dispose override.
    /// </summary>
    readonly Font codeFont = new("Consolas", 11);
    readonly EditorHints hints = new();
    readonly Label status = new()
    {
        Dock = DockStyle.Bottom,
        Height = 32,
        Padding = new Padding(12, 0, 12, 0),
        AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft,
        AccessibleName = UiLanguage.Localize("Состояние конструктора")
    };

    /// <summary>
    /// Without a native compiler, builds and previews use FortForms.Compile.
    /// </summary>
    public FormDesigner() : this(null) { }
    internal FormDesigner(NativeFormsCompiler? nativeCompiler)
    {
        this.nativeCompiler = nativeCompiler;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(1130, 680);
        MinimumSize = new(820, 540);
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont!;

        var commands = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new(8),
            WrapContents = false
        };
        // Save is wrapped in a lambda because it returns bool, while ActionButton takes an Action.
        commands.Controls.AddRange([
            ActionButton(UiLanguage.Localize("Новая"), NewForm),
            ActionButton(UiLanguage.Localize("Открыть"), ChooseForm),
            ActionButton(UiLanguage.Localize("Сохранить"), () => Save()),
            ActionButton(UiLanguage.Localize("Собрать EXE"), Build),
            ActionButton(UiLanguage.Localize("Запустить"), Preview)
        ]);

        var design = new TabPage(UiLanguage.Localize("Макет"));
        // Three columns: a fixed 184 px palette, the canvas taking all remaining width, and a
        // fixed 268 px inspector.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        layout.ColumnStyles.Add(new(SizeType.Absolute, 184));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new(SizeType.Absolute, 268));
        layout.RowStyles.Add(new(SizeType.Percent, 100));

        var palette = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
        palette.RowStyles.Add(new(SizeType.Absolute, 26));
        var kinds = Enum.GetValues<FortElementKind>();
        // The kind buttons get 38 px each, so five kinds would give a 190 px row.
        palette.RowStyles.Add(new(SizeType.Absolute, kinds.Length * 38));
        palette.RowStyles.Add(new(SizeType.Absolute, 26));
        palette.RowStyles.Add(new(SizeType.Percent, 100));
        palette.Controls.Add(Heading(UiLanguage.Localize("Палитра")), 0, 0);
        var kindsPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = kinds.Length, ColumnCount = 1 };
        foreach (var kind in kinds)
        {
            // Each kind gets an equal percentage share of the kinds panel.
            kindsPanel.RowStyles.Add(new(SizeType.Percent, 100f / kinds.Length));
            kindsPanel.Controls.Add(PaletteItem(kind));
        }
        palette.Controls.Add(kindsPanel, 0, 1);
        palette.Controls.Add(Heading(UiLanguage.Localize("Элементы")), 0, 2);
        palette.Controls.Add(elements, 0, 3);
        layout.Controls.Add(palette, 0, 0);

        var canvasHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        canvasHost.Controls.Add(canvas);
        layout.Controls.Add(canvasHost, 1, 0);

        var inspector = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        inspector.RowStyles.Add(new(SizeType.Absolute, 26));
        inspector.RowStyles.Add(new(SizeType.Percent, 100));
        inspector.RowStyles.Add(new(SizeType.Absolute, 42));
        inspector.Controls.Add(Heading(UiLanguage.Localize("Свойства")), 0, 0);
        inspector.Controls.Add(properties, 0, 1);
        var inspectorCommands = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        handlerButton = ActionButton(UiLanguage.Localize("Код события"), EditHandler);
        deleteButton = ActionButton(UiLanguage.Localize("Удалить"), DeleteElement);
        inspectorCommands.Controls.AddRange([handlerButton, deleteButton]);
        inspector.Controls.Add(inspectorCommands, 0, 2);
        layout.Controls.Add(inspector, 2, 0);
        design.Controls.Add(layout);

        code.Font = codeFont;
        hints.WatchCode(code, () => true, null, null);
        hints.Add(properties, "форма:Свойства");
        codePage.Controls.Add(code);
        tabs.TabPages.AddRange([design, codePage]);
        Controls.Add(tabs);
        Controls.Add(status);
        Controls.Add(commands);
        var settingsMenu = new ToolStripMenuItem(UiLanguage.Localize("Настройки"));
        settingsMenu.DropDownItems.Add(UiLanguage.LanguageMenuItem(this));
        settingsMenu.DropDownItems.Add(StudioTheme.CreateMenu(this));
        MainMenuStrip = new MenuStrip();
        MainMenuStrip.Items.Add(settingsMenu);
        Controls.Add(MainMenuStrip);

        canvas.SelectionRequested += SelectElement;
        canvas.PlaceRequested += AddElement;
        canvas.DeleteRequested += DeleteElement;
        // Dragging changes X and Y, so the grid is refreshed to show the new position.
        canvas.ElementMoved += () => { properties.Refresh(); Changed(); };
        elements.SelectedIndexChanged += (_, _) =>
        {
            // Index 0, or -1 for no selection, means the window itself. The updating guard stops a
            // loop when SelectElement or RefreshElementList set the index.
            if (!updating) SelectElement(elements.SelectedIndex <= 0 ? null : project.Elements[elements.SelectedIndex - 1]);
        };
        properties.PropertyValueChanged += (_, args) =>
        {
            // Editing the theme or any colour by hand detaches the draft from the studio theme, so
            // a later theme switch will not overwrite the choice.
            if (args.ChangedItem?.PropertyDescriptor?.Name is
                nameof(FortForm.Theme) or nameof(FortForm.Background) or
                nameof(FortForm.Foreground) or nameof(FortForm.Accent)) followsEditorTheme = false;
            // Any property, including Name, can change how the canvas draws and what the list
            // shows, so both are rebuilt.
            canvas.SetProject(project);
            RefreshElementList();
            Changed();
        };
        code.TextChanged += (_, _) =>
        {
            if (updating) return;
            // Stored text uses \n while the TextBox uses \r\n. Comparing after normalising keeps a
            // reload of identical text from marking the form dirty.
            var updated = code.Text.ReplaceLineEndings("\n");
            if (updated == project.Code) return;
            project.Code = updated;
            Changed();
        };
        // Closing is cancelled if the user cancels the save prompt or the save fails.
        FormClosing += (_, args) => args.Cancel = !CanLeave();
        // Starts on a blank unsaved form, so followsEditorTheme is true; StudioTheme then calls
        // RefreshDraftTheme on theme changes.
        SetProject(null, new());
        StudioTheme.Attach(this, RefreshDraftTheme);
    }

    public void OpenProject(string filename)
    {
        // Checked before the try, so declining the prompt keeps the current document untouched.
        if (!CanLeave()) return;
        // The full path is stored so CompilerPath, and the source name ReportError compares
        // against, are absolute.
        try { SetProject(Path.GetFullPath(filename), FortForms.Open(filename)); }
        catch (Exception error) when (IsOperationError(error)) { ReportError(error); }
    }

    static Label Heading(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new(6, 0, 0, 0)
    };

    Button ActionButton(string title, Action action)
    {
        var button = new StudioButton
        {
            Text = title,
            AutoSize = true,
            Height = 28,
            MinimumSize = new(0, 28)
        };
        button.Click += (_, _) => action();
        // The hint key is the prefix plus the already localized title, so it follows the current
        // UI language.
        hints.Add(button, "форма:" + title);
        return button;
    }

    Button PaletteItem(FortElementKind kind)
    {
        // A click places the kind at NextPosition, and a drag hands it to the canvas instead.
        var button = ActionButton(ElementKindTitle(kind), () => AddElement(kind, NextPosition()));
        button.Dock = DockStyle.Fill;
        button.TextAlign = ContentAlignment.MiddleLeft;
        Point origin = Point.Empty;
        button.MouseDown += (_, args) => origin = args.Location;
        button.MouseMove += (_, args) =>
        {
            // Inflate grows every side by the system drag size. With a 4×4 drag size, any movement
            // within 4 px of the press point still counts as a click.
            var threshold = new Rectangle(origin, Size.Empty);
            threshold.Inflate(SystemInformation.DragSize);
            if (args.Button != MouseButtons.Left || threshold.Contains(args.Location)) return;
            var data = new DataObject();
            // The kind travels as its enum name under the canvas's palette format.
            data.SetData(FormCanvas.PaletteFormat, kind.ToString());
            button.DoDragDrop(data, DragDropEffects.Copy);
        };
        return button;
    }

    /// <summary>
    /// Two kinds have explicit English titles; every other kind localizes its enum name.
    /// </summary>
    internal static string ElementKindTitle(FortElementKind kind) => kind switch
    {
        FortElementKind.Diff => UiLanguage.Localize("Различия текста", "Text diff"),
        FortElementKind.TextBox => UiLanguage.Localize("Многострочное поле", "Multiline field"),
        _ => UiLanguage.Localize(kind.ToString())
    };

    Point NextPosition()
    {
        // The first element goes to (24, 24).
        if (project.Elements.Count == 0) return new(24, 24);
        var last = project.Elements[^1];
        var y = last.Y + last.Height + 10;
        // Stacks below the last element with a 10 px gap, or opens a new column 20 px to the right
        // at the top. Example: last at X=24, Y=200, Height=30 gives y=240; on a 240 px form 240 >
        // 206, so the result is (44, 24), while on a 300 px form it is (24, 240).
        return y > project.Height - 34 ? new(last.X + 20, 24) : new(last.X, y);
    }

    void AddElement(FortElementKind kind, Point position)
    {
        // A form holds at most 256 elements; further placements only update the status text.
        if (project.Elements.Count == 256)
        {
            status.Text = UiLanguage.Localize(
                "На форме можно разместить до 256 элементов",
                "A form can contain up to 256 controls.");
            return;
        }
        // Only one Diff viewer is allowed per form.
        if (kind == FortElementKind.Diff &&
            project.Elements.Any(element => element.Kind == kind))
        {
            status.Text = UiLanguage.Localize(
                "На форме уже есть просмотр различий",
                "This form already has a text diff viewer.");
            return;
        }
        FortFormElement element = new() { Kind = kind };
        // The Diff size is capped by the form size. TextBox and Input get fixed sizes, and the
        // other kinds keep their default size and get their kind name as text.
        if (kind is FortElementKind.Diff) { element.Width = Math.Min(360, project.Width); element.Height = Math.Min(160, project.Height); }
        else if (kind is FortElementKind.TextBox) { element.Width = 220; element.Height = 88; }
        else if (kind is FortElementKind.Input) element.Width = 220;
        else element.Text = kind.ToString();
        // Keeps the element inside the form. Example: dropping a 220 px Input at X=500 on a 400 px
        // form gives X=180.
        element.X = Math.Clamp(position.X, 0, project.Width - element.Width);
        element.Y = Math.Clamp(position.Y, 0, project.Height - element.Height);
        var number = 1;
        // Takes the first unused number for this kind, so if Button1 exists the new element
        // becomes Button2.
        do { element.Name = $"{kind}{number++}"; } while (project.Elements.Any(previous => previous.Name == element.Name));
        project.Elements.Add(element);
        SelectElement(element);
        RefreshElementList();
        Changed();
    }

    void DeleteElement()
    {
        // Acts on the canvas selection only; with the window selected nothing happens.
        if (canvas.Selected is { } selected)
        { project.Elements.Remove(selected); SelectElement(null); RefreshElementList(); Changed(); }
    }

    void SelectElement(FortFormElement? item)
    {
        canvas.Selected = item; canvas.Invalidate();
        // The grid gets a wrapper chosen by kind: form properties for no selection, and
        // EventProperties for every kind not listed.
        properties.SelectedObject = item?.Kind switch
        {
            null => new FormProperties(project),
            FortElementKind.Label => new ElementProperties(project, item!),
            FortElementKind.Diff => new DiffProperties(project, item!),
            FortElementKind.CheckBox => new CheckboxProperties(project, item!),
            _ => new EventProperties(project, item!)
        };
        handlerButton.Enabled = item?.SupportsHandler == true;
        deleteButton.Enabled = item != null;
        // AddElement selects before RefreshElementList adds the new row, so an index equal to
        // Count is skipped here and set by the refresh.
        var index = item == null ? 0 : project.Elements.IndexOf(item) + 1;
        if (index < elements.Items.Count)
        {
            updating = true;
            elements.SelectedIndex = index;
            updating = false;
        }
    }

    void RefreshElementList()
    {
        // Raised so that clearing and setting SelectedIndex do not re-enter SelectElement.
        updating = true;
        elements.BeginUpdate();
        elements.Items.Clear();
        elements.Items.Add(UiLanguage.Localize("Окно"));
        foreach (var element in project.Elements) elements.Items.Add(element.Name + "  ·  " + ElementKindTitle(element.Kind));
        // Restores the canvas selection in the rebuilt list, or the window row when nothing is
        // selected.
        elements.SelectedIndex = canvas.Selected != null ? project.Elements.IndexOf(canvas.Selected) + 1 : 0;
        elements.EndUpdate();
        updating = false;
    }

    void EditHandler()
    {
        if (canvas.Selected is not { SupportsHandler: true } element) return;
        // Without an explicit handler, a name is built from a fixed prefix and the element name.
        // It is rejected if it is not a valid identifier or equals the reserved name checked here.
        var handler = element.Handler.Length == 0 ? "ПриСобытии_" + element.Name : element.Handler;
        if (!FortForms.ValidIdentifier(handler) || handler == "начало")
        {
            status.Text = UiLanguage.Localize("Задайте имя обработчика в свойствах элемента");
            return;
        }
        // The handler is stored on the element before the code is looked up, so it counts as a
        // change even when the method already exists.
        element.Handler = handler;
        Changed();
        properties.Refresh();
        // Multiline mode anchors at each line start. It matches optional indentation, one optional
        // modifier word, a method or function keyword, the escaped handler name and an opening
        // parenthesis.
        var match = Regex.Match(code.Text, @"(?m)^[ \t]*(?:(?:в_модуле|в_проекте|публично)\s+)?(?:метод|функция)\s+" +
            Regex.Escape(handler) + @"\s*\(");
        tabs.SelectedTab = codePage;
        if (match.Success) code.Select(match.Index, 0);
        else
        {
            code.Select(code.TextLength, 0);
            // Appending through SelectedText fires TextChanged, which copies the stub into
            // project.Code.
            code.SelectedText = "\r\n\r\nметод " + handler + "(): число<32>\r\n    вернуть 0\r\n;\r\n";
            // Moves the caret back by the length of the body and terminator, so it lands at the
            // start of the indented return line.
            code.Select(code.TextLength - "    вернуть 0\r\n;\r\n".Length, 0);
        }
        code.Focus();
        code.ScrollToCaret();
    }

    void SetProject(string? filename, FortForm form)
    {
        // Only a form without a file follows the editor theme.
        path = filename; project = form; followsEditorTheme = filename == null;
        RefreshDraftTheme();
        updating = true;
        // Converted to \r\n for display. updating stops TextChanged from marking the form dirty,
        // and ClearUndo keeps undo from reaching back into the previous document.
        code.Text = form.Code.ReplaceLineEndings("\r\n");
        code.ClearUndo();
        updating = false;
        canvas.SetProject(form);
        SelectElement(null);
        RefreshElementList();
        tabs.SelectedIndex = 0;
        // Reset after all views are loaded so the fresh document starts clean.
        dirty = false; UpdateTitle();
        status.Text = UiLanguage.Localize("Щёлкните по элементу в палитре или перетащите его на форму");
    }

    void RefreshDraftTheme()
    {
        if (!followsEditorTheme) return;
        // Rewrites project.Theme without calling Changed, so a theme switch alone does not mark
        // the draft dirty.
        project.Theme = StudioTheme.Current.Dark ? FortFormTheme.Dark : FortFormTheme.Light;
        canvas.Invalidate();
        properties.Refresh();
    }

    void NewForm() { if (CanLeave()) SetProject(null, new()); }
    void ChooseForm()
    {
        using OpenFileDialog dialog = new() { Filter = Filter, CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenProject(dialog.FileName);
    }

    /// <summary>
    /// A clean form may always be left. Yes proceeds only if Save succeeds, No discards the
    /// changes, and Cancel or closing the dialog returns false.
    /// </summary>
    bool CanLeave() => !dirty || StudioMessage.Show(
        this, UiLanguage.Localize("Сохранить форму?"),
        UiLanguage.Localize("Конструктор форм"),
        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) switch
    {
        DialogResult.Yes => Save(),
        DialogResult.No => true,
        _ => false
    };

    bool Save()
    {
        string? target = path;
        // An unsaved form asks for a location; cancelling returns false, which also aborts
        // CanLeave.
        if (target == null)
        {
            using SaveFileDialog dialog = new()
            {
                Filter = Filter,
                DefaultExt = "форма",
                FileName = UiLanguage.Localize("Окно.форма")
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            target = dialog.FileName;
        }
        try
        {
            FortForms.Save(target, project);
            // Once saved, the form has a file, so it stops following the editor theme.
            path = target; followsEditorTheme = false; dirty = false; UpdateTitle();
            status.Text = UiLanguage.Localize("Сохранено", "Saved") + " · " + Path.GetFileName(target);
            return true;
        }
        catch (Exception error) when (IsOperationError(error)) { ReportError(error); return false; }
    }

    void Build()
    {
        using SaveFileDialog dialog = new()
        {
            Filter = UiLanguage.Localize("Программы Windows (*.exe)|*.exe"),
            DefaultExt = "exe",
            FileName = path == null ? UiLanguage.Localize("Окно.exe") : Path.GetFileNameWithoutExtension(path) + ".exe"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var compiled = Compile();
            FortForms.WriteExecutable(dialog.FileName, compiled);
            // If the runtime is not embedded, the status notes that the DLL must ship beside the
            // program.
            var dependency = FortForms.HasEmbeddedRuntime(compiled) ? "" : " + fort_forms.dll";
            status.Text = UiLanguage.Localize("Собрано", "Built") + " · " +
                Path.GetFileName(dialog.FileName) + dependency;
        }
        catch (Exception error) when (IsOperationError(error)) { ReportError(error); }
    }

    async void Preview()
    {
        DirectoryInfo? directory = null;
        string? executable = null;
        try
        {
            var compiled = Compile();
            // Each run gets its own temporary directory, so concurrent previews do not clash.
            directory = Directory.CreateTempSubdirectory("fort-form-");
            executable = Path.Combine(directory.FullName, "preview.exe");
            FortForms.WriteExecutable(executable, compiled);
            // The working directory is the form file's folder, or the current directory for an
            // unsaved form.
            var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(CompilerPath) };
            using var process = Process.Start(start)!;
            status.Text = UiLanguage.Localize("Окно запущено");
            // Awaiting keeps the UI responsive, and the designer may be closed meanwhile, which is
            // why later steps check IsDisposed.
            await process.WaitForExitAsync();
            if (!IsDisposed) status.Text = process.ExitCode == 0
                ? UiLanguage.Localize("Окно закрыто")
                : UiLanguage.Localize($"Код завершения окна: {process.ExitCode}",
                    $"Preview exited with code {process.ExitCode}.");
        }
        catch (Exception error) when (IsOperationError(error))
        {
            if (!IsDisposed) ReportError(error);
        }
        finally
        {
            if (executable != null && directory != null)
            {
                try
                {
                    File.Delete(executable);
                    // File.Delete does not throw for a missing file, so this is harmless when the
                    // runtime was embedded. The non-recursive directory.Delete fails if anything
                    // else remains.
                    File.Delete(Path.Combine(directory.FullName, "fort_forms.dll"));
                    directory.Delete();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // When cleanup fails, the status shows where the temporary build was left.
                    if (!IsDisposed) status.Text = UiLanguage.Localize("Временная сборка: " + directory.FullName,
                        "Temporary build: " + directory.FullName);
                }
            }
        }
    }

    /// <summary>
    /// An unsaved form gets a name in the current directory, which serves as the compiler's source
    /// name.
    /// </summary>
    string CompilerPath => path ?? Path.Combine(Environment.CurrentDirectory, "Окно.форма");
    byte[] Compile() => nativeCompiler is null
        ? FortForms.Compile(CompilerPath, project)
        : nativeCompiler.Compile(CompilerPath, project);
    void Changed() { dirty = true; status.Text = UiLanguage.Localize("Есть несохранённые изменения"); UpdateTitle(); }
    void UpdateTitle() => Text = (dirty ? "*" : "") + (path == null ? UiLanguage.Localize("Новая форма") : Path.GetFileName(path)) + " — " +
        UiLanguage.Localize("Конструктор форм «Форта»");
    void ReportError(Exception error)
    {
        // Only errors in the handler source derived from CompilerPath, with a positive line, move
        // the caret.
        if (error is CompilationException { Line: > 0 } compile &&
            compile.SourceName == CompilerPath + ".события.ф")
        {
            tabs.SelectedTab = codePage;
            // Compiler lines are 1-based, while TextBox lines are 0-based; -1 comes back when the
            // line is past the text.
            var index = code.GetFirstCharIndexFromLine(compile.Line - 1);
            if (index >= 0)
            {
                // The column is clamped to the line: column 0 gives the line start, and column 99
                // on a 10-character line gives its end.
                index += Math.Clamp(compile.Column - 1, 0, code.Lines[compile.Line - 1].Length);
                code.Select(index, 0);
                code.Focus();
                code.ScrollToCaret();
            }
        }
        status.Text = error.Message;
        StudioMessage.Show(this, error.Message, UiLanguage.Localize("Конструктор форм"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    /// <summary>
    /// These exceptions are shown to the user; any other exception propagates.
    /// </summary>
    static bool IsOperationError(Exception error) => error is CompilationException or IOException or UnauthorizedAccessException or ArgumentException or Win32Exception;
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled before the focused control sees the key; the Ctrl+S result is ignored because no
        // prompt waits on it.
        if (keyData == (Keys.Control | Keys.O)) { ChooseForm(); return true; }
        if (keyData == Keys.F5) { Preview(); return true; }
        if (keyData == (Keys.Control | Keys.S)) { Save(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The hints and font are released only on an explicit Dispose, after the controls
        // themselves.
        if (!disposing) return;
        hints.Dispose();
        codeFont.Dispose();
    }
}

/// <summary>
/// Routes PropertyGrid category names through UiLanguage, so categories follow the chosen language.
/// </summary>
sealed class FormCategoryAttribute(string name) : CategoryAttribute(name)
{
    protected override string GetLocalizedString(string value) => UiLanguage.Localize(value);
}
/// <summary>
/// Localizes property captions each time the grid reads DisplayName.
/// </summary>
sealed class FormLabelAttribute(string name) : DisplayNameAttribute(name)
{
    public override string DisplayName => UiLanguage.Localize(base.DisplayName);
}
/// <summary>
/// Localizes the grid's help text each time Description is read.
/// </summary>
sealed class FormDescriptionAttribute(string description) : DescriptionAttribute(description)
{
    public override string Description => UiLanguage.Localize(base.Description);
}
