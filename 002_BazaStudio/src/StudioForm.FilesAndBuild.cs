/*
 * Handles the editor's file, build and run commands: opening, saving and closing documents,
 * compiling to a stored artifact, running or debugging programs, exporting output and making
 * protected project packages. It also keeps breakpoints in step with edits and paints the
 * line-number margin. These methods share the active document's state (path, dirty, editor text),
 * the last built artifact, the breakpoint table keyed by line-start character index, and the
 * output pane. Building sets the artifact and enables export, while renaming or rebuilding clears
 * it. Only one program run is allowed at a time, and it is tracked by activeRun.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Baza.Studio;

internal sealed partial class StudioForm : Form
{
    /// <summary>
    /// Breakpoints are keyed by the character index of their line start, so each edit must move
    /// them. The method finds the longest common prefix and suffix of the old and new text, which
    /// brackets the changed span. Example: old "ab\ncd" with a breakpoint at 3, and new "xab\ncd":
    /// the prefix is 0, the suffix walk stops at oldEnd 0 and newEnd 1, and the breakpoint shifts
    /// by one to 4, the start of "cd".
    /// </summary>
    private void TrackBreakpoints()
    {
        if (breakpoints.Count == 0)
            return;
        var source = editor.Text;
        if (previousSource != source)
        {
            var prefix = 0;
            while (prefix < previousSource.Length && prefix < source.Length && previousSource[prefix] == source[prefix])
                prefix++;
            var oldEnd = previousSource.Length;
            var newEnd = source.Length;
            // The suffix walk may not cross the prefix, so the old span [prefix, oldEnd) and the
            // new span [prefix, newEnd) never overlap the shared parts.
            while (oldEnd > prefix && newEnd > prefix && previousSource[oldEnd - 1] == source[newEnd - 1])
            {
                oldEnd--;
                newEnd--;
            }
            // The entries are copied before the table is cleared because the table is rebuilt with
            // the moved keys.
            var moved = breakpoints.ToArray();
            breakpoints.Clear();
            foreach (var (position, state) in moved)
            {
                // A position after the changed span shifts by the length difference. A position
                // inside it falls to the start of the change.
                var actual = position;
                if (actual >= oldEnd)
                    actual += newEnd - oldEnd;
                else if (actual >= prefix)
                    actual = prefix;
                var line = editor.SourceLineFromCharIndex(actual);
                var start = editor.SourceLineStart(line);
                // A breakpoint whose line has no valid start is dropped. If two breakpoints land
                // on the same line, TryAdd keeps the first one.
                if (start >= 0)
                    breakpoints.TryAdd(start, state);
            }
            breakpointMargin.Invalidate();
        }
        previousSource = source;
    }

    private void ResizeLineMargin()
    {
        // The margin fits the widest line number, with at least three digits. For example, 1234
        // lines are measured as "0000". It then adds 17 pixels and the fold column.
        var digits = Math.Max(3, editor.SourceLineCount.ToString().Length);
        var text = new string('0', digits);
        breakpointMargin.Width = TextRenderer.MeasureText(text, editor.Font).Width + 17 + FoldWidth;
        breakpointMargin.Invalidate();
    }

    /// <summary>
    /// Draws rows from the line at the editor's top-left corner and steps with
    /// NextVisibleSourceLine so folded lines are skipped. It stops at the first row below the
    /// client area.
    /// </summary>
    private void PaintLineMargin(object? sender, PaintEventArgs args)
    {
        using var marker = new SolidBrush(Color.FromArgb(185, 52, 43));
        using var outline = new Pen(marker);
        var first = editor.GetCharIndexFromPosition(Point.Empty);
        var firstLine = editor.SourceLineFromCharIndex(first);
        var previousTop = -editor.Font.Height;
        for (var line = firstLine; line < editor.SourceLineCount; line = editor.NextVisibleSourceLine(line))
        {
            var start = editor.SourceLineStart(line);
            // A line that starts at the very end of the text is placed one font height below the
            // previous row instead of asking the editor for its position. previousTop starts one
            // row above zero, so such a row at the top lands at 0.
            var top = start == editor.TextLength
                ? previousTop + editor.Font.Height
                : editor.GetPositionFromCharIndex(start).Y;
            previousTop = top;
            if (top >= editor.ClientSize.Height)
                return;
            // The text box starts after the fold column and the 12-pixel breakpoint column. Its
            // width is the measured digit width, which leaves 5 pixels of right padding.
            var bounds = new Rectangle(12 + FoldWidth, top, breakpointMargin.Width - 17 - FoldWidth, editor.Font.Height);
            var color = breakpointMargin.ForeColor;
            if (line == hoveredBlockLine)
            {
                using var hover = new SolidBrush(StudioTheme.Current.Selection);
                args.Graphics.FillRectangle(hover, bounds);
                color = StudioTheme.Current.SelectionText;
            }
            TextRenderer.DrawText(args.Graphics, (line + 1).ToString(), editor.Font, bounds, color, TextFormatFlags.Right | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            if (FoldWidth != 0 && editor.BlockAtHeader(line) is { } block)
                DrawFoldMarker(args.Graphics, block, top, breakpointMargin.ForeColor);
            if (breakpoints.TryGetValue(start, out var breakpoint))
            {
                // The 8-pixel circle is centred on the row. Math.Max keeps it from rising above
                // the row when the font is shorter than 8 pixels.
                var circle = new Rectangle(3, top + Math.Max(0, (editor.Font.Height - 8) / 2), 8, 8);
                if (breakpoint.Enabled)
                    args.Graphics.FillEllipse(marker, circle);
                else
                    args.Graphics.DrawEllipse(outline, circle);
            }
        }
    }

    /// <summary>
    /// Drops the last build and disables export. Output is cleared only when no program is running,
    /// so a live run's output is kept.
    /// </summary>
    private void InvalidateArtifact()
    {
        artifact = null;
        export.Enabled = false;
        if (activeRun is null)
            output.Clear();
    }

    /// <summary>
    /// Returns whether the current document may be closed or replaced. Yes proceeds only if the
    /// save succeeds, and Cancel or dismissing the box returns false.
    /// </summary>
    private bool CanLeave()
    {
        if (!dirty)
            return true;
        var name = path is null ? UnsavedName : Path.GetFileName(path);
        return StudioMessage.Show(this, UiLanguage.Localize("Сохранить изменения в файле «" + name + "»?", "Save changes to " + name + "?"), UiLanguage.Localize("База"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) switch
        {
            DialogResult.Yes => SaveDocument(),
            DialogResult.No => true,
            _ => false,
        };
    }

    private void NewDocument() => AddDocument(null, "", true);

    private void OpenDocument()
    {
        using var dialog = new OpenFileDialog { Filter = SourceFilter, CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            LoadPath(dialog.FileName);
    }

    /// <summary>
    /// Form files go to the designer. Other paths are made absolute and matched case-insensitively
    /// against open tabs, so a file is never opened twice. Returns false only when a file error was
    /// shown.
    /// </summary>
    private bool LoadPath(string name)
    {
        if (Path.GetExtension(name).Equals(".форма", StringComparison.OrdinalIgnoreCase))
        {
            OpenDesigner(name);
            return true;
        }
        try
        {
            name = Path.GetFullPath(name);
            if (documentTabs.TabPages.Cast<TabPage>().Select(static tab => (DocumentBuffer)tab.Tag!)
                .FirstOrDefault(document => string.Equals(document.Path, name, StringComparison.OrdinalIgnoreCase)) is { } opened)
            {
                SelectDocument(opened);
                return true;
            }
            var source = SourceFiles.Read(name);
            // A NUL character is taken as a sign of non-text input, and the file is rejected.
            if (source.Text.Contains('\0'))
                throw new IOException(UiLanguage.Localize("Ожидается текстовый исходник в UTF-8"));
            // A lone untitled, unmodified tab is replaced by the opened file. Its state is read
            // before the new tab is added.
            var replacing = documentTabs.TabCount == 1 && path is null && !dirty ? activeDocument : null;
            AddDocument(name, source.Text, true);
            if (replacing != null)
                RemoveDocument(replacing);
            // The first file opened without a project sets the project folder to that file's
            // directory.
            if (projectFolder == null)
                SetProjectFolder(Path.GetDirectoryName(name));
            SyncProjectSelection();
            return true;
        }
        catch (Exception error) when (IsFileError(error))
        {
            ShowError(error);
            return false;
        }
    }

    private void OpenDesigner(string? filename = null)
    {
        // One designer window is reused. A new one is made only if there is none or it has been
        // closed.
        if (formDesigner is null || formDesigner.IsDisposed)
        {
            formDesigner = new FormDesigner(nativeCompiler?.Forms);
            formDesigner.Show(this);
        }
        else
            formDesigner.Activate();
        if (filename is not null)
            formDesigner.OpenProject(filename);
    }

    private bool SaveDocument()
    {
        var target = path;
        if (target is null)
        {
            // Untitled documents ask for a target. The default extension and filter entry follow
            // the document kind: entry 1 for Fort and entry 2 for Baza.
            using var dialog = new SaveFileDialog { Filter = UiLanguage.Localize("Форт (*.ф)|*.ф|База (*.бз)|*.бз"), DefaultExt = IsFortDocument ? "ф" : "бз", FilterIndex = IsFortDocument ? 1 : 2 };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return false;
            target = dialog.FileName;
        }
        try
        {
            // Line endings are written as "\n" whatever the editor holds.
            SourceFiles.Save(target, editor.Text.ReplaceLineEndings("\n"), true);
            // Renaming is detected before path is updated. A renamed document's artifact was built
            // under the old name, so it is discarded.
            var renamed = path != target;
            var wasFortDocument = IsFortDocument;
            if (renamed)
                InvalidateArtifact();
            path = Path.GetFullPath(target);
            // A change of extension can switch the document between Fort and Baza. Folds are then
            // reset and the margin is resized for the new kind.
            if (wasFortDocument != IsFortDocument)
            {
                editor.LoadFolds(IsFortDocument, []);
                ResizeLineMargin();
            }
            dirty = false;
            RememberDocument();
            UpdateTitle();
            if (projectFolder == null)
                SetProjectFolder(Path.GetDirectoryName(path));
            else if (renamed)
                RefreshProject();
            return true;
        }
        catch (Exception error) when (IsFileError(error))
        {
            ShowError(error);
            return false;
        }
    }

    /// <summary>
    /// With inspect set, it shows a compiler report or listing. For non-Fort sources this is
    /// limited to the selected lines. Otherwise it shows the artifact's size and a hex dump.
    /// Compilation errors move the caret to their source location.
    /// </summary>
    private void Build(bool inspect = false)
    {
        InvalidateArtifact();
        var fortFile = string.Equals(Path.GetExtension(path), ".ф", StringComparison.OrdinalIgnoreCase);
        var target = buildTarget;
        var name = path ?? UnsavedName;
        try
        {
            // Editor lines are zero-based and compiler lines one-based, hence the +1.
            var first = editor.SourceLineFromCharIndex(editor.SelectionStart) + 1;
            // Subtracting one keeps a selection that ends just after a newline from taking in the
            // next line. An empty selection gives first == last. SelectedText measures it, since Mono's
            // SelectionLength counts more than one character per line break.
            var last = editor.SourceLineFromCharIndex(editor.SelectionStart + Math.Max(0, editor.SelectedText.Length - 1)) + 1;
            if (nativeCompiler is not null)
            {
                (artifact, var report) = nativeCompiler.Compile(new Source(name, editor.Text), target, inspect, fortFile ? null : (first, last));
                if (inspect)
                {
                    output.Text = report.ReplaceLineEndings("\r\n");
                    export.Enabled = true;
                    return;
                }
            }
            else
            {
                var options = new BuildOptions(target) { ReadFortImport = SourceFiles.ReadFortImport };
                var sources = new[] { new Source(name, editor.Text) };
                if (inspect)
                {
                    var result = Compiler.CompileWithListing(sources, options);
                    artifact = result.Image;
                    var listing = result.Listing;
                    output.Text = Listing.Format(fortFile ? listing : listing.Where(row => row.Source == name && row.Line >= first && row.Line <= last), target).ReplaceLineEndings("\r\n");
                    export.Enabled = true;
                    return;
                }
                // The listing in the inspect branch is filtered to rows from this source within
                // first..last, except for Fort files.
                artifact = Compiler.Compile(sources, options);
            }
            export.Enabled = true;
            var summary = new StringBuilder(UiLanguage.Localize($"{target} · {artifact.Length} байт\r\n\r\n", $"{target} · {artifact.Length} bytes\r\n\r\n"));
            // The dump covers at most 1024 bytes, 16 per row. For example, a 40-byte artifact
            // gives rows at 00000000, 00000010 and 00000020 holding 16, 16 and 8 bytes.
            var head = Math.Min(artifact.Length, 1024);
            for (var offset = 0; offset < head; offset += 16)
            {
                summary.Append($"{offset:X8}   ");
                foreach (var value in artifact.AsSpan(offset, Math.Min(16, head - offset)))
                    summary.Append($"{value:X2} ");
                summary.AppendLine();
            }
            output.Text = summary.ToString();
        }
        catch (CompilationException error)
        {
            ShowCompilationError(error, name);
        }
        catch (Exception error) when (IsFileError(error) || error is System.ComponentModel.Win32Exception)
        {
            output.Text = error.Message;
        }
    }

    /// <summary>
    /// Does nothing without the native compiler or while a run is active. Files inside the project
    /// run through the project manifest, after every project file is saved.
    /// </summary>
    private async Task RunSource(string? manifest = null)
    {
        if (nativeCompiler is null || activeRun is not null)
            return;
        if (manifest == null && path is not null && IsInsideProject(path))
            manifest = ProjectManifest();
        if (manifest != null && !SaveProjectFiles())
            return;
        // A single saved file must be Baza (.бз) or Fort. Untitled text is run as is.
        if (manifest == null && path is not null && !IsFortDocument && !Path.GetExtension(path).Equals(".бз", StringComparison.OrdinalIgnoreCase))
        {
            output.Text = UiLanguage.Localize("Откройте исходник с расширением .бз или .ф.");
            return;
        }
        // The path and text are kept so a later compile error is mapped to the editor only if the
        // same document is still open with unchanged text.
        var originalPath = path;
        var source = new Source(path ?? UnsavedName, editor.Text);
        var cancellation = new CancellationTokenSource();
        try
        {
            activeRun = cancellation;
            run.Enabled = false;
            stop.Enabled = true;
            output.Text = UiLanguage.Localize("Выполнение " + Path.GetFileName(manifest ?? source.Name) + "…\r\n\r\n", "Running " + Path.GetFileName(manifest ?? source.Name) + "…\r\n\r\n");
            try
            {
                var exitCode = manifest is null
                    ? await nativeCompiler.RunSource(source, AppendProgramOutput, cancellation.Token)
                    : await nativeCompiler.RunProject(manifest, AppendProgramOutput, cancellation.Token);
                AppendProgramOutput(UiLanguage.Localize($"\r\nКод завершения: {exitCode}\r\n", $"\r\nExit code: {exitCode}\r\n"));
            }
            catch (OperationCanceledException)
            {
                AppendProgramOutput(UiLanguage.Localize("\r\nВыполнение остановлено.\r\n"));
            }
            catch (CompilationException error)
            {
                ShowCompilationError(error, path == originalPath && editor.Text == source.Text ? source.Name : null);
            }
            catch (Exception error) when (IsFileError(error) || error is System.ComponentModel.Win32Exception)
            {
                AppendProgramOutput(error.Message + "\r\n");
            }
            finally
            {
                activeRun = null;
                run.Enabled = true;
                stop.Enabled = false;
                if (closeAfterRun)
                    Close();
            }
        }
        finally
        {
            // The token source is disposed only after activeRun has been cleared.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Keeps the output near 200,000 characters by deleting the oldest text first. For example,
    /// with 199,990 characters and a 20-character chunk, the overflow is 10, so the first 10
    /// characters are removed.
    /// </summary>
    private void AppendProgramOutput(string text)
    {
        var overflow = output.TextLength + text.Length - 200_000;
        if (overflow > 0)
        {
            output.Select(0, overflow);
            output.SelectedText = "";
        }
        output.AppendText(text);
    }

    /// <summary>
    /// A null name means the error location can't be trusted, so only the message is shown.
    /// </summary>
    private void ShowCompilationError(CompilationException error, string? name)
    {
        output.Text = error.Message;
        if (name is null || error.Line <= 0 || error.SourceName is not { } diagnosticName)
            return;
        if (!string.Equals(diagnosticName, name, StringComparison.OrdinalIgnoreCase))
        {
            // An error in another file is followed only if that file is a fully qualified,
            // existing Baza or Fort file that loads. The message is then written again so it stays
            // in the output pane.
            if (!Path.IsPathFullyQualified(diagnosticName)
                || !Path.GetExtension(diagnosticName).Equals(".бз", StringComparison.OrdinalIgnoreCase)
                && !Path.GetExtension(diagnosticName).Equals(".ф", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(diagnosticName)
                || !LoadPath(diagnosticName))
                return;
            output.Text = error.Message;
        }
        var lineStart = editor.SourceLineStart(error.Line - 1);
        if (lineStart < 0)
            return;
        editor.RevealLine(error.Line - 1);
        editor.Focus();
        var lineLength = editor.SourceLineEnd(error.Line - 1) - lineStart;
        // Column is one-based. If it lies past the line's end, the caret goes to the line end with
        // nothing selected. For example, a 5-character line with column 9 gives offset 5 and
        // length 0. With no column, the whole line is selected.
        if (error.Column > 0)
            editor.Select(lineStart + Math.Min(error.Column - 1, lineLength), error.Column <= lineLength ? 1 : 0);
        else
            editor.Select(lineStart, lineLength);
        editor.ScrollToCaret();
    }

    private void DebugLine()
    {
        if (nativeCompiler is null)
            return;
        var line = editor.SourceLineFromCharIndex(editor.SelectionStart) + 1;
        // The debugger receives the file path, so unsaved changes must be saved first.
        if (dirty || path is null)
        {
            if (!SaveDocument())
                return;
        }
        try
        {
            // Without breakpoints, it debugs the caret line with no condition. Otherwise it sends
            // each enabled breakpoint as a one-based line with its condition. If every breakpoint
            // is disabled, the array is empty.
            var lines = breakpoints.Count == 0
                ? new[] { (line, (string?)null) }
                : breakpoints.Where(static entry => entry.Value.Enabled).Select(entry => (editor.SourceLineFromCharIndex(entry.Key) + 1, entry.Value.Condition)).ToArray();
            nativeCompiler.Debug(path!, lines);
        }
        catch (Exception error) when (IsFileError(error) || error is System.ComponentModel.Win32Exception)
        {
            output.Text = error.Message;
        }
    }

    private void Export()
    {
        if (artifact is null)
            return;
        var target = buildTarget;
        // Examples: "win32-obj" gives "obj", another target ending in "-obj" gives "o", and an
        // unlisted target gives "bin".
        var extension = target switch
        {
            "win64" => "exe",
            "linux64" => "elf",
            "win64-obj" or "win32-obj" => "obj",
            _ when target.EndsWith("-obj", StringComparison.Ordinal) => "o",
            _ => "bin",
        };
        using var dialog = new SaveFileDialog { Filter = UiLanguage.Localize("Результат (*." + extension + ")|*." + extension, "Build output (*." + extension + ")|*." + extension), DefaultExt = extension };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            SourceFiles.WriteArtifact(dialog.FileName, target, artifact, true);
            output.Text = UiLanguage.Localize("Записано " + dialog.FileName, "Saved " + dialog.FileName);
        }
        catch (Exception error) when (IsFileError(error))
        {
            ShowError(error);
        }
    }

    /// <summary>
    /// Reads an embedded UTF-8 resource and converts it to CRLF line endings for display.
    /// </summary>
    private static string ReadHelp(string resource)
    {
        using var help = typeof(StudioForm).Assembly.GetManifestResourceStream(resource)!;
        using var text = new StreamReader(help, Encoding.UTF8);
        return text.ReadToEnd().ReplaceLineEndings("\r\n");
    }

    /// <summary>
    /// ArgumentException is included so invalid path strings are reported like other file errors.
    /// </summary>
    private static bool IsFileError(Exception error)
        => error is IOException or UnauthorizedAccessException or CompilationException or ArgumentException;

    private void ShowError(Exception error)
    {
        StudioMessage.Show(this, error.Message, UiLanguage.Localize("База"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Releases the form's own fonts, icons and hints only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing)
            return;
        hints.Dispose();
        codeFont.Dispose();
        bazaIcon.Dispose();
        fortIcon.Dispose();
    }

    /// <summary>
    /// Runs the migration tool from the application folder on the chosen folder. The tool prints
    /// the new project folder on stdout and any error on stderr. The flag blocks a second import
    /// while one is running.
    /// </summary>
    private async Task ImportProject()
    {
        if (importingProject)
            return;
        using var picker = new FolderBrowserDialog
        {
            Description = UiLanguage.Localize("Выберите папку исходного проекта", "Select the source project folder"),
            UseDescriptionForTitle = true,
            SelectedPath = projectFolder ?? ""
        };
        if (picker.ShowDialog(this) != DialogResult.OK)
            return;
        var tool = Path.Combine(AppContext.BaseDirectory, "baza-защита.exe");
        importingProject = true;
        try
        {
            var start = new ProcessStartInfo(tool)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // The tool gets the interface language through an environment variable.
            start.Environment["BAZA_LANG"] = UiLanguage.Code;
            start.ArgumentList.Add("перенести");
            start.ArgumentList.Add(picker.SelectedPath);
            using var process = Process.Start(start.WithArgumentList())
                ?? throw new IOException(UiLanguage.Localize("Не удалось запустить перенос.", "Could not start the project import."));
            // Both streams are read at once before waiting, so a full pipe can't block the child
            // process.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var folder = (await stdout).TrimEnd('\r', '\n');
            var message = (await stderr).TrimEnd('\r', '\n');
            // The form may have been closed while waiting, so nothing further is done then.
            if (IsDisposed)
                return;
            if (process.ExitCode != 0)
                throw new IOException(message.Length > 0 ? message : UiLanguage.Localize("Перенос завершился с ошибкой.", "The project import failed."));
            SetProjectFolder(folder);
            // The migrated project opens at its main form if one exists, and otherwise at its main
            // Fort file.
            var entry = Path.Combine(folder, "главная.форма");
            if (LoadPath(File.Exists(entry) ? entry : Path.Combine(folder, "главный.ф")))
                output.Text = UiLanguage.Localize("Перенесённый проект создан в " + folder + ". Отчёт — ПЕРЕНОС.md.", "Project migrated to " + folder + ". See ПЕРЕНОС.md for details.");
        }
        catch (Exception error) when (IsFileError(error) || error is System.ComponentModel.Win32Exception)
        {
            if (!IsDisposed)
                ShowError(error);
        }
        finally
        {
            importingProject = false;
        }
    }

    private static string ProtectedPackageFilter =>
        UiLanguage.Localize("Защищённый проект (*.бпроект)|*.бпроект");

    private static string ProtectedKeyFilter =>
        UiLanguage.Localize("Ключ проекта (*.бключ)|*.бключ|Все файлы (*.*)|*.*");

    private void CreateProtectedKey()
    {
        using var dialog = new SaveFileDialog { Filter = ProtectedKeyFilter, DefaultExt = "бключ" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            ProtectedProject.GenerateKey(dialog.FileName);
            output.Text = UiLanguage.Localize("Файл ключа создан. Храните его отдельно от проекта.");
        }
        catch (Exception error) when (IsFileError(error) || error is CryptographicException)
        {
            ShowError(error);
        }
    }

    /// <summary>
    /// Packs a folder into a protected project. If the folder is the open project, its files are
    /// saved first.
    /// </summary>
    private void CreateProtectedProject()
    {
        using var picker = new FolderBrowserDialog { Description = UiLanguage.Localize("Каталог с файлом форт.проект") };
        if (picker.ShowDialog(this) != DialogResult.OK)
            return;
        if (string.Equals(picker.SelectedPath, projectFolder, StringComparison.OrdinalIgnoreCase) && !SaveProjectFiles())
            return;
        using var dialog = new SaveFileDialog { Filter = ProtectedPackageFilter, DefaultExt = "бпроект" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // A null result means the key prompt was cancelled.
            if (AskProtectedKey(true, picker.SelectedPath) is not var (key, kind))
                return;
            try { ProtectedProject.Create(picker.SelectedPath, dialog.FileName, key, kind); }
            finally { CryptographicOperations.ZeroMemory(key); }
            output.Text = UiLanguage.Localize("Защищённый проект записан в " + dialog.FileName, "Protected project saved to " + dialog.FileName + ".");
        }
        catch (Exception error) when (IsFileError(error) || error is CryptographicException)
        {
            ShowError(error);
        }
    }
}
