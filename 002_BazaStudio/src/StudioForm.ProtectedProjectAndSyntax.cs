/*
 * Opens protected project packages and supports the editor's Fort syntax aids. Opening a package
 * runs a file dialog, then a key dialog that returns passphrase bytes or key-file bytes. The key
 * is zeroed once ProtectedProject.Open returns, and a modal viewer lists the package files,
 * previews them and builds the project for a chosen target. The editor helpers find the word at
 * the caret, open the syntax reference and build a completion menu from the reference catalog,
 * from the source text or from a compiler query. The rest reads and writes a tab-separated colour
 * profile and recolours the editor through a timer that can be restarted to delay work.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Baza.Studio;

internal sealed partial class StudioForm : Form
{
    private void OpenProtectedProject()
    {
        using OpenFileDialog open = new() { Filter = ProtectedPackageFilter };
        if (open.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            (byte[] key, ProtectedProject.KeyKind kind) = AskProtectedKey(false) ?? (null!, default);
            if (key is null) return;
            ProtectedProject project;
            // The key buffer is cleared in the finally block, whether Open returns or throws, so
            // the bytes do not stay in memory after this point.
            try { project = ProtectedProject.Open(open.FileName, key, kind); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
            // The viewer is modal, so the project is disposed only after its window closes.
            using (project) ShowProtectedProject(project, open.FileName);
        }
        catch (Exception error) when (IsFileError(error) || error is System.Security.Cryptography.CryptographicException)
        {
            // Only file errors and cryptographic failures are reported here; any other exception
            // propagates to the caller.
            ShowError(error);
        }
    }

    /// <summary>
    /// Returns the key bytes and their kind, or null when the dialog is closed without applying.
    /// confirm adds a repeat field and makes the window taller (182 instead of 122). A non-null
    /// directory makes a chosen key file go through CheckKeyLocation first.
    /// </summary>
    private (byte[] Key, ProtectedProject.KeyKind Kind)? AskProtectedKey(bool confirm, string? directory = null)
    {
        using Form window = new()
        {
            Text = UiLanguage.Localize("Ключ проекта"),
            ClientSize = new Size(425, confirm ? 182 : 122),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        };
        // MaxLength counts characters, but the limit that matters is bytes, so it is checked again
        // on apply; 4096 Cyrillic characters encode to 8192 UTF-8 bytes and are rejected.
        TextBox password = new() { Width = 390, UseSystemPasswordChar = true, MaxLength = 4096 };
        TextBox again = new() { Width = 390, UseSystemPasswordChar = true, MaxLength = 4096 };
        FlowLayoutPanel content = new() { Dock = DockStyle.Fill, Padding = new Padding(12), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        content.Controls.Add(new Label { Text = UiLanguage.Localize("Парольная фраза"), AutoSize = true });
        content.Controls.Add(password);
        if (confirm)
        {
            content.Controls.Add(new Label { Text = UiLanguage.Localize("Повторите парольную фразу"), AutoSize = true });
            content.Controls.Add(again);
        }
        FlowLayoutPanel buttons = new() { Width = 390, Height = 35 };
        StudioButton applyPassword = new() { Text = UiLanguage.Localize("Применить"), AutoSize = true };
        StudioButton keyFile = new() { Text = UiLanguage.Localize("Ключ из файла…"), AutoSize = true };
        StudioButton cancel = new() { Text = UiLanguage.Localize("Отмена"), AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([applyPassword, keyFile, cancel]);
        content.Controls.Add(buttons);
        window.Controls.Add(content);
        window.AcceptButton = applyPassword;
        window.CancelButton = cancel;

        (byte[] Key, ProtectedProject.KeyKind Kind)? result = null;
        applyPassword.Click += (_, _) =>
        {
            string text = password.Text;
            if (text.Length == 0 || Encoding.UTF8.GetByteCount(text) > 4096)
            {
                StudioMessage.Show(window, UiLanguage.Localize("Укажите непустую парольную фразу длиной до 4096 байт UTF-8."), window.Text);
                return;
            }
            // The repeat field is compared only in confirm mode; otherwise it is never added to
            // the window and its text is ignored.
            if (confirm && text != again.Text)
            {
                StudioMessage.Show(window, UiLanguage.Localize("Парольные фразы различаются."), window.Text);
                return;
            }
            // result is set before DialogResult, because assigning DialogResult closes the modal
            // dialog and ShowDialog then returns result.
            result = (Encoding.UTF8.GetBytes(text), ProtectedProject.KeyKind.Passphrase);
            window.DialogResult = DialogResult.OK;
        };
        keyFile.Click += (_, _) =>
        {
            using OpenFileDialog open = new() { Filter = ProtectedKeyFilter };
            if (open.ShowDialog(window) != DialogResult.OK) return;
            try
            {
                // The location check runs only when a directory was given. A file error from it or
                // from reading the key is shown below, and the dialog stays open for another
                // attempt.
                if (directory is not null) ProtectedProject.CheckKeyLocation(directory, open.FileName);
                result = (ProtectedProject.ReadKeyFile(open.FileName), ProtectedProject.KeyKind.File);
                window.DialogResult = DialogResult.OK;
            }
            catch (Exception error) when (IsFileError(error))
            {
                StudioMessage.Show(window, error.Message, window.Text);
            }
        };
        StudioTheme.Attach(window);
        try
        {
            window.ShowDialog(this);
            // Cancel, Escape or closing the window leaves result null.
            return result;
        }
        finally
        {
            // Both text boxes are cleared after the dialog closes, however it was closed.
            password.Clear();
            again.Clear();
        }
    }

    /// <summary>
    /// Lists the files in an opened project and shows the selected one as read-only text. It can
    /// also build the project, and the project stays owned by the caller throughout.
    /// </summary>
    private void ShowProtectedProject(ProtectedProject project, string path)
    {
        using Form window = new()
        {
            Text = Path.GetFileName(path) + " — " + UiLanguage.Localize("Защищённый проект"),
            ClientSize = new Size(950, 620),
            MinimumSize = new Size(650, 400),
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false
        };
        ListBox files = new()
        {
            Dock = DockStyle.Fill,
            AccessibleName = UiLanguage.Localize("Файлы защищённого проекта")
        };
        files.Items.AddRange(project.FileNames.Cast<object>().ToArray());
        TextBox preview = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = editor.Font,
            AccessibleName = UiLanguage.Localize("Просмотр файла")
        };
        // Each selection change reads that file's text from the project again through GetText.
        files.SelectedIndexChanged += (_, _) =>
        {
            string name = (string)files.SelectedItem!;
            preview.Text = project.GetText(name);
        };
        // The size is set before SplitterDistance so that 250 falls inside the container's width.
        SplitContainer split = new() { Dock = DockStyle.Fill, Size = window.ClientSize, SplitterDistance = 250 };
        split.Panel1.Controls.Add(files);
        split.Panel2.Controls.Add(preview);
        FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, Height = 40, Padding = new Padding(3) };
        ComboBox target = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 106, AccessibleName = UiLanguage.Localize("Цель сборки") };
        target.Items.AddRange(["win64", "linux64"]);
        target.SelectedIndex = 0;
        StudioButton build = new() { Text = UiLanguage.Localize("Собрать…"), AutoSize = true };
        build.Click += (_, _) =>
        {
            // A path ending in ".форм" gets the application filter; any other package gets a
            // generic executable filter.
            using (SaveFileDialog save = new()
            {
                Filter = path.EndsWith(".форм", StringComparison.OrdinalIgnoreCase)
                    ? UiLanguage.Localize("Приложение защищённого проекта (*.приложение)|*.приложение|Все файлы (*.*)|*.*")
                    : UiLanguage.Localize("Исполняемые файлы (*.*)|*.*"),
                FileName = "Проект.приложение",
                AddExtension = false
            })
            if (save.ShowDialog(window) == DialogResult.OK)
            {
                string? built = null;
                // When there is no native compiler, the project builds itself; built stays null
                // unless the task completes.
                RunStudioTask(UiLanguage.Localize("Компиляция…"), () =>
                {
                    var chosen = (string)target.SelectedItem!;
                    // Without a native compiler, the project builds its artifact in process and
                    // SourceFiles writes it. Otherwise the native compiler writes the output file
                    // itself.
                    if (nativeCompiler is null) SourceFiles.WriteArtifact(save.FileName, chosen, project.Build(chosen), true);
                    else nativeCompiler.BuildProtected(project, chosen, save.FileName);
                    // RunStudioTask catches file, cryptographic and Win32 errors, so this line is
                    // reached only after a successful build.
                    built = save.FileName;
                });
                if (built is not null) StudioMessage.Show(this, UiLanguage.Localize("Сборка завершена:\n") + built, window.Text);
            }
        };
        toolbar.Controls.Add(new Label { Text = UiLanguage.Localize("Цель"), AutoSize = true, Margin = new Padding(6, 8, 2, 0) });
        toolbar.Controls.Add(target);
        toolbar.Controls.Add(build);
        window.Controls.Add(split);
        window.Controls.Add(toolbar);
        // Selecting index 0 fires the handler above, so the first file is previewed at once. This
        // assumes the project lists at least one file.
        files.SelectedIndex = 0;
        StudioTheme.Attach(window);
        // The preview text is cleared once the viewer closes, even if ShowDialog throws.
        try { window.ShowDialog(this); }
        finally { preview.Clear(); }
    }

    /// <summary>Runs work to its end with the caption in the output pane, painted first since the work
    /// holds the window; a failure is shown and leaves the work undone.</summary>
    private void RunStudioTask(string caption, Action work)
    {
        // Update forces a repaint now, because work runs synchronously on the UI thread and no
        // paint message is handled until it returns.
        output.Text = caption;
        output.Update();
        UseWaitCursor = true;
        // Exceptions outside the caught types propagate, but the finally block still resets the
        // cursor and the output pane.
        try { work(); }
        catch (Exception error) when (IsFileError(error) || error is System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception) { ShowError(error); }
        finally { UseWaitCursor = false; output.Clear(); }
    }

    /// <summary>
    /// A saved document is Fort only when its extension is ".ф", compared case-insensitively. An
    /// unsaved one uses the active document's flag, and true when there is no active document.
    /// </summary>
    private bool IsFortDocument
    {
        get
        {
            if (path is not null) return string.Equals(Path.GetExtension(path), ".ф", StringComparison.OrdinalIgnoreCase);
            return activeDocument?.Fort ?? true;
        }
    }

    private static bool IsNameCharacter(char value) => char.IsLetterOrDigit(value) || value == '_';

    /// <summary>
    /// Expands from the caret in both directions over letters, digits, underscores and dots, then
    /// trims dots at either end. With the caret after "Базовая.Вывод." the span is the whole run,
    /// and the result is "Базовая.Вывод".
    /// </summary>
    private string EditorWord()
    {
        string text = editor.Text;
        int start = editor.SelectionStart, end = start;
        while (start > 0 && (IsNameCharacter(text[start - 1]) || text[start - 1] == '.')) start--;
        while (end < text.Length && (IsNameCharacter(text[end]) || text[end] == '.')) end++;
        return text[start..end].Trim('.');
    }

    /// <summary>
    /// The reference window is shown modeless and owned by this form, so editing can continue while
    /// it is open.
    /// </summary>
    private void OpenSyntaxHelp(string initialSearch)
    {
        FortReferenceWindow help = new(initialSearch);
        StudioTheme.Attach(help);
        help.Show(this);
    }

    private async void ShowMemberSuggestions()
    {
        completionMenu?.Close();
        if (!IsFortDocument) return;
        // Each call takes a new request number. After the possible await below, a result whose
        // number is no longer current is dropped.
        int request = ++completionRequest;
        int caret = editor.SelectionStart;
        var text = editor.Text;
        int start = caret;
        while (start > 0 && IsNameCharacter(text[start - 1])) start--;
        int end = caret;
        while (end < text.Length && IsNameCharacter(text[end])) end++;
        // Only the part before the caret filters the list. start..end spans the whole word, and
        // that span is what a chosen item replaces.
        string prefix = text[start..caret];
        string? document = path;
        List<FortSyntaxCard> cards = [];
        IReadOnlyList<FortReferenceCard> reference = FortReferenceCatalog.GetCards(UiLanguage.IsEnglish);
        if (start > 0 && text[start - 1] == '.')
        {
            int dot = start - 1;
            int receiverStart = dot;
            // The receiver may be dotted, so "Базовая.Строки." yields the receiver
            // "Базовая.Строки".
            while (receiverStart > 0 && (IsNameCharacter(text[receiverStart - 1]) || text[receiverStart - 1] == '.'))
                receiverStart--;
            string receiver = text[receiverStart..dot];
            // Candidate namespaces are the receiver itself, the receiver under Базовая, and the
            // receiver under every module named on a "подключить Базовая…" line of the source.
            HashSet<string> namespaces = new(StringComparer.Ordinal) { receiver, "Базовая." + receiver };
            foreach (Match import in Regex.Matches(text, @"(?m)^\s*подключить[ \t]+(Базовая(?:\.[\p{L}\p{N}_]+)*)"))
                namespaces.Add(import.Groups[1].Value + "." + receiver);
            foreach (FortReferenceCard card in reference.Where(card => namespaces.Any(ns => card.FullName.StartsWith(ns + ".", StringComparison.Ordinal))))
            {
                string ns = namespaces.First(value => card.FullName.StartsWith(value + ".", StringComparison.Ordinal));
                // The member is the segment right after the namespace. With namespace
                // "Базовая.Строки", a card "Базовая.Строки.Длина" gives "Длина" and keeps its
                // signature when that equals the card name. A deeper card
                // "Базовая.Строки.Формат.Число" gives "Формат", shown as "Базовая.Строки.Формат".
                string member = card.FullName[(ns.Length + 1)..].Split('.')[0];
                cards.Add(new(member, member == card.Name ? card.Signature : ns + "." + member, card.Description, card.Example));
            }
            // The compiler is asked only when the catalog had nothing for the receiver.
            if (cards.Count == 0)
            {
                int line = editor.SourceLineFromCharIndex(dot);
                // The editor's line index is zero-based while the column is one-based, so the line
                // is passed as line + 1.
                int column = dot - editor.SourceLineStart(line) + 1;
                // The partly typed word is removed so the compiler sees the text ending at the
                // dot. An unsaved buffer is named UnsavedName.
                Source source = new(document ?? UnsavedName, text.Remove(start, end - start));
                // The native compiler is awaited, while the in-process compiler runs
                // synchronously. An IOException or Win32Exception from either drops the request
                // without showing a menu.
                try { cards.AddRange(nativeCompiler is not null ? await nativeCompiler.CompleteMembers(source, buildTarget, line + 1, column) : FortCompiler.CompleteMembers(source, buildTarget, line + 1, column)); }
                catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception) { return; }
            }
        }
        else
        {
            // Without a dot, the list offers Базовая, every name declared with пер, кон, мКон,
            // метод or функция anywhere in the text, and catalog cards with exactly two name
            // segments.
            cards.Add(new("Базовая", "Базовая", UiLanguage.Localize("Стандартная библиотека «Форта»."), ""));
            foreach (Match declaration in Regex.Matches(text, @"\b(?:пер|кон|мКон|метод|функция)\s+([\p{L}_][\p{L}\p{N}_]*)"))
                cards.Add(new(declaration.Groups[1].Value, declaration.Value, UiLanguage.Localize("Из текущего исходника"), ""));
            cards.AddRange(reference.Where(card => card.FullName.Split('.').Length == 2).Select(card => new FortSyntaxCard(card.Name, card.Signature, card.Description, card.Example)));
        }
        // The await may have let the user keep typing, move the caret or switch documents. In any
        // of those cases, or after disposal or a newer request, this result no longer applies.
        if (IsDisposed || request != completionRequest || path != document || editor.Text != text || editor.SelectionStart != caret)
            return;
        ContextMenuStrip menu = new();
        // Matching ignores case. DistinctBy keeps the first card of each name in the order added,
        // then the list is sorted and cut to 70 items.
        foreach (FortSyntaxCard card in cards.Where(card => card.Name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase)).DistinctBy(card => card.Name).OrderBy(card => card.Name, StringComparer.CurrentCulture).Take(70))
        {
            var item = new ToolStripMenuItem(card.Name) { ToolTipText = EditorHints.ForCard(card) };
            item.Click += (_, _) =>
            {
                // A click after the text has changed does nothing, since start and end no longer
                // point at the word.
                if (editor.Text != text) return;
                editor.Select(start, end - start);
                editor.SelectedText = card.Name;
            };
            menu.Items.Add(item);
        }
        // An empty list disposes the menu without showing it.
        if (menu.Items.Count == 0) { menu.Dispose(); return; }
        completionMenu = menu;
        // A newer menu may already have replaced this one, so the field is cleared only if it
        // still points here. A closed menu is disposed once the click that closed it is handled.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(completionMenu, menu)) completionMenu = null;
            if (IsHandleCreated) BeginInvoke(menu.Dispose);
        };
        StudioTheme.PaintMenu(menu);
        Point point = editor.GetPositionFromCharIndex(caret);
        // The menu opens just below the caret's line, with its first item selected so the keyboard
        // can choose at once.
        point.Offset(0, editor.Font.Height + 2);
        menu.Show(editor, point);
        menu.Items[0].Select();
    }

    /// <summary>
    /// The active colour profile lives in a "схемы цветов" folder beside the theme preference file.
    /// </summary>
    private static string SyntaxProfilePath => Path.Combine(Path.GetDirectoryName(StudioTheme.PreferenceFile)!, "схемы цветов", "текущая.форт-цвета.tsv");

    private void LoadSyntaxColors()
    {
        try
        {
            // A missing profile keeps the current values. Both fields are assigned only after the
            // whole file parses, so a bad line never applies part of a profile.
            if (File.Exists(SyntaxProfilePath))
            {
                (syntaxEnabled, syntaxOverrides) = ReadSyntaxProfile(SyntaxProfilePath);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
        {
            // A damaged local appearance preference must not prevent Studio
            // from starting.
        }
    }

    /// <summary>
    /// The first line must equal the header exactly. Each later non-empty line needs exactly one
    /// tab. "enabled" with 0 or 1 sets the flag, and any other key must be a SyntaxColors category
    /// with a "#RRGGBB" value; a repeated key keeps its last value.
    /// </summary>
    private static (bool Enabled, Dictionary<string, Color> Colors) ReadSyntaxProfile(string file)
    {
        using StreamReader reader = new(file);
        if (reader.ReadLine() != "Форт-цвета\t1") throw new FormatException(UiLanguage.Localize("Неподдерживаемый формат схемы цветов."));
        bool enabled = true;
        Dictionary<string, Color> colors = new(StringComparer.Ordinal);
        foreach (string line in reader.ReadToEnd().Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = line.Split('\t');
            if (parts.Length != 2) throw new FormatException(UiLanguage.Localize("Некорректная строка схемы цветов."));
            if (parts[0] == "enabled" && parts[1] is "0" or "1")
            {
                enabled = parts[1] == "1";
                continue;
            }
            if (!SyntaxColors.Any(item => item.Key == parts[0]))
                throw new FormatException(UiLanguage.Localize("Некорректный цвет категории «" + parts[0] + "».", "Invalid color for the " + parts[0] + " category."));
            string value = parts[1];
            if (value.Length != 7 || value[0] != '#' || !int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int argb))
                throw new FormatException(UiLanguage.Localize("Некорректный цвет категории «" + parts[0] + "».", "Invalid color for the " + parts[0] + " category."));
            // The file stores only RGB, so alpha is forced to opaque; "#1E90FF" becomes
            // 0xFF1E90FF.
            colors[parts[0]] = Color.FromArgb((int)((uint)argb | 0xFF000000));
        }
        return (enabled, colors);
    }

    /// <summary>
    /// Writes the header and the enabled flag, then each overridden category in SyntaxColors order
    /// as six hex digits without alpha, a layout ReadSyntaxProfile accepts back.
    /// </summary>
    private static void SaveSyntaxProfile(string file, bool enabled, Dictionary<string, Color> colors)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        List<string> lines = ["Форт-цвета\t1", "enabled\t" + (enabled ? "1" : "0")];
        foreach (SyntaxColor syntax in SyntaxColors)
            if (colors.TryGetValue(syntax.Key, out Color color))
                lines.Add(syntax.Key + "\t#" + (color.ToArgb() & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture));
        File.WriteAllLines(file, lines);
    }

    /// <summary>
    /// Without an override, the category's HTML default is taken from its Dark or Light value,
    /// following the current theme.
    /// </summary>
    private Color GetSyntaxColor(SyntaxColor item, Dictionary<string, Color> colors) => colors.TryGetValue(item.Key, out Color color) ? color : ColorTranslator.FromHtml(StudioTheme.Current.Dark ? item.Dark : item.Light);

    /// <summary>
    /// Every category's colour: the override if there is one, else the current theme's default.
    /// </summary>
    private Dictionary<string, Color> EffectiveSyntaxColors(Dictionary<string, Color>? overrides) =>
        SyntaxColors.ToDictionary(item => item.Key, item => GetSyntaxColor(item, overrides ?? []), StringComparer.Ordinal);

    /// <summary>
    /// Black or white, whichever stays legible on the background (by perceived luminance).
    /// </summary>
    private static Color Readable(Color background) =>
        background.R * 299 + background.G * 587 + background.B * 114 < 128000 ? Color.White : Color.Black;

    /// <summary>
    /// Stopping before starting restarts the interval, so a burst of calls delays the next tick
    /// until the calls pause; after disposal the timer is left stopped.
    /// </summary>
    private void QueueSyntaxColors()
    {
        syntaxTimer.Stop();
        if (!IsDisposed) syntaxTimer.Start();
    }

    private void UpdateSyntaxColors()
    {
        // Stopping first drops any tick still queued.
        syntaxTimer.Stop();
        ApplySyntaxColors(editor, IsFortDocument && syntaxEnabled, syntaxOverrides);
    }

    private void ApplySyntaxColors(SourceEditor target, bool enabled, Dictionary<string, Color> overrides)
    {
        // In Windows high-contrast mode, colouring is turned off whatever the profile says.
        target.Colorize(enabled && !SystemInformation.HighContrast, EffectiveSyntaxColors(overrides));
    }
}
