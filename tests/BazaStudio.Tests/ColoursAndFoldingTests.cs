/*
 * Drives the Studio through reflection and the Windows Forms message loop to test code folding and
 * syntax-colour schemes. Folding is checked through the «Вид» menu and Ctrl+Alt+F on a nested
 * sample, and through FortBlockLayout.Find on small sources, each block written as header-body-end
 * zero-based lines. Colour tests walk modal dialogs with Through, whose timer answers windows by
 * title. They check that a saved, edited or opened scheme reaches the shared profile file and a
 * restarted Studio. Each colour test deletes that profile in finally so later tests start from
 * defaults. Press and Choose reproduce how Mono delivers clicks and lays out its file dialog.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Baza.Studio.Tests;

public class ColoursAndFoldingTests
{
    const string Nested = "// вложенные блоки\nметод Сумма(а: число, б: число): число\n    пер итог = 0\n    для пер i = а по б\n        если i > 2\n            итог = итог + i\n        иначе\n            итог = итог - 1\n        ;\n    ;\n    вернуть итог\n;\nметод Привет()\n    сообщить(\"Привет\")\n;\n";
    /// <summary>
    /// The one persisted scheme file under the Studio settings; tests write it and must delete it.
    /// </summary>
    static readonly string Profile = Path.Combine(Studio.Settings, "База", "схемы цветов", "текущая.форт-цвета.tsv");

    [Fact]
    public void ViewCommandsFoldTheBlockAtTheCaretAndAllBlocks()
    {
        using var studio = new Studio(Path.Combine(Studio.Folder(("вложенные.ф", Nested)), "вложенные.ф"));
        var editor = studio.Editor;
        // Start(n) is the text offset where source line n begins, read through the editor's
        // private method.
        int Start(int line) => (int)Studio.Invoke(editor.GetType(), "SourceLineStart", editor, line)!;
        // Folded header offsets are sorted so the comparison does not depend on their stored
        // order.
        int[] Folded() => [.. ((int[])Studio.Member(editor.GetType(), "FoldedHeaders", editor)!).OrderBy(start => start)];
        var view = studio.Form.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(item => item.Text == "Вид");
        var toggle = view.DropDownItems[0];
        // Opening and closing the drop-down lets the menu refresh the first item, whose text is
        // returned with a prefix when it is disabled.
        string Opened() { view.ShowDropDown(); view.HideDropDown(); return (toggle.Enabled ? "" : "недоступно: ") + toggle.Text; }

        Assert.Equal("недоступно: Свернуть блок", Opened());   // the comment line is in no block
        editor.Select(Start(5), 0);                                // inside «если», inside «для»
        Assert.Equal("Свернуть блок", Opened());
        toggle.PerformClick();
        Assert.Equal([Start(4)], Folded());
        Assert.Equal("Развернуть блок", Opened());                 // the caret left the hidden body for the header
        editor.Focus();
        Studio.Pump();
        Studio.Invoke(typeof(StudioForm), "ProcessCmdKey", studio.Form, new Message(), Keys.Control | Keys.Alt | Keys.F);
        Assert.Empty(Folded());
        // Item 1 folds every block, the four headers 1, 3, 4 and 12, and item 2 unfolds them all.
        view.DropDownItems[1].PerformClick();
        Assert.Equal([Start(1), Start(3), Start(4), Start(12)], Folded());
        view.DropDownItems[2].PerformClick();
        Assert.Empty(Folded());
    }

    [Theory]
    [InlineData(null, "")]
    // A bad value stops the reading; the lines before it are already taken.
    [InlineData("1E90FF", "Файл схемы повреждён.")]
    public void SchemeSavedChangedAndReopenedIsAppliedAndKeptAfterRestart(string? comment, string error)
    {
        var scheme = Path.Combine(Studio.Folder(), "моя.форт-цвета.tsv");
        var seen = "";
        try
        {
            // Dialog walk: save the scheme, edit the saved file on disk while the dialog stays
            // open, open it back, turn colouring off and apply.
            using (var studio = new Studio())
                Through(() => studio.Call("EditSyntaxColors"),
                    ("Цвета синтаксиса «Форта»", dialog => Click(dialog, "Сохранить схему…")),
                    ("Сохранить схему цветов", files => Choose(files, scheme, "Save")),
                    ("Цвета синтаксиса «Форта»", dialog =>
                    {
                        // Keyword is set to #1E90FF; in the error case the comment colour lacks
                        // '#', which makes the file damaged.
                        var text = Regex.Replace(File.ReadAllText(scheme), "^keyword\t.*$", "keyword\t#1E90FF", RegexOptions.Multiline);
                        if (comment is not null) text = Regex.Replace(text, "^comment\t.*$", "comment\t" + comment, RegexOptions.Multiline);
                        File.WriteAllText(scheme, text);
                        // Opening's exception message, or "" when none, is kept for the assertion
                        // after the walk.
                        seen = Record.Exception(() => Click(dialog, "Открыть схему…"))?.Message ?? "";
                    }),
                    ("Открыть схему цветов синтаксиса", files => Choose(files, scheme, "Open")),
                    ("Цвета синтаксиса «Форта»", dialog =>
                    {
                        // Unchecking the dialog's one check box is what writes "enabled\t0" to the
                        // profile.
                        Controls(dialog).OfType<CheckBox>().Single().Checked = false;
                        Click(dialog, "Применить");
                    }));
            Assert.Equal(error, seen);
            Assert.Contains("enabled\t0", File.ReadAllLines(Profile));
            Assert.Contains("keyword\t#1E90FF", File.ReadAllLines(Profile));
            using var restarted = new Studio();
            // A fresh Studio reads the profile at start, so the settings survive a restart.
            Assert.False(restarted.Get<bool>("syntaxEnabled"));
            // #1E90FF is red 30, green 144, blue 255.
            Assert.Equal(Color.FromArgb(255, 30, 144, 255), restarted.Get<Dictionary<string, Color>>("syntaxOverrides")["keyword"]);
        }
        finally { File.Delete(Profile); }
    }

    [Fact]
    public void ColoursReachTheEditorAfterALoadAndAfterApply()
    {
        var folder = Studio.Folder(("к.ф", "пер а = 1\n"), ("синяя.форт-цвета.tsv", "keyword\t#1E90FF\n"));
        try
        {
            using var studio = new Studio(Path.Combine(folder, "к.ф"));
            // Keyword sleeps and pumps messages so pending colouring is applied, then reads the
            // colour at offset 1, inside «пер».
            int Keyword() { Thread.Sleep(400); Studio.Pump(); studio.Editor.Select(1, 1); return studio.Editor.SelectionColor.ToArgb(); }
            // Before any scheme is opened, the keyword has the effective colour for no scheme.
            Assert.Equal(((Dictionary<string, Color>)studio.Call("EffectiveSyntaxColors", (object?)null)!)["keyword"].ToArgb(), Keyword());
            Through(() => studio.Call("EditSyntaxColors"),
                ("Цвета синтаксиса «Форта»", dialog => Click(dialog, "Открыть схему…")),
                ("Открыть схему цветов синтаксиса", files => Choose(files, Path.Combine(folder, "синяя.форт-цвета.tsv"), "Open")),
                ("Цвета синтаксиса «Форта»", dialog => Click(dialog, "Применить")));
            Assert.Equal(Color.FromArgb(30, 144, 255).ToArgb(), Keyword());
        }
        finally { File.Delete(Profile); }
    }

    /// <summary>
    /// Started as Program.Main starts it: the mouse over the designer's empty «Код событий» box, and a
    /// damaged scheme opened by a click delivered as Mono's message loop delivers it, leave the Studio
    /// running; the scheme's message is shown.
    /// </summary>
    [Fact]
    public void HoverOverAnEmptyBoxAndADamagedSchemeLeaveTheStudioRunning()
    {
        // «синий» is not a hex colour, so this scheme is damaged.
        var scheme = Path.Combine(Studio.Folder(("плохая.форт-цвета.tsv", "keyword\tсиний\n")), "плохая.форт-цвета.tsv");
        var (shown, running) = ("", false);
        using var start = new System.Windows.Forms.Timer { Interval = 100 };
        // What fails here is thrown out of the tick, and Mono passes it on out of Main.
        start.Tick += (_, _) =>
        {
            start.Stop();
            // The only StudioForm is the one Main created.
            var studio = Application.OpenForms.OfType<StudioForm>().Single();
            Through(() =>
                {
                    // Opens the designer, shows its «Код событий» tab and moves the mouse over its
                    // empty box through the protected OnMouseMove.
                    Studio.Invoke(typeof(StudioForm), "OpenDesigner", studio, (object?)null);
                    using var designer = (FormDesigner)Studio.Member(typeof(StudioForm), "formDesigner", studio)!;
                    ((TabControl)Studio.Member(typeof(FormDesigner), "tabs", designer)!).SelectedIndex = 1;   // Код событий
                    Studio.Invoke(typeof(Control), "OnMouseMove", Studio.Member(typeof(FormDesigner), "code", designer), new MouseEventArgs(MouseButtons.None, 0, 20, 20, 0));
                    Studio.Invoke(typeof(StudioForm), "EditSyntaxColors", studio);
                },
                ("Цвета синтаксиса «Форта»", dialog => Press(Controls(dialog).OfType<Button>().Single(button => button.Text == "Открыть схему…"))),
                ("Открыть схему цветов синтаксиса", files => Choose(files, scheme, "Open")),
                ("Mono", error => { shown = string.Join("\n", Controls(error).Select(control => control.Text)); error.DialogResult = DialogResult.Ignore; }),
                ("Цвета синтаксиса «Форта»", dialog => dialog.Close()));
            // Liveness is read before disposing; disposing the form ends Main's loop.
            running = !studio.IsDisposed;
            studio.Dispose();
        };
        start.Start();
        // Main blocks in its message loop until the tick disposes the form.
        Studio.Invoke(typeof(Program), "Main", null, new object[] { Array.Empty<string>() });
        Assert.Contains("Файл схемы повреждён.", shown);
        Assert.True(running);
    }

    [Fact]
    public void DamagedProfileLeavesColouringOnWithTheThemeColours()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Profile)!);
        // The header line is kept and the keyword value is bad, so the whole profile is dropped:
        // colouring stays on and no override remains.
        File.WriteAllText(Profile, "Форт-цвета\t1\nkeyword\tсиний\n");
        try
        {
            using var studio = new Studio();
            Assert.True(studio.Get<bool>("syntaxEnabled"));
            Assert.Empty(studio.Get<Dictionary<string, Color>>("syntaxOverrides"));
        }
        finally { File.Delete(Profile); }
    }

    [Theory]
    [InlineData(Nested, "1-2-11 3-4-9 4-5-8 12-13-14")]
    [InlineData("метод А()\n    если б\n        в\n    ;\n", "1-2-3")]               // the unclosed method folds nothing
    [InlineData("если а {\n    б\n} иначе {\n    в\n}\n", "0-1-1 2-3-4")]        // «} иначе {» stays visible
    [InlineData("если а { б }\nв\n", "")]                                         // no body line
    [InlineData("// а\n// б\n// в\nметод Г()\n    д\n;\n", "0-1-2 3-4-5")]        // comments before a method
    [InlineData("если а\n  и б\n    в\n;\n", "0-2-3")]                            // a header continued by «и»
    public void FindsNestedAndUnclosedBlocks(string source, string expected)
    {
        // Find takes the source and its line start offsets.
        var blocks = FortBlockLayout.Find(source, FortBlockLayout.LineStarts(source));
        Assert.Equal(expected, string.Join(" ", blocks.Select(block => $"{block.HeaderLine}-{block.BodyLine}-{block.EndLine}")));
    }

    /// <summary>
    /// Calls open, which shows a modal window. Each step acts on the window of its title once that
    /// window is on top, through the message loop so that it may open another; a window that no
    /// step expects is cancelled after five seconds.
    /// </summary>
    internal static void Through(Action open, params (string Title, Action<Form> Act)[] steps)
    {
        // The Studio's static «answering» flag is set only while open runs and is cleared even if
        // it throws.
        var answering = typeof(Studio).GetField("answering", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (next, ticks) = (0, 0);
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The top window is the last open form shown modally; with none, the tick does
            // nothing.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal) is not { } top) return;
            if (next < steps.Length && top.Text == steps[next].Title)
            {
                var act = steps[next++].Act;
                ticks = 0;
                // BeginInvoke runs the step after the tick returns, so a step may itself open a
                // modal window that later ticks answer.
                top.BeginInvoke(new Action(() => act(top)));
            }
            else if (++ticks > 50) top.DialogResult = DialogResult.Cancel;
        };
        answering.SetValue(null, true);
        timer.Start();
        try { open(); }
        finally { answering.SetValue(null, false); }
        // Every step must have been reached, not only the first few.
        Assert.Equal(steps.Length, next);
    }

    /// <summary>
    /// Depth-first, each child before its own descendants.
    /// </summary>
    static IEnumerable<Control> Controls(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));

    static void Click(Form dialog, string text) => Controls(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();

    /// <summary>A left click as Mono's message loop delivers it: through NativeWindow.WndProc, which hands an exception to Application.OnThreadException.</summary>
    static void Press(Button button)
    {
        var deliver = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Down with button flag 1, then up with 0; 0x00050005 packs x = 5 in the low word and y =
        // 5 in the high word.
        foreach (var (message, keys) in new[] { (0x0201, 1), (0x0202, 0) })   // WM_LBUTTONDOWN, WM_LBUTTONUP
            deliver.Invoke(null, [button.Handle, Enum.ToObject(deliver.GetParameters()[1].ParameterType, message), (IntPtr)keys, (IntPtr)0x00050005]);
    }

    /// <summary>Mono's file dialog: the file name box is its second plain combo box.</summary>
    internal static void Choose(Form files, string path, string button)
    {
        // Exact type matching skips combo boxes of derived types.
        Controls(files).Where(control => control.GetType() == typeof(ComboBox)).ElementAt(1).Text = path;
        Click(files, button);
    }
}
