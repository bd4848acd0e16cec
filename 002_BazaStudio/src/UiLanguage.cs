/*
 * Chooses between Russian and English interface text. The language code is read from a
 * language.txt file next to the theme preferences file. Localize returns either the Russian text
 * unchanged or its English counterpart, found by the Russian text in a tab-separated table
 * embedded in the assembly. The menu writes a new choice to that file but leaves Code unchanged,
 * so the switch takes effect only when Load runs on a later start.
 */
using System.Text;

namespace Baza.Studio;

/// <summary>Язык интерфейса: русский или английский, выбранный пользователем и сохранённый в файле настроек.</summary>
static class UiLanguage
{
    static readonly string PreferencesPath = Path.Combine(Path.GetDirectoryName(StudioTheme.PreferenceFile)!, "language.txt");

    /// <summary>
    /// Lazy, so the embedded table is read only on the first lookup in English mode and never in a
    /// Russian session.
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> EnglishText = new(LoadEnglishText);

    public static string Code { get; private set; } = Load();

    public static bool IsEnglish => Code == "en";

    /// <summary>Reads the saved choice before the first window opens; it then holds for the whole run.</summary>
    public static void Initialize() => Code = Load();

    /// <summary>"en" when the settings file says so; Russian otherwise, also without a readable file.</summary>
    static string Load()
    {
        try { return File.ReadAllText(PreferencesPath).Trim() == "en" ? "en" : "ru"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "ru"; }
    }

    public static string Localize(string russian)
    {
        if (!IsEnglish) return russian;
        // Text missing from the table falls back to the Russian original rather than failing.
        return EnglishText.Value.GetValueOrDefault(russian, russian);
    }

    /// <summary>
    /// This overload needs no table, so the English wording sits beside the Russian at the call
    /// site.
    /// </summary>
    public static string Localize(string russian, string english)
    {
        if (!IsEnglish) return russian;
        return english;
    }

    /// <summary>Меню выбора языка интерфейса; выбор сохраняется в файл настроек и применяется при следующем запуске.</summary>
    public static ToolStripMenuItem LanguageMenuItem(IWin32Window owner)
    {
        ToolStripMenuItem menu = new(Localize("Язык интерфейса")) { ToolTipText = Localize("Сохраняет язык редактора, справки и диагностики для следующего запуска.", "Sets the editor, help and compiler message language for the next launch.") };
        foreach ((string code, string name) in new[] { ("ru", "Русский"), ("en", "English") })
        {
            // The check mark reflects the running language, which may differ from what the file
            // now holds.
            ToolStripMenuItem item = new(name) { Checked = code == Code };
            item.Click += (_, _) =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
                    string temporary = Path.Combine(Path.GetDirectoryName(PreferencesPath)!, $"language-{Guid.NewGuid():N}.tmp");
                    // The choice is written to a uniquely named temporary file and then moved over
                    // the old file, so the file is replaced in one step. The finally block removes
                    // the temporary file if the move did not happen.
                    try { File.WriteAllText(temporary, code); File.Move(temporary, PreferencesPath, true); }
                    finally { File.Delete(temporary); }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StudioMessage.Show(owner, Localize("Не удалось сохранить язык интерфейса.", "Could not save the interface language.") + "\n\n" + ex.Message, menu.Text, icon: MessageBoxIcon.Error); return; }
                foreach (ToolStripMenuItem other in menu.DropDownItems) other.Checked = other == item;
                // Code is still the language read at startup, so choosing the language already in
                // use shows no notice.
                if (code != Code) StudioMessage.Show(owner, Localize("Язык изменится при следующем запуске. Текущие документы можно сохранить и закрыть как обычно.", "The language will change the next time you open the app. You can save and close your open documents as usual."), menu.Text, icon: MessageBoxIcon.Information);
            };
            menu.DropDownItems.Add(item);
        }
        return menu;
    }

    static Dictionary<string, string> LoadEnglishText()
    {
        using Stream? stream = typeof(UiLanguage).Assembly.GetManifestResourceStream("StudioUi.en.tsv");
        using StreamReader reader = new(stream!, Encoding.UTF8);
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        while (reader.ReadLine() is { } row)
        {
            // Limiting the split to 2 keeps any further tabs in the English text. Rows without a
            // tab are skipped.
            string[] parts = row.Split('\t', 2);
            // Literal \r\n sequences become real line breaks in both columns. Dictionary.Add
            // throws if the same Russian text appears twice.
            if (parts.Length == 2) result.Add(parts[0].Replace("\\r\\n", "\r\n"), parts[1].Replace("\\r\\n", "\r\n"));
        }
        return result;
    }
}
