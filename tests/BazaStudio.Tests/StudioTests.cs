/*
 * Covers the editor window's file, tab, project and settings behaviour through a test wrapper that
 * creates the real form and reaches its private members by name. Each test builds its files in a
 * fresh folder and starts a Studio with nothing, a file or a folder. It then drives members such
 * as LoadPath, SaveDocument, CloseDocument and SetProjectEntry, and checks the tab titles, the
 * editor text, the project tree and the files on disk. Language and theme choices are written to
 * settings files, so the language test writes Russian back when it finishes.
 */
using System.Text.Json;

namespace Baza.Studio.Tests;

public class StudioTests
{
    /// <summary>
    /// Prints Сумма(2, 3) through a two-line method; several tests use it as ordinary project
    /// content.
    /// </summary>
    const string Sum = "метод Сумма(а: число, б: число): число\n    вернуть а + б\n;\nсообщить(Сумма(2, 3))\n";

    [Theory]
    [InlineData(null, "Без имени.ф", "Привет, Форт!", null)]
    [InlineData("пример.ф", "пример.ф", "Сумма(2, 3)", "")]
    [InlineData("", "Без имени.ф", "Привет, Форт!", "")]
    public void StartsWithNothingAFileOrAFolder(string? start, string tab, string text, string? project)
    {
        var folder = Studio.Folder(("пример.ф", Sum), ("lib/util.бз", "код\n"));
        using var studio = new Studio(start is null ? null : Path.Combine(folder, start));
        Assert.Equal([tab], studio.TabTitles);
        Assert.Contains(text, studio.Editor.Text);
        // The project folder is stored as a full path, and it stays null when no project was
        // opened.
        Assert.Equal(project is null ? null : Path.GetFullPath(folder), studio.Get<string?>("projectFolder"));
        if (project is not null) Assert.Equal(Path.GetFileName(folder), studio.Tree.Nodes[0].Text);
    }

    [Theory]
    [InlineData(true, "Без имени.ф — Форт")]
    [InlineData(false, "Без имени.бз — База")]
    public void NewFileOpensAnUnsavedTab(bool fort, string title)
    {
        using var studio = new Studio();
        // NewDocument gives a Fort tab; AddDocument with a null path, empty text and false gives a
        // Baza tab, as the window title shows.
        if (fort) studio.Call("NewDocument"); else studio.Call("AddDocument", null, "", false);
        // The tab created at startup remains, so the new tab is the second one and is selected.
        Assert.Equal(2, studio.Tabs.TabCount);
        Assert.Equal(1, studio.Tabs.SelectedIndex);
        Assert.Equal(title, studio.Form.Text);
    }

    [Fact]
    public void OpenFileReplacesTheUntouchedTabAndSelectsAnOpenedFileAgain()
    {
        var folder = Studio.Folder(("пример.ф", Sum), ("второй.бз", "код\n"));
        using var studio = new Studio();
        // The first load replaces the untouched untitled tab. Loading an already open file selects
        // its tab again instead of adding another.
        Assert.True((bool)studio.Call("LoadPath", Path.Combine(folder, "пример.ф"))!);
        studio.Call("LoadPath", Path.Combine(folder, "второй.бз"));
        studio.Call("LoadPath", Path.Combine(folder, "пример.ф"));
        Assert.Equal(["пример.ф", "второй.бз"], studio.TabTitles);
        Assert.Equal(0, studio.Tabs.SelectedIndex);
        Assert.Contains("Сумма(2, 3)", studio.Editor.Text);
    }

    [Fact]
    public void SaveWritesTheTextWithLfAndClearsTheMark()
    {
        var file = Path.Combine(Studio.Folder(("пример.ф", Sum)), "пример.ф");
        using var studio = new Studio(file);
        // The CRLF that was appended is written back as LF, and the unsaved mark * goes away after
        // saving.
        studio.Editor.Text += "сообщить(1)\r\n";
        Assert.Equal("пример.ф*", studio.TabTitles[0]);
        Assert.True((bool)studio.Call("SaveDocument")!);
        Assert.Equal(Sum + "сообщить(1)\n", File.ReadAllText(file));
        Assert.Equal("пример.ф", studio.TabTitles[0]);
    }

    [Theory]
    [InlineData(DialogResult.No, new[] { "пример.ф" }, false)]
    [InlineData(DialogResult.Cancel, new[] { "пример.ф", "второй.ф*" }, false)]
    [InlineData(DialogResult.Yes, new[] { "пример.ф" }, true)]
    public void ClosingAnUnsavedTabAsksToSave(DialogResult answer, string[] tabs, bool saved)
    {
        var folder = Studio.Folder(("пример.ф", Sum), ("второй.ф", "сообщить(2)\n"));
        using var studio = new Studio(Path.Combine(folder, "пример.ф"));
        studio.Call("LoadPath", Path.Combine(folder, "второй.ф"));
        studio.Editor.Text = "сообщить(3)\n";
        // The text returned for the answered dialog must contain the save question for второй.ф.
        var question = Studio.Answering(answer, () => studio.Call("CloseDocument"));
        Assert.Contains("Сохранить изменения в файле «второй.ф»?", question);
        Assert.Equal(tabs, studio.TabTitles);
        Assert.Equal(saved ? "сообщить(3)\n" : "сообщить(2)\n", File.ReadAllText(Path.Combine(folder, "второй.ф")));
        // After Cancel, второй.ф is still modified, so closing it again would ask once more.
        if (answer == DialogResult.Cancel) return;
        // A saved tab closes without a question; the last tab is replaced by a new one.
        Assert.Equal("", Studio.Answering(DialogResult.Cancel, () => studio.Call("CloseDocument")));
        Assert.Equal(["Без имени.ф"], studio.TabTitles);
    }

    [Fact]
    public void SwitchingTabsKeepsTextCaretAndUnsavedMark()
    {
        var folder = Studio.Folder(("пример.ф", Sum), ("второй.бз", "код\n"));
        using var studio = new Studio(Path.Combine(folder, "пример.ф"));
        studio.Editor.Text = "сообщить(7)\n";
        // The selection (4, 2) belongs to this tab and must come back when the tab is selected
        // again.
        studio.Editor.Select(4, 2);
        studio.Call("LoadPath", Path.Combine(folder, "второй.бз"));
        // The editor may hold CRLF, so line ends are made LF before comparing.
        Assert.Equal("код\n", studio.Editor.Text.Replace("\r\n", "\n"));
        studio.Tabs.SelectedIndex = 0;
        Assert.Equal("сообщить(7)\n", studio.Editor.Text.Replace("\r\n", "\n"));
        Assert.Equal((4, 2), (studio.Editor.SelectionStart, studio.Editor.SelectionLength));
        Assert.Equal(["пример.ф*", "второй.бз"], studio.TabTitles);
        // The window title shows the selected tab's name with its unsaved mark, followed by the
        // language name.
        Assert.Equal("пример.ф* — Форт", studio.Form.Text);
    }

    [Fact]
    public void ProjectTreeExpandsFoldersAndOpensFiles()
    {
        // The file whose name starts with a dot is never listed in the tree.
        var folder = Studio.Folder(("главный.ф", Sum), ("lib/util.бз", "код\n"), (".скрытый.ф", ""));
        using var studio = new Studio(folder);
        var root = studio.Tree.Nodes[0];
        Assert.Equal(["lib", "главный.ф"], root.Nodes.Cast<TreeNode>().Select(node => node.Text));
        var lib = root.Nodes[0];
        lib.Expand();
        // The contents of lib are checked only after Expand.
        Assert.Equal(["util.бз"], lib.Nodes.Cast<TreeNode>().Select(node => node.Text));
        // Opening a tree node loads the file into the untouched untitled tab and selects that node
        // in the tree.
        studio.Call("OpenProjectNode", lib.Nodes[0]);
        Assert.Equal(["util.бз"], studio.TabTitles);
        Assert.Same(lib.Nodes[0].Text, studio.Tree.SelectedNode?.Text);
    }

    [Theory]
    [InlineData("главный.ф", "форт.проект")]
    [InlineData("lib/util.бз", ".база-проект")]
    public void SetAsEntryWritesTheProjectFile(string entry, string written)
    {
        var folder = Studio.Folder(("главный.ф", Sum), ("lib/util.бз", "код\n"));
        using var studio = new Studio(folder);
        studio.Call("LoadPath", Path.Combine(folder, entry));
        studio.Call("SetProjectEntry");
        var text = File.ReadAllText(Path.Combine(folder, written));
        if (written == ".база-проект") Assert.Equal(entry + "\n", text);
        else Assert.Equal(entry, JsonDocument.Parse(text).RootElement.GetProperty("исходники")[0].GetString());
        // The entry is marked " (главный)" whether it sits at the root of the tree or under lib.
        Assert.Contains(studio.Tree.Nodes[0].Nodes.Cast<TreeNode>().Concat(studio.Tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>()),
            node => node.Text == Path.GetFileName(entry) + " (главный)");
    }

    [Fact]
    public void SaveProjectFilesWritesChangedFilesInsideTheFolderOnly()
    {
        var folder = Studio.Folder(("главный.ф", "сообщить(1)\n"), ("lib/util.бз", "код\n"));
        // This file sits in a separate folder, so it is outside the project.
        var outside = Path.Combine(Studio.Folder(("вне.ф", "сообщить(0)\n")), "вне.ф");
        using var studio = new Studio(folder);
        foreach (var file in new[] { Path.Combine(folder, "главный.ф"), Path.Combine(folder, "lib", "util.бз"), outside })
        {
            studio.Call("LoadPath", file);
            studio.Editor.Text += "// изменено\n";
        }
        // Only the changed files under the project folder are saved; the outside file keeps its *
        // mark and its old text on disk.
        Assert.True((bool)studio.Call("SaveProjectFiles")!);
        Assert.Equal("сообщить(1)\n// изменено\n", File.ReadAllText(Path.Combine(folder, "главный.ф")));
        Assert.Equal("код\n// изменено\n", File.ReadAllText(Path.Combine(folder, "lib", "util.бз")));
        Assert.Equal("сообщить(0)\n", File.ReadAllText(outside));
        Assert.Equal(["главный.ф", "util.бз", "вне.ф*"], studio.TabTitles);
    }

    [Fact]
    public void RefreshTreeShowsFilesAddedOnDisk()
    {
        var folder = Studio.Folder(("главный.ф", Sum));
        using var studio = new Studio(folder);
        File.WriteAllText(Path.Combine(folder, "новый.ф"), "");
        // RefreshProject reads the folder again, so a file created on disk appears in the tree.
        studio.Call("RefreshProject");
        Assert.Equal(["главный.ф", "новый.ф"], studio.Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(node => node.Text));
    }

    [Fact]
    public void InterfaceLanguageIsSavedAndTheNextStartIsInEnglish()
    {
        using (var studio = new Studio())
        {
            var menu = UiLanguage.LanguageMenuItem(studio.Form);
            // The second item of the language menu is English; choosing it shows a notice and
            // checks the item, but the open window keeps its language.
            var notice = Studio.Answering(DialogResult.OK, () => menu.DropDownItems[1].PerformClick());
            Assert.Contains("Язык изменится при следующем запуске.", notice);
            Assert.True(((ToolStripMenuItem)menu.DropDownItems[1]).Checked);
        }
        // The choice is stored as the bare code "en" in the file under Settings/База.
        var saved = Path.Combine(Studio.Settings, "База", "language.txt");
        Assert.Equal("en", File.ReadAllText(saved));
        try
        {
            // Initialize reads the saved language, so a Studio created after it has English
            // captions.
            UiLanguage.Initialize();
            using var english = new Studio();
            Assert.Equal(["File", "Project", "View", "Build", "Tools", "Help", "Settings"],
                english.Form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text));
            Assert.Equal("Untitled.ф — Fort", english.Form.Text);
        }
        finally
        {
            // Writing "ru" and initializing again puts the interface back in Russian for the tests
            // that follow.
            File.WriteAllText(saved, "ru");
            UiLanguage.Initialize();
        }
    }

    [Theory]
    [InlineData(2, "Dark", true)]
    [InlineData(1, "Light", false)]
    [InlineData(0, "System", false)]
    public void ThemeIsSavedAndRepaintsOpenWindows(int item, string saved, bool dark)
    {
        using var studio = new Studio();
        var menu = StudioTheme.CreateMenu(studio.Form);
        menu.DropDownItems[item].PerformClick();
        Assert.Equal(saved, File.ReadAllText(StudioTheme.PreferenceFile));
        Assert.Equal(dark, StudioTheme.Current.Dark);
        // The open form and tree take the new theme's colours at once, without restarting.
        Assert.Equal(StudioTheme.Current.Panel, studio.Form.BackColor);
        Assert.Equal(StudioTheme.Current.Surface, studio.Tree.BackColor);
    }

    [Theory]
    [InlineData("главный.ф", true)]
    [InlineData("lib/util.бз", true)]
    [InlineData("", false)]
    [InlineData("..", false)]
    [InlineData("../другой/a.ф", false)]
    [InlineData("/elsewhere/a.ф", false)]
    [InlineData("..имя.ф", true)]
    public void IsInsideProject(string name, bool inside)
    {
        var folder = Studio.Folder(("главный.ф", ""));
        using var studio = new Studio(folder);
        // IsInsideProject receives a full path, so ".." segments are already resolved.
        Assert.Equal(inside, (bool)studio.Call("IsInsideProject", Path.GetFullPath(Path.Combine(folder, name)))!);
    }

    [Theory]
    // Breakpoints on lines 2 and 3 ("b" and "c"); each edit below changes the text once.
    [InlineData("a\nX\nb\nc\n", new[] { 2, 3 })]        // a line inserted before: both move down
    [InlineData("a\nb\nc\nX\n", new[] { 1, 2 })]        // a line added after: nothing moves
    [InlineData("a\nbb\nc\n", new[] { 1, 2 })]          // text typed inside a line: the point stays on it
    [InlineData("a\nc\n", new[] { 1 })]                 // the line of one point deleted: the two merge
    [InlineData("b\nc\n", new[] { 0, 1 })]              // the line before them deleted: both move up
    public void TrackBreakpointsReKeysThemToTheirLines(string edited, int[] lines)
    {
        using var studio = new Studio();
        studio.Editor.Text = "a\nb\nc\n";
        var editor = studio.Editor;
        // Offsets 2 and 4 are the starts of "b" and "c", the lines with numbers 1 and 2.
        studio.Call("ToggleBreakpoint", 2);
        studio.Call("ToggleBreakpoint", 4);
        editor.Text = edited;
        // Keys are line-start offsets; after the edit they are mapped back to line numbers to
        // check where each breakpoint moved.
        var starts = ((System.Collections.IDictionary)studio.Get<object>("breakpoints")).Keys.Cast<int>();
        Assert.Equal(lines, starts.Select(start => (int)Studio.Invoke(editor.GetType(), "SourceLineFromCharIndex", editor, start)!));
    }

    [Theory]
    [InlineData("Форт-цвета\t2\n", "Неподдерживаемый формат схемы цветов.")]
    [InlineData("Форт-цвета\t1\nkeyword\t#112233\textra\n", "Некорректная строка схемы цветов.")]
    [InlineData("Форт-цвета\t1\nunknown\t#112233\n", "Некорректный цвет категории «unknown».")]
    [InlineData("Форт-цвета\t1\nnumber\t#12345\n", "Некорректный цвет категории «number».")]
    [InlineData("Форт-цвета\t1\nnumber\t#-12345\n", "Некорректный цвет категории «number».")]
    [InlineData("Форт-цвета\t1\ncomment\t1E90FF0\n", "Некорректный цвет категории «comment».")]
    public void ReadSyntaxProfileRejectsBadFiles(string text, string message)
    {
        var file = Path.Combine(Studio.Folder(("текущая.форт-цвета.tsv", text)), "текущая.форт-цвета.tsv");
        // ReadSyntaxProfile is static and private, so it is called through reflection with a null
        // target.
        var error = Assert.Throws<FormatException>(() => Studio.Invoke(typeof(StudioForm), "ReadSyntaxProfile", null, file));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ReadSyntaxProfileReadsColoursAndTheSwitch()
    {
        // CRLF line ends and a blank line are accepted, and "enabled 0" turns colouring off.
        var file = Path.Combine(Studio.Folder(("p.tsv", "Форт-цвета\t1\r\n\r\nenabled\t0\r\nkeyword\t#1E90FF\r\n")), "p.tsv");
        var (enabled, colors) = ((bool, Dictionary<string, Color>))Studio.Invoke(typeof(StudioForm), "ReadSyntaxProfile", null, file)!;
        Assert.False(enabled);
        // The hex digits #1E90FF give red 30, green 144 and blue 255, with alpha 255.
        Assert.Equal(Color.FromArgb(255, 30, 144, 255), colors["keyword"]);
    }
}
