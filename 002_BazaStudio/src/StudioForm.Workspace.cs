/*
 * Provides the syntax-colour dialog, the tabbed set of open documents and the project tree pane
 * with its build and run actions. Each tab's Tag holds a DocumentBuffer, while the active
 * document's path, text, caret, breakpoints, folds and dirty flag live in shared form fields;
 * RememberDocument copies those fields into the active buffer before another buffer is restored,
 * and the changingDocument flag stops programmatic tab changes from re-entering SelectDocument.
 * The project tree is filled lazily, one folder at a time, and each node is tagged with a
 * ProjectItem. Building and running go through the "форт.проект" manifest when one exists, or
 * otherwise through the chosen entry file.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;

namespace Baza.Studio;

internal sealed partial class StudioForm
{
    /// <summary>
    /// The dialog edits the local colors dictionary, and the swatches, the file buttons and Reset
    /// all work on it. Only Apply copies it into syntaxOverrides, writes it to SyntaxProfilePath
    /// and recolours the studio, so closing the dialog any other way does not save the edits to the
    /// profile.
    /// </summary>
    void EditSyntaxColors()
    {
        var colors = EffectiveSyntaxColors(syntaxOverrides);
        using var dialog = new Form
        {
            Text = UiLanguage.Localize("Цвета синтаксиса «Форта»"),
            ClientSize = new Size(595, 405),
            MinimumSize = new Size(555, 390),
            StartPosition = FormStartPosition.CenterParent
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var enabled = new CheckBox
        {
            Text = UiLanguage.Localize("Подсвечивать синтаксис"),
            Checked = syntaxEnabled,
            AutoSize = true
        };
        var pickers = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        var preview = new SourceEditor
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Font = codeFont,
            DetectUrls = false,
            Text = UiLanguage.Localize(
                "// Пример схемы\nкон срок = дата(\"20.02.2026\")\nкон заказ: число = 42\nесли заказ > 0\n    сообщить(\"Готово\")\n;",
                "// Color scheme preview\nкон deadline = дата(\"20.02.2026\")\nкон order: число = 42\nесли order > 0\n    сообщить(\"Ready\")\n;")
        };
        var swatches = new Dictionary<string, Button>();
        // Repaints every swatch with its category colour and a text colour chosen by Readable,
        // skipping keys that have no swatch, then recolours the read-only preview; when the
        // checkbox is cleared, enabled.Checked is passed as false.
        void RefreshPreview()
        {
            foreach (var item in SyntaxColors)
            {
                if (!swatches.TryGetValue(item.Key, out var swatch))
                    continue;
                swatch.BackColor = colors[item.Key];
                swatch.ForeColor = Readable(swatch.BackColor);
            }
            ApplySyntaxColors(preview, enabled.Checked, colors);
        }
        foreach (var item in SyntaxColors)
        {
            var swatch = new StudioButton
            {
                Text = UiLanguage.Localize(item.Name),
                Width = 196,
                Height = 28
            };
            swatches.Add(item.Key, swatch);
            swatch.Click += delegate
            {
                using var picker = new ColorDialog { Color = colors[item.Key], FullOpen = true };
                if (picker.ShowDialog(dialog) != DialogResult.OK)
                    return;
                // Keeps the categories from sharing a colour by swapping: if keyword is red and
                // string is blue and keyword is set to blue, string gets red. The loop runs over a
                // ToArray snapshot so entries can be written while it iterates.
                foreach (var pair in colors.ToArray())
                {
                    if (pair.Value == picker.Color)
                        colors[pair.Key] = colors[item.Key];
                }
                colors[item.Key] = picker.Color;
                RefreshPreview();
            };
            pickers.Controls.Add(swatch);
        }
        var filter = UiLanguage.Localize("Схемы цветов «Форта» (*.форт-цвета.tsv)|*.форт-цвета.tsv");
        var folder = Path.GetDirectoryName(SyntaxProfilePath)!;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        actions.Controls.Add(Button(UiLanguage.Localize("Открыть схему…"), delegate
        {
            using var open = new OpenFileDialog
            {
                Filter = filter,
                Title = UiLanguage.Localize("Открыть схему цветов синтаксиса"),
                InitialDirectory = Directory.Exists(folder) ? folder : ""
            };
            if (open.ShowDialog(dialog) != DialogResult.OK)
                return;
            // Only lines with exactly two tab-separated fields whose first field is a known colour
            // key are applied. The "#формат…" header has one field and is skipped, and keys not in
            // colors are ignored, so the file can hold other lines.
            foreach (var line in File.ReadAllLines(open.FileName))
            {
                var parts = line.Split('\t');
                if (parts.Length != 2 || !colors.ContainsKey(parts[0]))
                    continue;
                // The text after '#' is read as hex, for example "#FF8000" gives 0xFF8000. A value
                // that does not parse, or that does not start with '#', stops the load with an
                // IOException, and any lines read before it stay applied.
                if (!int.TryParse(parts[1][1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value)
                    || parts[1][0] != '#')
                    throw new IOException(UiLanguage.Localize("Файл схемы повреждён.", "The colour scheme is corrupted."));
                // Only the low three bytes are kept and the alpha is dropped, so 0xFF8000 becomes
                // R=255, G=128, B=0.
                colors[parts[0]] = Color.FromArgb((value >> 16) & 255, (value >> 8) & 255, value & 255);
            }
            RefreshPreview();
        }));
        actions.Controls.Add(Button(UiLanguage.Localize("Сохранить схему…"), delegate
        {
            using var save = new SaveFileDialog
            {
                Filter = filter,
                DefaultExt = "форт-цвета.tsv",
                Title = UiLanguage.Localize("Сохранить схему цветов"),
                InitialDirectory = folder,
                FileName = "форт-цвета.tsv"
            };
            if (save.ShowDialog(dialog) != DialogResult.OK)
                return;
            // Writes a format header, the enabled flag as 1 or 0, and then one "key<TAB>#RRGGBB"
            // line per category in SyntaxColors order. The hex is uppercase and uses the invariant
            // culture, which is the layout the Open handler reads back.
            var writer = new StringBuilder();
            writer.AppendLine("#формат форт-цвета-тсв/1");
            writer.AppendLine("включено\t" + (enabled.Checked ? 1 : 0));
            foreach (var item in SyntaxColors)
            {
                var color = colors[item.Key];
                writer.Append(item.Key);
                writer.Append('\t');
                writer.Append('#');
                writer.Append(color.R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                writer.Append(color.G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                writer.Append(color.B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                writer.AppendLine();
            }
            // UTF-8 is written without a byte-order mark, so the first line starts directly with
            // the header text.
            File.WriteAllText(save.FileName, writer.ToString(), new UTF8Encoding(false));
        }));
        actions.Controls.Add(Button(UiLanguage.Localize("Сбросить"), delegate
        {
            // Reset replaces the dictionary with the defaults given by
            // EffectiveSyntaxColors(null). The swatch handlers and RefreshPreview capture the
            // colors variable, not the old object, so they use the new dictionary. Nothing is
            // saved until Apply.
            colors = new Dictionary<string, Color>(EffectiveSyntaxColors(null), StringComparer.Ordinal);
            enabled.Checked = true;
            RefreshPreview();
        }));
        actions.Controls.Add(Button(UiLanguage.Localize("Применить"), delegate
        {
            // The overrides get a fresh ordinal-keyed copy, so the saved profile and
            // syntaxOverrides hold the same values at the moment of applying.
            syntaxOverrides = new Dictionary<string, Color>(colors, StringComparer.Ordinal);
            syntaxEnabled = enabled.Checked;
            SaveSyntaxProfile(SyntaxProfilePath, syntaxEnabled, syntaxOverrides);
            UpdateSyntaxColors();
            dialog.Close();
        }));
        layout.Controls.Add(enabled, 0, 0);
        layout.SetColumnSpan(enabled, 2);
        layout.Controls.Add(pickers, 0, 1);
        layout.Controls.Add(preview, 1, 1);
        layout.Controls.Add(actions, 0, 2);
        layout.SetColumnSpan(actions, 2);
        dialog.Controls.Add(layout);
        // The handler is attached only after Checked has been set from syntaxEnabled, so that
        // first assignment does not trigger a refresh.
        enabled.CheckedChanged += delegate { RefreshPreview(); };
        StudioTheme.Attach(dialog, RefreshPreview);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Builds the main split: the left panel holds the given panes and the document tabs, and the
    /// right panel holds the project header, the info label and the tree. Because FixedPanel is
    /// Panel2, resizing the window changes only the editor side. The handlers wired here send
    /// clicks and keys to the document and project methods below.
    /// </summary>
    Control CreateWorkspace(SplitContainer panes)
    {
        var workspace = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Size = new Size(1120, 600),
            FixedPanel = FixedPanel.Panel2,
            SplitterDistance = 830,
            Panel1MinSize = 380,
            Panel2MinSize = 250,
            SplitterWidth = 6
        };
        workspace.Panel1.Controls.Add(panes);
        workspace.Panel1.Controls.Add(documentTabs);
        // Tab changes made by code set changingDocument first, so only user clicks reach
        // SelectDocument from here.
        documentTabs.SelectedIndexChanged += delegate
        {
            if (!changingDocument
                && documentTabs.SelectedTab?.Tag is DocumentBuffer document)
                SelectDocument(document);
        };
        documentTabs.ContextMenuStrip = new ContextMenuStrip();
        documentTabs.ContextMenuStrip.Items.Add(UiLanguage.Localize("Закрыть текущий файл"), null, delegate { CloseDocument(); });
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 57, Padding = new Padding(5, 1, 5, 3) };
        header.Controls.Add(new Label { Text = UiLanguage.Localize("Проект"), Width = 240, Height = 20, Margin = new Padding(4, 1, 0, 0) });
        // The flow break after the "Проект" label puts the buttons on a second row.
        header.SetFlowBreak(header.Controls[0], true);
        var actions = new ContextMenuStrip();
        actions.Items.Add(UiLanguage.Localize("Новый файл в проекте…"), null, delegate { CreateProjectFile(); });
        actions.Items.Add(UiLanguage.Localize("Назначить главным"), null, delegate { SetProjectEntry(); });
        actions.Items.Add(UiLanguage.Localize("Сохранить файлы проекта"), null, delegate { SaveProjectFiles(); });
        actions.Items.Add(new ToolStripSeparator());
        actions.Items.Add(UiLanguage.Localize("Собрать проект"), null, async delegate { await BuildOpenedProject(); });
        // The Run item is added only when a native compiler is present, because RunOpenedProject
        // depends on it.
        if (nativeCompiler is not null)
            actions.Items.Add(UiLanguage.Localize("Выполнить проект"), null, async delegate { await RunOpenedProject(); });
        var projectActions = new StudioButton { Text = UiLanguage.Localize("Действия"), AutoSize = true, ContextMenuStrip = actions };
        // A left click shows the same menu just below the button; a right click opens it through
        // ContextMenuStrip.
        projectActions.Click += delegate { actions.Show(projectActions, 0, projectActions.Height); };
        hints.Add(projectActions, projectActions.Text);
        header.Controls.AddRange([
            Button(UiLanguage.Localize("Папка…"), OpenProjectFolder),
            Button(UiLanguage.Localize("Обновить"), RefreshProject),
            projectActions]);
        projectTree.BeforeExpand += delegate(object? _, TreeViewCancelEventArgs e)
        {
            // A folder node made by NewProjectNode starts with one untagged placeholder child, and
            // the first expand replaces it with real entries. Real children carry a ProjectItem,
            // so a folder holding one entry is not read again. The error node from
            // PopulateDirectory has no tag, so a folder that failed to load is retried on the next
            // expand.
            if (e.Node is { Nodes.Count: 1 } parent && parent.Nodes[0].Tag is null)
                PopulateDirectory(parent);
        };
        projectTree.NodeMouseDoubleClick += delegate(object? _, TreeNodeMouseClickEventArgs e) { OpenProjectNode(e.Node); };
        projectTree.KeyDown += delegate(object? _, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            OpenProjectNode(projectTree.SelectedNode);
            e.Handled = e.SuppressKeyPress = true;
        };
        projectTree.NodeMouseClick += delegate(object? _, TreeNodeMouseClickEventArgs e)
        {
            // A right click selects the node under the mouse, so the context menu items act on the
            // clicked node and not on the old selection.
            if (e.Button == MouseButtons.Right)
                projectTree.SelectedNode = e.Node!;
        };
        projectTree.ContextMenuStrip = new ContextMenuStrip();
        projectTree.ContextMenuStrip.Items.Add(UiLanguage.Localize("Открыть"), null, delegate { OpenProjectNode(projectTree.SelectedNode); });
        projectTree.ContextMenuStrip.Items.Add(UiLanguage.Localize("Новый файл…"), null, delegate { CreateProjectFile(); });
        projectTree.ContextMenuStrip.Items.Add(UiLanguage.Localize("Назначить главным"), null, delegate { SetProjectEntry(); });
        workspace.Panel2.Controls.Add(projectTree);
        workspace.Panel2.Controls.Add(projectInfo);
        workspace.Panel2.Controls.Add(header);
        projectInfo.Text = UiLanguage.Localize("Откройте папку проекта.");
        return workspace;
    }

    /// <summary>
    /// Line endings are normalised to CRLF while the text is in memory. The Tag lets tab events
    /// find the buffer, and the flag keeps the Add, which can change the selected tab, from
    /// reaching SelectDocument before the buffer is fully set up.
    /// </summary>
    void AddDocument(string? name, string content, bool fort = true)
    {
        var document = new DocumentBuffer(name, content
            .ReplaceLineEndings("\r\n")) { Fort = fort };
        document.Tab.Tag = document;
        changingDocument = true;
        documentTabs.TabPages.Add(document.Tab);
        changingDocument = false;
        SelectDocument(document);
    }

    /// <summary>
    /// Does nothing for the already active buffer. Otherwise it saves the editor state into the
    /// outgoing buffer, sets activeDocument before changing SelectedTab, and then restores the new
    /// buffer while the flag blocks the tab handler from re-entering. After that it redraws the
    /// tabs, highlights the file in the tree and focuses the editor.
    /// </summary>
    void SelectDocument(DocumentBuffer document)
    {
        if (ReferenceEquals(document, activeDocument))
            return;
        RememberDocument();
        changingDocument = true;
        activeDocument = document;
        documentTabs.SelectedTab = document.Tab;
        RestoreDocument(document);
        changingDocument = false;
        documentTabs.Invalidate();
        SyncProjectSelection();
        editor.Focus();
    }

    /// <summary>
    /// Copies the shared editor fields into the active buffer. This must run before the active
    /// buffer changes, or before buffers are read as a set, or the buffer would keep stale text and
    /// state. Breakpoints are stored as a new array taken from the current list.
    /// </summary>
    void RememberDocument()
    {
        if (activeDocument is null)
            return;
        activeDocument.Path = path;
        activeDocument.Content = editor.Text;
        activeDocument.Caret = editor.SelectionStart;
        activeDocument.SelectionLength = editor.SelectionLength;
        activeDocument.Breakpoints = breakpoints.ToArray();
        activeDocument.FoldedHeaders = editor.FoldedHeaders;
        activeDocument.Dirty = dirty;
    }

    /// <summary>
    /// Removes and disposes the tab without activating anything. The caller must already have
    /// switched away from it. The selection is set back to the active tab because removing a page
    /// can move it.
    /// </summary>
    void RemoveDocument(DocumentBuffer document)
    {
        changingDocument = true;
        documentTabs.TabPages.Remove(document.Tab);
        document.Tab.Dispose();
        documentTabs.SelectedTab = activeDocument?.Tab;
        changingDocument = false;
    }

    /// <summary>
    /// Asks CanLeave about unsaved changes first. When it is the last tab, NewDocument is opened
    /// before removal; otherwise the left neighbour is selected, or the right one when closing the
    /// first tab. For example, closing index 3 selects index 2, and closing index 0 selects index
    /// 1.
    /// </summary>
    void CloseDocument()
    {
        var document = activeDocument;
        if (document is null || !CanLeave())
            return;
        if (documentTabs.TabCount == 1)
            NewDocument();
        else
        {
            var index = documentTabs.SelectedIndex;
            SelectDocument((DocumentBuffer)documentTabs.TabPages[index == 0 ? 1 : index - 1].Tag);
        }
        RemoveDocument(document);
    }

    /// <summary>
    /// Saves the current editor state so the active buffer's Dirty flag is current, then makes each
    /// dirty buffer active in turn so CanLeave prompts about that file. The first refusal returns
    /// false and leaves that document active. If every prompt passes, the original document is
    /// selected again.
    /// </summary>
    bool CanCloseDocuments()
    {
        RememberDocument();
        var current = activeDocument;
        foreach (var document in documentTabs.TabPages.Cast<TabPage>()
            .Select(tab => (DocumentBuffer)tab.Tag!).Where(doc => doc.Dirty).ToArray())
        {
            SelectDocument(document);
            if (!CanLeave())
                return false;
        }
        if (current is not null)
            SelectDocument(current);
        return true;
    }

    /// <summary>
    /// The folder browser starts at the project folder, or else at the current file's folder, or
    /// else at an empty path.
    /// </summary>
    void OpenProjectFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = UiLanguage.Localize("Выберите папку проекта"),
            UseDescriptionForTitle = true,
            SelectedPath = projectFolder ?? (path is null ? "" : Path.GetDirectoryName(path))!
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            SetProjectFolder(dialog.SelectedPath);
    }

    /// <summary>
    /// Opening a folder clears the entry. A saved entry file is read only when there is no
    /// manifest. Its text is resolved against the project folder and accepted only if it is an
    /// existing .ф or .бз file inside the project. File errors are shown in the output, and the
    /// tree is refreshed either way.
    /// </summary>
    void SetProjectFolder(string folder)
    {
        projectFolder = Path.GetFullPath(folder);
        projectEntry = null;
        try
        {
            var marker = Path.Combine(projectFolder, ProjectEntryFile);
            if (ProjectManifest() is null && File.Exists(marker))
            {
                var saved = Path.GetFullPath(File.ReadAllText(marker).TrimEnd('\r', '\n'), projectFolder);
                if (IsProjectSource(saved) && File.Exists(saved) && IsInsideProject(saved))
                    projectEntry = saved;
            }
        }
        catch (Exception e) when (IsFileError(e))
        {
            output.Text = e.Message;
        }
        RefreshProject();
    }

    /// <summary>
    /// Inside means below the folder, not the folder itself. With folder C:\p, "C:\p\src\a.ф" gives
    /// "src\a.ф" and passes; "C:\x" gives "..\x" and fails; "C:\p" gives "." and fails. A path on
    /// another drive comes back rooted and also fails.
    /// </summary>
    bool IsInsideProject(string name)
    {
        if (projectFolder is null)
            return false;
        var relative = Path.GetRelativePath(projectFolder, name);
        return !Path.IsPathRooted(relative) && relative != "." && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    static bool IsProjectSource(string name)
    {
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // The extension is compared in lower case, so ".Ф" and ".БЗ" also count as project
        // sources.
        return extension is ".ф" or ".бз";
    }

    /// <summary>
    /// Rebuilds the whole tree from the root, so subfolders are collapsed again and are read lazily
    /// on expand. EndUpdate is in finally so the tree redraws even if building a node throws.
    /// </summary>
    void RefreshProject()
    {
        if (projectFolder is null)
            return;
        projectTree.BeginUpdate();
        try
        {
            projectTree.Nodes.Clear();
            var root = NewProjectNode(projectFolder, true);
            projectTree.Nodes.Add(root);
            root.Expand();
            projectInfo.Text = projectEntry is null
                ? UiLanguage.Localize("Главный файл не выбран.")
                : UiLanguage.Localize("Главный файл", "Entry file") + "\n" + Path.GetRelativePath(projectFolder, projectEntry);
            SyncProjectSelection();
        }
        finally
        {
            projectTree.EndUpdate();
        }
    }

    TreeNode NewProjectNode(string name, bool isDirectory)
    {
        // A drive root such as "C:\" has no file name, so the full path is used as its title.
        var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(name));
        if (string.IsNullOrEmpty(title))
            title = name;
        // The entry file is marked by comparing full paths without regard to case.
        if (string.Equals(projectEntry, name, StringComparison.OrdinalIgnoreCase))
            title += UiLanguage.Localize(" (главный)");
        var description = isDirectory
            ? UiLanguage.Localize("Раскройте папку, чтобы увидеть её файлы.")
            : EditorHints.ForCommand(UiLanguage.Localize("Файлы проекта"));
        var node = new TreeNode(title)
        {
            Tag = new ProjectItem(name, isDirectory),
            ToolTipText = name + "\n" + description
        };
        if (isDirectory)
            node.Nodes.Add(new TreeNode());
        return node;
    }

    /// <summary>
    /// Hidden, system and reparse-point entries are skipped, and so are names starting with '.'.
    /// Ordering by "entry is not DirectoryInfo" puts false first, so folders come before files, and
    /// each group is sorted by name ignoring case.
    /// </summary>
    void PopulateDirectory(TreeNode node)
    {
        var directory = ((ProjectItem)node.Tag!).Path;
        node.Nodes.Clear();
        try
        {
            var options = new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
            };
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options)
                .Where(entry => !entry.Name.StartsWith('.'))
                .OrderBy(entry => entry is not DirectoryInfo)
                .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
                node.Nodes.Add(NewProjectNode(entry.FullName, entry is DirectoryInfo));
        }
        catch (Exception e) when (IsFileError(e))
        {
            node.Nodes.Add(UiLanguage.Localize("Не удалось прочитать папку"));
            output.Text = e.Message;
        }
    }

    /// <summary>
    /// Walks the current file's relative path one segment at a time from the root node, expanding
    /// each folder, which fills it through BeforeExpand, and matching names without regard to case.
    /// For example "src\a.ф" expands the root, finds "src", expands it and selects "a.ф". If a
    /// segment is not found, the walk stops and the selection is left as it was.
    /// </summary>
    void SyncProjectSelection()
    {
        if (path is null || projectFolder is null || !IsInsideProject(path) || projectTree.Nodes.Count == 0)
            return;
        var parts = Path.GetRelativePath(projectFolder, path)
            .Split(Path.DirectorySeparatorChar);
        var node = projectTree.Nodes[0];
        foreach (var part in parts)
        {
            node.Expand();
            var next = node.Nodes.Cast<TreeNode>().FirstOrDefault(candidate =>
                candidate.Tag is ProjectItem item && string.Equals(Path.GetFileName(item.Path), part, StringComparison.OrdinalIgnoreCase));
            if (next is null)
                return;
            node = next;
        }
        projectTree.SelectedNode = node;
        node.EnsureVisible();
    }

    void OpenProjectNode(TreeNode? node)
    {
        if (node?.Tag is not ProjectItem item || item.Directory)
            return;
        LoadPath(item.Path);
    }

    /// <summary>
    /// Without a project this only asks for a folder. The new file goes in the selected folder, or
    /// in the selected file's folder, or in the project root when nothing is selected. The
    /// overwrite prompt is off because FileMode.CreateNew refuses an existing name, and that error
    /// is shown. An empty file is created, the tree is refreshed, and the file is opened.
    /// </summary>
    void CreateProjectFile()
    {
        if (projectFolder is null)
        {
            OpenProjectFolder();
            return;
        }
        var item = projectTree.SelectedNode?.Tag as ProjectItem;
        var directory = item is { Directory: true } ? item.Path : Path.GetDirectoryName(item?.Path) ?? projectFolder;
        using var dialog = new SaveFileDialog
        {
            Title = UiLanguage.Localize("Новый файл проекта"),
            Filter = UiLanguage.Localize("Форт (*.ф)|*.ф|База (*.бз)|*.бз|Текст (*.txt)|*.txt"),
            DefaultExt = "ф",
            InitialDirectory = directory,
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        if (!IsInsideProject(dialog.FileName))
        {
            ShowError(new IOException(UiLanguage.Localize("Укажите путь внутри папки проекта.")));
            return;
        }
        try
        {
            using (File.Open(dialog.FileName, FileMode.CreateNew, FileAccess.Write))
            {
            }
            RefreshProject();
            LoadPath(dialog.FileName);
        }
        catch (Exception e) when (IsFileError(e))
        {
            ShowError(e);
        }
    }

    /// <summary>
    /// When a manifest exists, this opens the manifest instead of changing the entry. Otherwise the
    /// selected node must be a .ф or .бз file. A .ф file gets a new manifest listing it as the only
    /// source, with win64 and linux64 targets, and from then on this method and SetProjectFolder
    /// use that manifest. A .бз file is recorded in the entry file instead.
    /// </summary>
    void SetProjectEntry()
    {
        if (ProjectManifest() is string manifest)
        {
            LoadPath(manifest);
            return;
        }
        if (projectFolder is null || projectTree.SelectedNode?.Tag is not ProjectItem { Directory: false } item
            || !IsProjectSource(item.Path))
        {
            ShowError(new IOException(UiLanguage.Localize("Выберите в дереве главный файл .ф или .бз.")));
            return;
        }
        try
        {
            // Paths are stored relative to the project with forward slashes.
            var relative = Path.GetRelativePath(projectFolder, item.Path).Replace('\\', '/');
            if (Path.GetExtension(item.Path).Equals(".ф", StringComparison.OrdinalIgnoreCase))
            {
                var settings = JsonSerializer.Serialize(new
                {
                    исходники = new[] { relative },
                    цели = new
                    {
                        win64 = new { выход = "сборка/программа.exe", ядро = "встроенное" },
                        linux64 = new { выход = "сборка/программа", ядро = "встроенное" }
                    }
                }, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                SourceFiles.Save(Path.Combine(projectFolder, "форт.проект"), settings + "\n", true);
            }
            else
                SourceFiles.Save(Path.Combine(projectFolder, ProjectEntryFile), relative + "\n", true);
            projectEntry = item.Path;
            RefreshProject();
        }
        catch (Exception e) when (IsFileError(e))
        {
            ShowError(e);
        }
    }

    /// <summary>
    /// Writes only dirty buffers whose path is inside the project, converting the in-memory CRLF
    /// endings to LF on disk. The active buffer clears the shared dirty flag and updates the title,
    /// and other tabs have their caption reset to the file name. The first failed save stops the
    /// loop and returns false, and files saved before it stay saved.
    /// </summary>
    bool SaveProjectFiles()
    {
        if (projectFolder is null)
            return false;
        RememberDocument();
        try
        {
            foreach (TabPage page in documentTabs.TabPages)
            {
                var document = (DocumentBuffer)page.Tag!;
                if (!document.Dirty || document.Path is not string name || !IsInsideProject(name))
                    continue;
                SourceFiles.Save(name, document.Content.ReplaceLineEndings("\n"), true);
                document.Dirty = false;
                if (ReferenceEquals(document, activeDocument))
                {
                    dirty = false;
                    UpdateTitle();
                }
                else
                    page.Text = Path.GetFileName(name);
            }
            documentTabs.Invalidate();
            return true;
        }
        catch (Exception e) when (IsFileError(e))
        {
            ShowError(e);
            return false;
        }
    }

    /// <summary>
    /// Saves the project files before loading the entry, and succeeds only if both steps succeed.
    /// </summary>
    bool OpenProjectEntry()
    {
        if (projectEntry is { } entry && File.Exists(entry))
            return SaveProjectFiles() && LoadPath(entry);
        ShowError(new IOException(UiLanguage.Localize("Назначьте существующий главный файл .ф или .бз в дереве проекта.")));
        return false;
    }

    string? ProjectManifest()
    {
        if (projectFolder is null)
            return null;
        var manifest = Path.Combine(projectFolder, "форт.проект");
        return File.Exists(manifest) ? manifest : null;
    }

    /// <summary>
    /// Without a manifest or a native compiler, this loads the entry file and uses Build(false).
    /// Otherwise it saves the open project files and builds the manifest for buildTarget, showing
    /// compilation errors against the current path and file or Win32 errors as messages.
    /// </summary>
    async Task BuildOpenedProject()
    {
        if (ProjectManifest() is not string manifest || nativeCompiler is null)
        {
            if (OpenProjectEntry())
                Build(false);
            return;
        }
        if (!SaveProjectFiles())
            return;
        try
        {
            await nativeCompiler.BuildProject(manifest, buildTarget, CancellationToken.None, null);
            output.Text = UiLanguage.Localize("Проект собран для " + buildTarget + ".", "Project built for " + buildTarget + ".");
        }
        catch (CompilationException e)
        {
            ShowCompilationError(e, path);
        }
        catch (Exception e) when (IsFileError(e) || e is Win32Exception)
        {
            ShowError(e);
        }
    }

    /// <summary>
    /// Ignored while a run is active. A manifest is passed to RunSource; otherwise the entry file
    /// is loaded and RunSource is called with null.
    /// </summary>
    async Task RunOpenedProject()
    {
        if (activeRun is not null)
            return;
        if (ProjectManifest() is string manifest)
            await RunSource(manifest);
        else if (OpenProjectEntry())
            await RunSource(null);
    }
}
