/*
 * Builds the studio's main window and maps its commands. The constructor assembles the toolbar,
 * the editor and output split, the breakpoint margin, the menus and the caption, then wires editor
 * events. Those events keep the dirty flag, breakpoints, build artifact and title in step with the
 * text. Keyboard shortcuts and menu items call the same methods. Running, stopping, debugging,
 * extra build targets and project migration are offered only when a native compiler is passed in.
 * Breakpoints live in a dictionary keyed by the character index where their source line starts,
 * and `previousSource` keeps a snapshot of the text alongside them.
 */
namespace Baza.Studio;

/// <summary>
/// A small source-code editor.
/// </summary>
internal sealed partial class StudioForm : Form
{
    public StudioForm(string? initialPath, NativeStudioCompiler? nativeCompiler = null)
    {
        // Must be assigned first, because `CreateTargetPicker` (called a few lines below) and
        // `CreateMenus` both read `nativeCompiler` to decide which targets and commands to add.
        this.nativeCompiler = nativeCompiler;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(780, 440);
        ClientSize = new Size(1120, 700);
        StartPosition = FormStartPosition.CenterScreen;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(8) };
        buttons.Controls.AddRange([
            Button(UiLanguage.Localize("Сохранить"), () => SaveDocument()),
            CreateTargetPicker(), Button(UiLanguage.Localize("Собрать"),
            () => Build(false))]);
        // The `run` and `stop` buttons only appear with a native compiler, though their Click
        // handlers are attached further down in every case.
        if (nativeCompiler != null)
        {
            buttons.Controls.AddRange([run, stop]);
        }

        // `Size` is set before `SplitterDistance` so the 460-pixel distance fits the container
        // while it is built; docking resizes it afterwards. `FixedPanel.Panel2` keeps the output
        // pane's height constant when the window is resized.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel2, Size = new Size(1000, 610),
            SplitterDistance = 460
        };
        editor.Dock = output.Dock = DockStyle.Fill;
        editor.Font = output.Font = codeFont;
        editor.AccessibleName = UiLanguage.Localize("Исходный код");
        output.AccessibleName = UiLanguage.Localize("Вывод программы и сборки");
        hints.Add(run, run.Text);
        hints.Add(stop, stop.Text);
        hints.Add(output, output.AccessibleName);
        hints.Add(breakpointMargin, breakpointMargin.AccessibleName);
        // The hover callback stores the hovered block line and repaints the margin only when that
        // line changes, so mouse moves within the same line cause no repaint.
        hints.WatchCode(editor, () => IsFortDocument,
            line =>
            {
                if (hoveredBlockLine == line) return;
                hoveredBlockLine = line;
                breakpointMargin.Invalidate();
            },
            editor.BlockOpener);
        split.Panel1.Controls.Add(editor);
        split.Panel1.Controls.Add(breakpointMargin);
        breakpointMargin.Paint += PaintLineMargin;
        editor.ViewportChanged += breakpointMargin.Invalidate;
        editor.FontChanged += (_, _) => ResizeLineMargin();
        breakpointMargin.MouseClick += ClickLineMargin;
        split.Panel2.Controls.Add(output);
        // The order of these `Add` calls decides how the docked workspace, toolbar, menu strip and
        // caption stack in the window.
        Controls.Add(CreateWorkspace(split));
        Controls.Add(buttons);
        MainMenuStrip = CreateMenus();
        Controls.Add(MainMenuStrip);
        Controls.Add(CreateCaption());
        LoadSyntaxColors();
        syntaxTimer.Tick += (_, _) => UpdateSyntaxColors();
        Disposed += (_, _) => syntaxTimer.Dispose();
        // Text changes caused by syntax coloring are ignored entirely. While a buffer is being
        // loaded (`changingDocument`), coloring and margin width are still refreshed, but the
        // document is not marked dirty, breakpoints are not tracked, and the artifact is not
        // invalidated.
        editor.TextChanged += (_, _) =>
        {
            if (editor.Coloring) return;
            QueueSyntaxColors();
            ResizeLineMargin();
            if (changingDocument)
            {
                return;
            }
            TrackBreakpoints();
            dirty = true;
            InvalidateArtifact();
            UpdateTitle();
        };
        editor.KeyPress += (_, args) =>
        {
            // `BeginInvoke` defers the suggestions until the typed '.' has been inserted into the
            // editor.
            if (args.KeyChar == '.' && IsFortDocument) BeginInvoke(ShowMemberSuggestions);
        };
        export.Click += (_, _) => Export();
        run.Click += async (_, _) => await RunSource();
        stop.Click += (_, _) => activeRun?.Cancel();
        // Unsaved documents are checked first unless a close is already pending after a run. If a
        // run is active, this close is cancelled, `closeAfterRun` is set and the run is cancelled,
        // so a later close skips the unsaved-documents prompt.
        FormClosing += (_, args) =>
        {
            if (!closeAfterRun && !CanCloseDocuments())
            {
                args.Cancel = true;
                return;
            }
            if (activeRun != null)
            {
                args.Cancel = true;
                closeAfterRun = true;
                activeRun.Cancel();
            }
        };
        AddDocument(null,
            UiLanguage.Localize("сообщить(\"Привет, Форт!\")\n",
                "сообщить(\"Hello, Fort!\")\n"), true);
        // The startup hint mentions Ctrl+F5 only when running is possible, matching the shortcut
        // guard in `ProcessCmdKey`.
        output.Text = nativeCompiler is null
            ? UiLanguage.Localize("F5 — собрать. F6 — машинный код строки или выделения.")
            : UiLanguage.Localize("Ctrl+F5 — выполнить программу. F5 — собрать. F6 — машинный код.");
        // Runs on theme change: it recolors the margin, repaints the completion menu if one exists
        // and is not disposed, and queues a syntax recolor so token colors follow the new theme.
        StudioTheme.Attach(this, () =>
        {
            breakpointMargin.ForeColor = StudioTheme.Current.Muted;
            if (completionMenu is { IsDisposed: false })
            {
                StudioTheme.PaintMenu(completionMenu);
            }

            QueueSyntaxColors();
        });
        // The command-line path is handled only once the window is shown. A directory opens as a
        // project folder; anything else is loaded as a file.
        Shown += (_, _) =>
        {
            if (initialPath is not null)
            {
                if (Directory.Exists(initialPath))
                {
                    SetProjectFolder(initialPath);
                }
                else
                {
                    LoadPath(initialPath);
                }
            }
        };
        ActiveControl = editor;
    }
    /// <summary>
    /// Creates a toolbar button whose hint is its own caption; the callback runs on every click.
    /// </summary>
    private Button Button(string text, Action action)
    {
        var button = new StudioButton { Text = text, AutoSize = true };
        button.Click += (_, _) => action();
        hints.Add(button, text);
        return button;
    }
    /// <summary>
    /// Builds the build-target drop-down from the compiler's targets, plus RISC-V, ARM, macOS and
    /// Thumb targets when a native compiler exists. `Distinct` with ordinal comparison drops any
    /// name that appears in both lists. Picking the current target does nothing. Picking another
    /// one updates `buildTarget`, the caption and the single checked item, then invalidates the
    /// artifact so the next build uses the new target.
    /// </summary>
    private Button CreateTargetPicker()
    {
        var targets = Compiler.Targets.ToList();
        if (nativeCompiler != null)
        {
            targets.AddRange(["rv32ima", "rv32ima-obj", "rv32imab",
                "rv32imab-obj", "rv32imabc", "rv32imabc-obj", "rv32gcb",
                "rv32gcb-obj", "rv64i",
                "rv64i-obj", "rv64ima", "rv64ima-obj", "rv64imab",
                "rv64imab-obj", "rv64imabc", "rv64imabc-obj", "rv64gcb",
                "rv64gcb-obj", "rv32gcbv", "rv32gcbv-obj", "rv64gcbv",
                "rv64gcbv-obj", "rv32i_zicond", "rv32i_zicond-obj",
                "rv64i_zicond", "rv64i_zicond-obj",
                "linux-arm64-obj", "macos-x64-obj", "thumb-m3"]);
        }

        var menu = new ContextMenuStrip();
        var button = new StudioButton { AutoSize = true, MinimumSize = new Size(123, 0),
            Text = TargetCaption(), AccessibleName = UiLanguage.Localize("Цель сборки"),
            ContextMenuStrip = menu };
        foreach (var name in targets.Distinct(StringComparer.Ordinal))
        {
            var item = new ToolStripMenuItem(name) { Checked = name == buildTarget,
                ToolTipText = EditorHints.ForTarget(name) };
            item.Click += (_, _) =>
            {
                if (buildTarget == name) return;
                buildTarget = name;
                button.Text = TargetCaption();
                foreach (ToolStripMenuItem entry in menu.Items)
                    entry.Checked = entry == item;
                InvalidateArtifact();
            };
            menu.Items.Add(item);
        }
        // The menu opens directly below the button, at its left edge.
        button.Click += (_, _) => menu.Show(button, 0, button.Height);
        hints.Add(button, button.AccessibleName);
        return button;
    }
    private string TargetCaption()
        => UiLanguage.Localize("Цель: " + buildTarget + " ▾",
            "Target: " + buildTarget + " ▾");

    /// <summary>
    /// Assembles the main menu. The migration command is inserted at index 1 of the project menu,
    /// right after "open folder". Run commands and the whole debug menu are added only when a
    /// native compiler is present.
    /// </summary>
    private MenuStrip CreateMenus()
    {
        var menu = new MenuStrip
        {
            AccessibleName = UiLanguage.Localize("Главное меню"),
        };
        menu.Items.Add(Submenu(UiLanguage.Localize("Файл"),
            MenuCommand(UiLanguage.Localize("Новый файл"), NewDocument),
            MenuCommand(UiLanguage.Localize("Новый файл «Базы»"), () => AddDocument(null, "", false)),
            MenuCommand(UiLanguage.Localize("Открыть файл…"), OpenDocument, "Ctrl+O"),
            MenuCommand(UiLanguage.Localize("Сохранить"), () => SaveDocument(), "Ctrl+S"),
            MenuCommand(UiLanguage.Localize("Закрыть вкладку"), CloseDocument, "Ctrl+W")));
        var project = Submenu(UiLanguage.Localize("Проект"),
            MenuCommand(UiLanguage.Localize("Открыть папку…"), OpenProjectFolder),
            MenuCommand(UiLanguage.Localize("Новый файл в проекте…"), CreateProjectFile),
            MenuCommand(UiLanguage.Localize("Назначить главным"), SetProjectEntry),
            MenuCommand(UiLanguage.Localize("Сохранить файлы проекта"), () => SaveProjectFiles()),
            MenuCommand(UiLanguage.Localize("Обновить дерево"), RefreshProject),
            new ToolStripSeparator(),
            Submenu(UiLanguage.Localize("Защищённый проект"),
                MenuCommand(UiLanguage.Localize("Создать из папки…"), CreateProtectedProject),
                MenuCommand(UiLanguage.Localize("Открыть…"), OpenProtectedProject),
                MenuCommand(UiLanguage.Localize("Создать файл ключа…"), CreateProtectedKey)));
        if (nativeCompiler != null)
        {
            project.DropDownItems.Insert(1, new ToolStripMenuItem(
                UiLanguage.Localize("Перенести на Форт…", "Migrate to Fort…"),
                null, async (_, _) => await ImportProject()));
        }

        menu.Items.Add(project);
        menu.Items.Add(CreateFoldMenu());
        var build = Submenu(UiLanguage.Localize("Сборка"),
            MenuCommand(UiLanguage.Localize("Собрать"), () => Build(false), "F5"),
            export,
            MenuCommand(UiLanguage.Localize("Код строки"), () => Build(true), "F6"),
            new ToolStripSeparator(),
            new ToolStripMenuItem(UiLanguage.Localize("Собрать проект"), null, async (_, _) => await BuildOpenedProject()));
        if (nativeCompiler != null)
        {
            // These items go through `run` and `stop` `PerformClick`, so they share the buttons'
            // handlers.
            build.DropDownItems.Add(MenuCommand(UiLanguage.Localize("Выполнить"), () => run.PerformClick(), "Ctrl+F5"));
            build.DropDownItems.Add(MenuCommand(UiLanguage.Localize("Остановить"), () => stop.PerformClick()));
            build.DropDownItems.Add(new ToolStripMenuItem(UiLanguage.Localize("Выполнить проект"),
                null, async (_, _) => await RunOpenedProject()));
        }

        menu.Items.Add(build);
        if (nativeCompiler != null)
        {
            menu.Items.Add(Submenu(UiLanguage.Localize("Отладка"),
                MenuCommand(UiLanguage.Localize("Точка останова"), ToggleCurrentBreakpoint, "Shift+F9"),
                MenuCommand(UiLanguage.Localize("Условие точки…"), EditBreakpointCondition),
                MenuCommand(UiLanguage.Localize("Включить или отключить точку"),
                    SetBreakpointEnabled),
                MenuCommand(UiLanguage.Localize("Открыть отладчик"), DebugLine, "F9")));
        }
        menu.Items.Add(Submenu(UiLanguage.Localize("Инструменты"),
            MenuCommand(UiLanguage.Localize("Конструктор форм"), () => OpenDesigner())));
        menu.Items.Add(Submenu(UiLanguage.Localize("Справка"),
            MenuCommand(UiLanguage.Localize("Курс «Форта»"), OpenFortCourse),
            MenuCommand(UiLanguage.Localize("Мини-курс «Базы»"), () => OpenHelp(UiLanguage.Localize("Мини-курс"), "Course.md")),
            MenuCommand(UiLanguage.Localize("Справочник"), () => OpenHelp(UiLanguage.Localize("Справочник"), "Reference.md")),
            MenuCommand(UiLanguage.Localize("Синтакс-помощник"), () => OpenSyntaxHelp(EditorWord()), "F1"),
            new ToolStripSeparator(),
            new ToolStripMenuItem(UiLanguage.Localize("Версия компилятора"), null,
                async (_, _) => await ShowCompilerVersion())));
        menu.Items.Add(Submenu(UiLanguage.Localize("Настройки"),
            UiLanguage.LanguageMenuItem(this),
            StudioTheme.CreateMenu(this),
            MenuCommand(UiLanguage.Localize("Цвета синтаксиса…"), EditSyntaxColors)));
        return menu;
    }

    /// <summary>
    /// Reads the version either from the bundled `Compiler` assembly (three parts, e.g. 1.4.2) or
    /// from the native compiler, with a five-second timeout. A null version shows a "not available"
    /// text. IO errors, process-start failures (`Win32Exception`) and a timeout or cancellation
    /// show a warning instead of throwing.
    /// </summary>
    private async Task ShowCompilerVersion()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            string? version = nativeCompiler == null
                ? typeof(Compiler).Assembly.GetName().Version?.ToString(3)
                : await nativeCompiler.ReadVersion(timeout.Token);
            StudioMessage.Show(this, version ?? UiLanguage.Localize("Версия недоступна"),
                UiLanguage.Localize("Версия компилятора"), MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            StudioMessage.Show(this, UiLanguage.Localize("Не удалось получить версию компилятора."),
                UiLanguage.Localize("Версия компилятора"), MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Shortcuts are handled here, before the focused control sees them. When a `when` guard fails,
    /// for example Ctrl+F5 without a native compiler or Ctrl+Space outside the editor or in a
    /// non-Fort document, the key falls through to the default branch and the base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F5: Build(false); return true;
            case Keys.Control | Keys.F5 when nativeCompiler != null:
                run.PerformClick(); return true;
            case Keys.F6: Build(true); return true;
            case Keys.F9 when nativeCompiler != null: DebugLine(); return true;
            case Keys.Shift | Keys.F9 when nativeCompiler != null:
                ToggleCurrentBreakpoint(); return true;
            case Keys.F1: OpenSyntaxHelp(EditorWord()); return true;
            case Keys.Control | Keys.Space when editor.Focused && IsFortDocument:
                ShowMemberSuggestions(); return true;
            case Keys.Control | Keys.Alt | Keys.F when editor.Focused && IsFortDocument:
                editor.ToggleCurrentBlock(); return true;
            case Keys.Control | Keys.S: SaveDocument(); return true;
            case Keys.Control | Keys.O: OpenDocument(); return true;
            case Keys.Control | Keys.W:
                CloseDocument();
                return true;
            case Keys.Control | Keys.Alt | Keys.L:
                projectTree.Focus();
                return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }
    /// <summary>
    /// Builds the window title from the file name (or the unsaved name), a "*" when dirty, and the
    /// document's language. For example, a dirty `main.fort` gives "main.fort* — " followed by the
    /// localized language name. The tab gets the same text without the language part, and its
    /// tooltip shows the full path when there is one.
    /// </summary>
    private void UpdateTitle()
    {
        string name = path is null ? UnsavedName : Path.GetFileName(path);
        string title = name + (dirty ? "*" : "");
        Text = title + " — " + (IsFortDocument ? UiLanguage.Localize("Форт") : UiLanguage.Localize("База"));
        QueueSyntaxColors();
        captionTitle.Text = Text;
        UpdateEditorIcon();
        if (activeDocument is not null)
        {
            // The tab text is compared first, so an unchanged title is not reassigned.
            if (activeDocument.Tab.Text != title) activeDocument.Tab.Text = title;
            activeDocument.Tab.ToolTipText = path ?? name;
        }
    }

    /// <summary>
    /// Switches the editor to a stored buffer. `changingDocument` is saved and restored, not just
    /// cleared, so a call nested inside another load keeps the outer value. Folds are cleared
    /// before the text is replaced and reloaded afterwards, so old fold headers never apply to the
    /// new text. The undo history is cleared so undo cannot step back into the previous document.
    /// </summary>
    private void RestoreDocument(DocumentBuffer document)
    {
        bool changedBefore = changingDocument;
        changingDocument = true;
        path = document.Path;
        breakpoints.Clear();
        foreach (var (line, point) in document.Breakpoints) breakpoints.Add(line, point);
        editor.LoadFolds(false, []);
        editor.Text = document.Content;
        // A text snapshot is kept only when breakpoints exist; with none, an empty string is
        // stored.
        previousSource = breakpoints.Count == 0 ? "" : editor.Text;
        editor.ClearUndo();
        editor.Select(document.Caret, document.SelectionLength);
        editor.LoadFolds(IsFortDocument, document.FoldedHeaders);
        editor.ScrollToCaret();
        changingDocument = changedBefore;
        ResizeLineMargin();
        InvalidateArtifact();
        // The dirty flag is restored after the load, because the text change above did not touch
        // it while `changingDocument` was true.
        dirty = document.Dirty;
        UpdateTitle();
    }

    private void ToggleCurrentBreakpoint()
    {
        ToggleBreakpoint(editor.SelectionStart);
    }

    /// <summary>
    /// Breakpoints are keyed by the start index of the source line containing `character`; a
    /// negative start means there is no line, and nothing changes. `Remove` returning false means
    /// none existed, so a new unconditional breakpoint is added. The text snapshot is refreshed
    /// after every toggle.
    /// </summary>
    private void ToggleBreakpoint(int character)
    {
        int row = editor.SourceLineFromCharIndex(character);
        int line = editor.SourceLineStart(row);
        if (line < 0) return;
        if (!breakpoints.Remove(line)) breakpoints.Add(line, new Breakpoint(null));
        previousSource = breakpoints.Count == 0 ? "" : editor.Text;
        breakpointMargin.Invalidate();
        editor.Focus();
    }
    /// <summary>
    /// Edits the condition of the breakpoint on the caret's line, starting from an empty one if
    /// none exists, so applying the dialog on a bare line creates a breakpoint. The dialog shows
    /// `row + 1` as a 1-based line number.
    /// </summary>
    private void EditBreakpointCondition()
    {
        int row = editor.SourceLineFromCharIndex(editor.SelectionStart);
        int line = editor.SourceLineStart(row);
        if (line < 0) return;
        Breakpoint point = breakpoints.GetValueOrDefault(line) ?? new(null);
        using var dialog = new Form
        {
            Text = UiLanguage.Localize($"Условие точки на строке {row + 1}",
                $"Breakpoint condition at line {row + 1}"),
            ClientSize = new Size(460, 116), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false,
            MaximizeBox = false, ShowInTaskbar = false
        };
        var layout = new FlowLayoutPanel
        { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(9) };
        layout.Controls.Add(new Label { AutoSize = true,
            Text = UiLanguage.Localize("Сравнение с целым числом, например счёт == 2.") });
        var edit = new TextBox { Width = 430, Text = point.Condition ?? "",
            AccessibleName = UiLanguage.Localize("Условие точки") };
        layout.Controls.Add(edit);
        var buttons = new FlowLayoutPanel { Width = 430, Height = 35 };
        var apply = new StudioButton { Text = UiLanguage.Localize("Применить"), AutoSize = true,
            DialogResult = DialogResult.OK };
        var cancel = new StudioButton { Text = UiLanguage.Localize("Отмена"),
            AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([apply, cancel]);
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = apply;
        dialog.CancelButton = cancel;
        StudioTheme.Attach(dialog);
        // Cancelling or closing the dialog leaves breakpoints unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Input that is empty after trimming stores a null condition, which clears it; `with`
        // copies the point and keeps its other fields.
        breakpoints[line] = point with
        { Condition = edit.Text.Trim() is { Length: > 0 } text ? text : null };
        previousSource = editor.Text;
        breakpointMargin.Invalidate();
    }
    /// <summary>
    /// Flips `Enabled` on the caret line's breakpoint; a line without a breakpoint, including one
    /// with no valid start, leaves everything unchanged.
    /// </summary>
    private void SetBreakpointEnabled()
    {
        int row = editor.SourceLineFromCharIndex(editor.SelectionStart);
        int line = editor.SourceLineStart(row);
        if (!breakpoints.TryGetValue(line, out Breakpoint? point)) return;
        breakpoints[line] = point with { Enabled = !point.Enabled };
        breakpointMargin.Invalidate();
    }
}
