/*
 * Exercises building, exporting, running, stopping, debugging, completion, import and
 * protected-project builds by calling the Studio's private members through its test wrapper, with
 * the native compiler's tools taken from a given folder. Native creates each Studio with a
 * NativeStudioCompiler and an optional start file or folder. Saved writes one source file into a
 * fresh folder. Studio tasks run in the background, so Until keeps the UI loop pumping until a
 * condition holds or 60 seconds pass. Wait then rethrows any failure of the task. Run starts a
 * produced program and returns its standard output for comparison.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Baza.Studio.Tests;

/// <summary>
/// The Сборка and Отладка menus, the compiler version, completion, the import and the protected
/// project's build, through the Studio's own members with the tools its build places beside it.
/// </summary>
public class MenuTests
{
    /// <summary>
    /// Prints Привет and then Сумма(2, 3), so a correct build prints "Привет\n5\n".
    /// </summary>
    const string Hello = "метод Сумма(а: число, б: число): число\n    вернуть а + б\n;\nсообщить(\"Привет\")\nсообщить(Сумма(2, 3))\n";
    /// <summary>
    /// Adds 40 to 2 in eax; the run test pairs this program with exit code 42.
    /// </summary>
    const string Baza = "код\nbaza:\n    eax <- 2\n    r10d <- 40\n    eax += r10d\n    возврат\n";
    /// <summary>
    /// One source, главный.ф, and a linux64 target whose output path сборка/программа is where the
    /// project tests later run the program.
    /// </summary>
    const string Manifest = "{ \"исходники\": [\"главный.ф\"], \"цели\": { \"linux64\": { \"выход\": \"сборка/программа\" } } }";

    /// <summary>A Studio started as Program.Main starts it, with the native compiler in tools (beside the tests by default).</summary>
    static Studio Native(string? start = null, string? tools = null) => new(start, new NativeStudioCompiler(tools ?? AppContext.BaseDirectory));

    /// <summary>
    /// Creates a folder holding only this file and returns the file's full path.
    /// </summary>
    static string Saved(string name, string text) => Path.Combine(Studio.Folder((name, text)), name);

    /// <summary>
    /// CRLF is turned into LF so expected texts can be written with \n only.
    /// </summary>
    static string Output(Studio studio) => studio.Get<TextBox>("output").Text.Replace("\r\n", "\n");

    static int LineStart(Studio studio, int line) => (int)Studio.Invoke(studio.Editor.GetType(), "SourceLineStart", studio.Editor, line)!;

    /// <summary>Pumps messages until done, as the Studio's own loop would while its tasks run.</summary>
    static void Until(Func<bool> done)
    {
        // The deadline uses wall-clock time, so a condition that never holds fails the test after
        // 60 seconds instead of hanging it.
        var end = DateTime.Now.AddSeconds(60);
        // DoEvents lets the form's queued work run on this thread between checks.
        while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>
    /// GetResult on the completed task rethrows its exception, so a failed Studio task fails the
    /// test.
    /// </summary>
    static void Wait(object? task) { Until(() => ((Task)task!).IsCompleted); ((Task)task!).GetAwaiter().GetResult(); }

    static string Run(string program)
    {
        // Standard output is read to its end before WaitForExit, so a child that fills the pipe
        // cannot block the wait.
        using var process = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    [Fact]
    public void Linux64ExportIsAProgramThatRuns()
    {
        using var studio = Native(Saved("привет.ф", Hello));
        studio.Call("Build", false);
        var file = Path.Combine(Studio.Folder(), "привет.elf");
        // The Save As dialog that Export opens is answered with the chosen path and its Save
        // button.
        ColoursAndFoldingTests.Through(() => studio.Call("Export"), ("Save As", files => ColoursAndFoldingTests.Choose(files, file, "Save")));
        Assert.Equal("Записано " + file, Output(studio));
        Assert.Equal("Привет\n5\n", Run(file));
    }

    [Theory]
    [InlineData("linux64", "7F 45 4C 46")]
    [InlineData("win64", "4D 5A")]
    public void BuildShowsTheHexSummaryOfTheChosenTarget(string target, string magic)
    {
        using var studio = Native(Saved("привет.ф", Hello));
        static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
        // The target picker is the one control named "Цель сборки"; its context-menu items are the
        // targets.
        var picker = All(studio.Form).Single(control => control.AccessibleName == "Цель сборки").ContextMenuStrip!.Items.Cast<ToolStripMenuItem>();
        // The compiler's targets, the native-only names after them, and the first of them chosen at the start.
        Assert.Equal([.. Compiler.Targets, "rv32ima"], picker.Select(item => item.Text).Take(5));
        // Comparing only the first five items holds only if Compiler.Targets has four entries,
        // with thumb-m3 as the last item.
        Assert.Equal("thumb-m3", picker.Last().Text);
        Assert.Equal("linux64", picker.Single(item => item.Checked).Text);
        picker.Single(item => item.Text == target).PerformClick();
        studio.Call("Build", false);
        // The output starts with the target and its size, then a hex dump whose first row, at
        // offset 00000000, begins with the format's magic bytes: ELF for linux64 and MZ for win64.
        Assert.Matches($"^{target} · \\d+ байт\n\n00000000   {magic} ", Output(studio));
        Assert.True(studio.Get<ToolStripMenuItem>("export").Enabled);
    }

    [Theory]
    [InlineData("код.бз", Baza, 2, 4, "3 4 5")]
    [InlineData("привет.ф", Hello, 3, 3, "1 2 3 4 5")]
    public void LineCodeListsTheSelectedLinesOfBazaAndAllOfFort(string name, string text, int first, int last, string lines)
    {
        using var studio = Native(Saved(name, text));
        var start = LineStart(studio, first);
        // The selection ends two characters before the start of line last + 1, so it stays inside
        // line last.
        studio.Editor.Select(start, LineStart(studio, last + 1) - 2 - start);
        studio.Call("Build", true);
        // Any output line that begins with optional spaces and a number is a row; Distinct merges
        // several rows of the same source line.
        var rows = Regex.Matches(Output(studio), @"(?m)^ *(\d+) ").Cast<Match>().Select(row => row.Groups[1].Value).Distinct();
        Assert.Equal(lines, string.Join(" ", rows));
    }

    [Fact]
    public void ASourceErrorSelectsItsLineAndColumn()
    {
        using var studio = Native(Saved("ошибка.ф", "сообщить(1)\nсообщить(нет_такого)\n"));
        studio.Call("Build", false);
        Assert.Equal("Имя «нет_такого» не определено", Output(studio));
        // +9 skips "сообщить(", so the selection lands on the first letter of the undefined name
        // on the second line.
        Assert.Equal(LineStart(studio, 1) + 9, studio.Editor.SelectionStart);
        Assert.Equal("н", studio.Editor.SelectedText);
    }

    [Theory]
    [InlineData("привет.ф", Hello, "Привет\n5\n", 0)]
    [InlineData("код.бз", Baza, "", 42)]
    public void RunShowsTheProgramOutputAndItsExitCode(string name, string text, string printed, int code)
    {
        using var studio = Native(Saved(name, text));
        Wait(studio.Call("RunSource", (string?)null));
        // A finished run shows a header, a blank line, the printed text and the exit code; Baza
        // prints nothing and exits with 42.
        Assert.Equal($"Выполнение {name}…\n\n{printed}\nКод завершения: {code}\n", Output(studio));
    }

    [Fact]
    public void StopEndsAProgramStuckInALoop()
    {
        using var studio = Native(Saved("цикл.ф", "сообщить(\"начало\")\nпер i: число = 0\nпока истина\n    i = i + 1\n;\n"));
        // The run is not awaited yet, so Stop is pressed while the loop is still running.
        var run = studio.Call("RunSource", (string?)null);
        Until(() => Output(studio).Contains("начало"));
        studio.Get<Button>("stop").PerformClick();
        Wait(run);
        // A stopped run ends with the stop notice in place of an exit-code line.
        Assert.Equal("Выполнение цикл.ф…\n\nначало\n\nВыполнение остановлено.\n", Output(studio));
    }

    [Fact]
    public void ProjectBuildsForTheTargetAndRunsAsWin64()
    {
        var folder = Studio.Folder(("форт.проект", Manifest), ("главный.ф", "сообщить(\"Проект\")\n"));
        using var studio = Native(folder);
        Wait(studio.Call("BuildOpenedProject"));
        Assert.Equal("Проект собран для linux64.", Output(studio));
        // The manifest's output path is relative to the project folder, so the built program is
        // found there and run.
        Assert.Equal("Проект\n", Run(Path.Combine(folder, "сборка", "программа")));
        // RunProject builds win64 as written: here the PE cannot start, and the run ends with that error.
        Wait(studio.Call("RunOpenedProject"));
        Assert.StartsWith("Выполнение форт.проект…\n\nApplicationName=", Output(studio));
        Assert.DoesNotContain("Код завершения", Output(studio));
    }

    [Theory]
    [InlineData(true, "отладить|--отладчик|{0}lldb.exe|--точка|8|--условие|count == 3|{1}")]
    [InlineData(false, "Для отладки нужен lldb.exe в PATH или рядом с редактором")]
    public void DebuggerGetsTheEnabledBreakpointsWithTheirConditions(bool lldb, string expected)
    {
        const string text = "метод Step(x: число): число\n    пер y: число = x * 2\n    вернуть y\n;\nпер count: число = 0\n" +
            "пока count < 5\n    count = count + 1\n    сообщить(Step(count))\n;\n";
        // A native compiler that writes down what it was asked, and lldb.exe beside it or nowhere.
        var tools = Studio.Folder(("baza-native.exe", "#!/bin/sh\nprintf '%s|' \"$@\" > \"$(dirname \"$0\")/вызов\"\n"));
        // The stub compiler is a shell script, so it needs to be made executable before the Studio
        // can start it.
        Process.Start("chmod", "+x " + Path.Combine(tools, "baza-native.exe"))!.WaitForExit();
        // The lldb.exe file is empty, because this test depends only on whether it exists.
        if (lldb) File.WriteAllText(Path.Combine(tools, "lldb.exe"), "");
        using var studio = Native(Saved("отладка.ф", text), tools);
        studio.Editor.Select(LineStart(studio, 2), 0);
        studio.Call("ToggleCurrentBreakpoint");
        var top = studio.Editor.GetPositionFromCharIndex(LineStart(studio, 7)).Y;
        studio.Call("ClickLineMargin", null, new MouseEventArgs(MouseButtons.Left, 1, 5, top + 2, 0));
        studio.Editor.Select(LineStart(studio, 2), 0);
        studio.Call("SetBreakpointEnabled");
        var points = (System.Collections.IDictionary)studio.Get<object>("breakpoints");
        // Breakpoints are keyed by the character offset where their line starts, in line order.
        Assert.Equal([LineStart(studio, 2), LineStart(studio, 7)], points.Keys.Cast<int>());
        // The condition dialog's result, put straight in.
        points[LineStart(studio, 7)] = Activator.CreateInstance(points[LineStart(studio, 7)]!.GetType(), "count == 3", true);
        studio.Call("DebugLine");
        var call = Path.Combine(tools, "вызов");
        // The stub writes all of its arguments, each followed by |, so the test waits until the
        // file ends with one.
        if (lldb) Until(() => File.Exists(call) && File.ReadAllText(call).EndsWith("|"));
        Assert.Equal(string.Format(expected, tools + "/", studio.Get<string>("path")), lldb ? File.ReadAllText(call).TrimEnd('|') : Output(studio));
    }

    [Fact]
    public void CompilerVersionComesFromTheNativeCompiler()
    {
        using var studio = Native();
        var shown = Studio.Answering(DialogResult.OK, () => Wait(studio.Call("ShowCompilerVersion")));
        // The version is shown in a dialog answered with OK; the text must contain the stub
        // compiler's version line.
        Assert.Contains("baza-native (заместитель) ", shown);
    }

    [Theory]
    [InlineData("Базовая.", "Служебная")]           // from the catalog
    [InlineData("Geo.", "Area Pi")]                   // not in the catalog: through --дополнить
    [InlineData("", "Area Pi Базовая сообщить")]     // Ctrl+Space on an empty line: the current source and the catalog
    public void CompletionOffersTheMembersAfterTheReceiver(string typed, string names)
    {
        // The source declares a namespace Geo with a public Pi and Area, then the typed text, and
        // the caret is placed at its very end.
        using var studio = Native(Saved("дополнение.ф", "пространство Geo\nпублично кон Pi: число = 3\nпублично метод Area(r: число): число\n    вернуть r * Pi\n;\n" + typed));
        studio.Editor.Select(studio.Editor.TextLength, 0);
        studio.Call("ShowMemberSuggestions");
        // Suggestions arrive through a background task, so the test waits for completionMenu to be
        // set.
        Until(() => studio.Get<ContextMenuStrip?>("completionMenu") is not null);
        var menu = studio.Get<ContextMenuStrip>("completionMenu");
        // Every expected name must be offered, and extra menu items are allowed.
        Assert.Subset(menu.Items.Cast<ToolStripItem>().Select(item => item.Text).ToHashSet(), names.Split(' ').ToHashSet());
        menu.Close();
    }

    [Fact]
    public void ImportRunsTheToolAndOpensTheMigratedProject()
    {
        var folder = Studio.Folder(("main.py", "print(2 + 3)\n"));
        using var studio = Native(folder);
        Studio.Answering(DialogResult.OK, () => Wait(studio.Call("ImportProject")));
        // The migrated project goes into a sibling folder named after the source folder plus
        // "-Форт", and its main file opens as the only tab.
        Assert.Equal($"Перенесённый проект создан в {folder}-Форт. Отчёт — ПЕРЕНОС.md.", Output(studio));
        Assert.Equal(["главный.ф"], studio.TabTitles);
        Assert.Contains("сообщить(2 + 3)", studio.Editor.Text);
    }

    [Theory]
    [InlineData("linux64", "сообщить(\"Тайна\")\n", "Тайна\n")]
    [InlineData("win64", "сообщить(\"Тайна\")\n", "MZ")]
    [InlineData("linux64", "сообщить(нет)\n", "Имя «нет» не определено")]
    public void ProtectedProjectBuildsThroughTheNativeCompilerInAStudioTask(string target, string source, string expected)
    {
        var package = Path.Combine(Studio.Folder(), "проект.бпроект");
        // The package is built from a manifest and source in a separate folder and is locked with
        // a passphrase, which must be given again to open it.
        ProtectedProject.Create(Studio.Folder(("форт.проект", Manifest), ("главный.ф", source)), package, Encoding.UTF8.GetBytes("фраза"), ProtectedProject.KeyKind.Passphrase);
        using var project = ProtectedProject.Open(package, Encoding.UTF8.GetBytes("фраза"), ProtectedProject.KeyKind.Passphrase);
        using var studio = Native();
        var program = Path.Combine(Studio.Folder(), "программа");
        // BuildProtected runs inside RunStudioTask, and any dialog it raises is answered with OK;
        // its text is kept for the error case.
        var shown = Studio.Answering(DialogResult.OK, () => studio.Call("RunStudioTask", "Компиляция…",
            (Action)(() => studio.Get<NativeStudioCompiler>("nativeCompiler").BuildProtected(project, target, program))));
        // Neither success nor a compile error writes to the output box; the error appears only in
        // the dialog.
        Assert.Equal("", Output(studio));
        if (expected.StartsWith("Имя")) Assert.Contains(expected, shown);
        else Assert.StartsWith(expected, target == "win64" ? File.ReadAllText(program) : Run(program));
    }

    [Theory]
    [InlineData("", null, 0, 0, "Нативный компилятор завершился с кодом 3")]
    [InlineData("ld: сбой", null, 0, 0, "ld: сбой")]
    // The full path the compiler was given maps back to the editor's name, ignoring case.
    [InlineData("{\"message\":\"м\",\"file\":\"/П/А.ф\",\"line\":2,\"column\":5}", "а.ф", 2, 5, "м")]
    [InlineData("{\"message\":\"м\",\"file\":\"/п/б.ф\",\"line\":null,\"column\":9999999999}", "/п/б.ф", 0, 0, "м")]
    [InlineData("{\"message\":null,\"file\":null,\"line\":1,\"column\":1}", null, 1, 1, "{\"message\":null,\"file\":null,\"line\":1,\"column\":1}")]
    public void ParseDiagnosticReadsTheCompilersError(string text, string? file, int line, int column, string message)
    {
        // Arguments are the compiler's text, exit code 3, the full path it was given and the
        // editor's name. Plain text becomes the message as it is, and empty text becomes the
        // exit-code message. In JSON, a path that matches ignoring case maps to the editor's name.
        // A null line or a column too large for an int gives 0. A null message falls back to the
        // whole text.
        var error = NativeStudioCompiler.ParseDiagnostic(text, 3, "/п/а.ф", "а.ф");
        Assert.Equal((message, file, line, column), (error.Message, error.SourceName, error.Line, error.Column));
    }

    [Theory]
    [InlineData(19_999, 30, 20)]   // past 200,000 characters the oldest go: here the first two lines
    [InlineData(10, 30, 0)]
    public void ProgramOutputIsCappedByCuttingTheOldestText(int lines, int added, int cut)
    {
        using var studio = new Studio();
        var output = studio.Get<TextBox>("output");
        // Lines of ten characters with their line break (Mono's text box is slow on one very long line).
        var text = string.Concat(Enumerable.Repeat("аааааааа\r\n", lines));
        output.Text = text;
        // AppendProgramOutput adds the new text at the end and trims only from the start.
        studio.Call("AppendProgramOutput", new string('б', added));
        Assert.Equal(text.Substring(cut) + new string('б', added), output.Text);
    }
}
