/*
 * Drives the Справка menu through its real menu items and then inspects the reader window it
 * opens. OpenReader finds the menu by its localized caption, clicks the entry, pumps, and takes
 * the newest owned form, so a test must open a reader before it looks at any of the reader's
 * controls. The closure it returns reads the browser's first child each time it is called, so it
 * reflects any navigation done afterwards. Controls flattens a control tree so tests can reach
 * buttons, lists and text boxes however deeply they are nested.
 */
namespace Baza.Studio.Tests;

/// <summary>Справка: the three readers (Russian and English), moving between chapters, F1.</summary>
public class HelpTests
{
    /// <summary>Clicks Справка → item and returns the window it opened with the text its CourseBrowser shows.</summary>
    static (Form Reader, Func<string> Shown) OpenReader(Studio studio, string item)
    {
        // The menu and its entry are both matched by the localized Russian caption, so the same
        // item names work in either interface language; Single throws if a caption is missing or
        // appears twice.
        var help = studio.Form.Controls.OfType<MenuStrip>().SelectMany(menu => menu.Items.OfType<ToolStripMenuItem>())
            .Single(menu => menu.Text == UiLanguage.Localize("Справка"));
        help.DropDownItems.OfType<ToolStripMenuItem>().Single(entry => entry.Text == UiLanguage.Localize(item)).PerformClick();
        // The reader is looked up only after pumping, and Last takes the most recently owned form
        // to be the reader.
        Studio.Pump();
        var reader = studio.Form.OwnedForms.Last();
        var browser = Controls(reader).OfType<CourseBrowser>().Single();
        // The lambda captures the browser rather than its text, so each call returns what is shown
        // at that moment.
        return (reader, () => browser.Controls[0].Text);
    }

    /// <summary>
    /// Each child is followed by its own descendants, depth first; the control passed in is not
    /// itself included.
    /// </summary>
    static IEnumerable<Control> Controls(Control control) => control.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));

    /// <summary>
    /// Each row gives the heading the reader's text must start with and the total entry count over
    /// all its list boxes: five chapters for the course and none for the other two readers.
    /// </summary>
    [Theory]
    [InlineData("ru", "Курс «Форта»", "# Курс «Форта»", 5)]
    [InlineData("ru", "Мини-курс «Базы»", "# Мини-курс «Базы»", 0)]
    [InlineData("ru", "Справочник", "# Справочник «Базы»", 0)]
    [InlineData("en", "Курс «Форта»", "# The Fort course", 5)]
    [InlineData("en", "Мини-курс «Базы»", "# The Baza mini-course", 0)]
    [InlineData("en", "Справочник", "# The Baza reference", 0)]
    public void EachReaderOpensInTheInterfaceLanguage(string language, string item, string heading, int chapters)
    {
        // The Code property is set through reflection with a null target, so it is static and
        // changes the language for every Studio created afterwards.
        var code = typeof(UiLanguage).GetProperty(nameof(UiLanguage.Code))!;
        code.SetValue(null, language);
        // The finally block restores Russian even when an assertion fails, because later tests
        // expect Russian captions.
        try
        {
            using var studio = new Studio();
            var (reader, shown) = OpenReader(studio, item);
            using (reader)
            {
                // The trailing \n makes the heading the whole first line rather than a prefix of a
                // longer line.
                Assert.StartsWith(heading + "\n", shown());
                Assert.Equal(chapters, Controls(reader).OfType<ListBox>().Sum(list => list.Items.Count));
            }
        }
        finally { code.SetValue(null, "ru"); }
    }

    [Fact]
    public void BackNextAndALinkMoveBetweenChapters()
    {
        using var studio = new Studio();
        var (reader, shown) = OpenReader(studio, "Курс «Форта»");
        using (reader)
        {
            Button Named(string text) => Controls(reader).OfType<Button>().Single(button => button.Text == text);
            // From the chapter the reader opens on, two Далее clicks and one Назад click leave it
            // one chapter further on, so both headings depend on that starting chapter.
            Named("Далее →").PerformClick();
            Named("Далее →").PerformClick();
            Assert.StartsWith("# Значения и типы\n", shown());
            Named("← Назад").PerformClick();
            Assert.StartsWith("# Первая программа\n", shown());
            // A click inside "[Значения и типы](02-значения.md)" of the chapter's text follows it.
            var text = Controls(reader).OfType<CourseBrowser>().Single().Controls.OfType<RichTextBox>().Single();
            // A zero-length selection puts the caret inside the link's target; the index is taken
            // from shown(), so it fits the RichTextBox only while both hold the same text.
            text.Select(shown().IndexOf("](02-значения.md)", StringComparison.Ordinal), 0);
            // OnMouseUp is protected and is called through reflection with a single left click at
            // (0, 0), so only the caret set above points at the link.
            Studio.Invoke(typeof(Control), "OnMouseUp", text, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Studio.Pump();
            Assert.StartsWith("# Значения и типы\n", shown());
        }
    }

    /// <summary>The course's chapter list draws each title to its end in the reader's own layout.</summary>
    [Fact]
    public void ChapterTitlesAreDrawnWhole()
    {
        using var studio = new Studio();
        var (reader, _) = OpenReader(studio, "Курс «Форта»");
        using (reader)
        {
            var list = Controls(reader).OfType<ListBox>().Single();
            var titles = list.Items.Cast<string>().ToList();
            // The longest title is chosen by its measured pixel width in the form's font, not by
            // its character count.
            var longest = titles.OrderBy(title => TextRenderer.MeasureText(title, studio.Form.Font).Width).Last();
            using var image = new Bitmap(list.ClientSize.Width, list.ItemHeight);
            // OnDrawItem is protected and is called directly with black on white into a bitmap one
            // item high, so any pixel that is not pure white is ink.
            using (var graphics = Graphics.FromImage(image))
                Studio.Invoke(typeof(ListBox), "OnDrawItem", list, new DrawItemEventArgs(graphics, list.Font,
                    new Rectangle(Point.Empty, image.Size), titles.IndexOf(longest), DrawItemState.None, Color.Black, Color.White));
            // Scans the columns from left to right and keeps the last column with any non-white
            // pixel; Last throws if nothing was drawn at all.
            var inked = Enumerable.Range(0, image.Width).Last(x => Enumerable.Range(0, image.Height).Any(y => image.GetPixel(x, y).ToArgb() != Color.White.ToArgb()));
            // The ink must reach at least 57 plus nine tenths of the measured width; for example,
            // a 200-pixel title needs ink at column 237 or further. The failure message gives the
            // title and the column.
            Assert.True(inked >= 57 + TextRenderer.MeasureText(longest, studio.Form.Font).Width * 9 / 10, longest + ": " + inked);
        }
    }

    /// <summary>
    /// Caret 3 falls inside сообщить, and caret 11 falls inside строка, just past "пер имя: ". The
    /// misspelled word finds nothing. The status label and the details text are both matched by
    /// their prefix.
    /// </summary>
    [Theory]
    [InlineData("сообщить(имя)", 3, "Найдено 2", "Форт.сообщить\n")]
    [InlineData("пер имя: строка = \"Мир\"", 11, "Найдено ", "Форт.строка\n")]
    [InlineData("сообщитб(имя)", 3, "Совпадений нет", "Выберите конструкцию языка или функцию «Базовой».")]
    public void F1ShowsTheWordUnderTheCaretInTheReference(string line, int caret, string found, string card)
    {
        using var studio = new Studio();
        studio.Editor.Text = line;
        studio.Editor.Select(caret, 0);
        // ProcessCmdKey is called directly with an empty Message and must report F1 as handled.
        Assert.True((bool)studio.Call("ProcessCmdKey", new Message(), Keys.F1)!);
        Studio.Pump();
        // Exactly one reference window must be owned; the using declaration closes it after the
        // checks.
        using var window = studio.Form.OwnedForms.OfType<FortReferenceWindow>().Single();
        Assert.StartsWith(found, ((Label)Studio.Member(typeof(FortReferenceWindow), "status", window)!).Text);
        // Carriage returns are removed so the card can be compared using \n line ends only.
        Assert.StartsWith(card, ((RichTextBox)Studio.Member(typeof(FortReferenceWindow), "details", window)!).Text.Replace("\r", ""));
    }
}
