/*
 * Reads the user's theme choice from a preference file, combines it with the system's
 * high-contrast and light/dark settings, and publishes the result as `Current`. `Initialize`
 * starts a timer that re-runs `Refresh` every 750 ms, so edits to the file or to system settings
 * are picked up without restarting. When the palette changes, `Refresh` raises `Changed`, and each
 * form registered through `Attach` repaints its whole control tree with `PaintTree`. The
 * owner-draw handlers, menu renderers and native window calls read the palette when they run, so
 * they must not be cached across changes.
 */
using System.Runtime.InteropServices;

namespace Baza.Studio;

/// <summary>Цвета, общие для окон, и применение темы к элементам Windows Forms.</summary>
internal static class StudioTheme
{
    /// <summary>Выбор пользователя. «Как в системе» следует системной настройке светлой или тёмной темы приложений.</summary>
    internal enum Mode
    {
        System,
        Light,
        Dark,
    }

    /// <summary>
    /// Records compare by value, so `Refresh` can use `palette == Current` to detect a real change
    /// even when the high-contrast palette is built anew on every call.
    /// </summary>
    internal sealed record Palette(
        bool Dark,
        bool HighContrast,
        Color Panel,
        Color Surface,
        Color Text,
        Color Muted,
        Color Selection,
        Color SelectionText,
        Color Border,
        Color Link);

    /// <summary>
    /// Fixed palette used when the mode resolves to light; `Dark` below plays the same role for
    /// dark, and both set `HighContrast` to false.
    /// </summary>
    private static readonly Palette Light = new(
        false,
        false,
        Color.FromArgb(234, 240, 247),
        Color.FromArgb(251, 253, 255),
        Color.FromArgb(29, 44, 64),
        Color.FromArgb(77, 100, 128),
        Color.FromArgb(214, 227, 246),
        Color.FromArgb(29, 44, 64),
        Color.FromArgb(181, 196, 216),
        Color.FromArgb(32, 87, 151));

    private static readonly Palette Dark = new(
        true,
        false,
        Color.FromArgb(37, 47, 63),
        Color.FromArgb(26, 34, 48),
        Color.FromArgb(231, 237, 245),
        Color.FromArgb(163, 183, 208),
        Color.FromArgb(53, 75, 107),
        Color.FromArgb(231, 237, 245),
        Color.FromArgb(74, 93, 121),
        Color.FromArgb(169, 203, 250));

    /// <summary>
    /// Starts as `Light` until the first `Refresh`; painting code reads it at draw time, so
    /// `Refresh` must set it before raising `Changed`.
    /// </summary>
    internal static Palette Current { get; private set; } = Light;

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetWindowTheme(IntPtr window, string theme, string? list);

    internal static string PreferenceFile
    {
        get
        {
            // A non-empty `LOCALAPPDATA` variable wins; otherwise the known local application data
            // folder is used. The path is recomputed on every read.
            var appData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            var root = appData is { Length: > 0 } ? appData : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "База", "тема.txt");
        }
    }

    /// <summary>
    /// Subscribers are the `Paint` closures from `Attach`, each removed when its window is disposed
    /// so the static event does not keep closed forms alive.
    /// </summary>
    private static event Action? Changed;
    /// <summary>
    /// Last successfully read mode; it stays unchanged when the file holds an unknown value or
    /// cannot be read.
    /// </summary>
    private static Mode choice = Mode.System;
    /// <summary>
    /// Non-null once `Initialize` has run, which makes later calls return early.
    /// </summary>
    private static System.Windows.Forms.Timer? timer;
    /// <summary>
    /// Set while a new palette is being applied, so a nested `Refresh` returns immediately instead
    /// of applying it twice.
    /// </summary>
    private static bool updating;

    internal static void Initialize()
    {
        if (timer is not null) return;
        timer = new() { Interval = 750 };
        // The first `Refresh` runs synchronously so `Current` is right before any `Attach` paints;
        // only later updates wait for a tick.
        Refresh();
        timer.Tick += (_, _) => Refresh();
        timer.Start();
    }

    internal static ToolStripMenuItem CreateMenu(Form owner)
    {
        var menu = new ToolStripMenuItem(UiLanguage.Localize("Тема"));
        // Indexed by `(int)mode`, so the label order must match the enum order System, Light,
        // Dark.
        string[] labels = [UiLanguage.Localize("Как в системе"), UiLanguage.Localize("Светлая"), UiLanguage.Localize("Тёмная")];
        foreach (var mode in Enum.GetValues<Mode>())
        {
            // Reflects the choice when the menu is built; `DropDownOpening` below keeps it current
            // afterwards.
            var item = new ToolStripMenuItem(labels[(int)mode]) { Checked = choice == mode };
            item.Click += (_, _) =>
            {
                try
                {
                    // The enum name written here is what `Enum.TryParse` in `Refresh` reads back.
                    var file = PreferenceFile;
                    var dir = Path.GetDirectoryName(file)!;
                    Directory.CreateDirectory(dir);
                    // временный файл рядом и замена путём переименования: чтение всегда видит целый файл
                    var temporary = Path.Combine(dir, $"theme-{Guid.NewGuid():N}.tmp");
                    // After a successful move the temporary name no longer exists and
                    // `File.Delete` does nothing; if writing or moving fails, the leftover
                    // temporary file is removed.
                    try { File.WriteAllText(temporary, mode.ToString()); File.Move(temporary, file, overwrite: true); }
                    finally { File.Delete(temporary); }
                    // Applies the new choice at once instead of waiting up to 750 ms for the
                    // timer.
                    Refresh();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The file keeps its previous contents, so the effective theme does not
                    // change.
                    StudioMessage.Show(owner, ex.Message, menu.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            menu.DropDownItems.Add(item);
        }

        // Re-reads the preference before showing the check marks, so a change made from another
        // window or by editing the file is shown. Item `i` matches `(int)choice` because the items
        // were added in enum order.
        menu.DropDownOpening += (_, _) =>
        {
            Refresh();
            for (var i = 0; i < menu.DropDownItems.Count; i++)
                ((ToolStripMenuItem)menu.DropDownItems[i]).Checked = i == (int)choice;
        };
        return menu;
    }

    private static void Refresh()
    {
        // A re-entrant call made while a change is being applied is ignored.
        if (updating) return;
        try
        {
            // Whitespace such as a trailing newline is trimmed. `TryParse` also accepts numbers,
            // so "5" parses, but `IsDefined` rejects it and the previous choice stays. "1" parses
            // to `Light`.
            if (Enum.TryParse<Mode>(File.ReadAllText(PreferenceFile).Trim(), out var configured)
                && Enum.IsDefined(configured))
                choice = configured;
        }
        catch (FileNotFoundException)
        {
            choice = Mode.System;              // файла ещё нет: брать системную тему — обычный случай
        }
        catch (DirectoryNotFoundException)
        {
            choice = Mode.System;              // папки ещё нет
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // файл занят или недоступен: оставляем текущий выбор
        }

        // High contrast overrides the user's choice and uses system colors. Its `Dark` flag is
        // false, so the app color mode becomes `Classic`. Otherwise `System` defers to
        // `SystemUsesDark`.
        var palette = SystemInformation.HighContrast
            ? new Palette(false, true,
                SystemColors.Control, SystemColors.Window, SystemColors.WindowText, SystemColors.GrayText,
                SystemColors.Highlight, SystemColors.HighlightText, SystemColors.WindowText, SystemColors.HotTrack)
            : choice == Mode.Dark || (choice == Mode.System && SystemUsesDark()) ? Dark : Light;
        var mode = palette.Dark ? SystemColorMode.Dark : SystemColorMode.Classic;
        // The application-wide color mode is only set on Windows build 22000 and later.
        bool nativeDark = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
        // Nothing is done when the palette is unchanged and, where native mode is used, the
        // application already has the matching mode. If only the application mode drifted, it is
        // set again.
        if (palette == Current && (!nativeDark || Application.ColorMode == mode)) return;
        updating = true;
        // `Current` is assigned before `Changed` runs, so every repaint sees the new palette. The
        // `finally` clears the guard even when a handler throws.
        try { Current = palette; if (nativeDark) Application.SetColorMode(mode); Changed?.Invoke(); }
        finally { updating = false; }
    }

    private static bool SystemUsesDark()
    {
        try
        {
            // The value falls back to 1 (light) when the registry value is missing. A missing key
            // returns null, which also fails the `int` pattern, so only a stored DWORD of 0 means
            // dark.
            return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1) is int v && v == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;                          // ключ недоступен или заблокирован политикой
        }
    }

    internal static void Attach(Form window, Action? applyDetails = null)
    {
        // Ensures polling is running and `Current` has been resolved before the first paint.
        Initialize();
        Changed += Paint;
        // Runs once now and again on every `Changed`.
        void Paint()
        {
            // Guards against a change arriving for a window that was already disposed.
            if (window.IsDisposed) return;
            // Layout is suspended so the many property changes cause a single layout pass.
            // `applyDetails` runs after `PaintTree`, so the caller's window-specific colors
            // override the generic ones.
            window.SuspendLayout();
            try { PaintTree(window); applyDetails?.Invoke(); }
            finally { window.ResumeLayout(true); }
            // Invalidating children repaints owner-drawn lists and trees, which pick up `Current`
            // only when they draw.
            window.Invalidate(true);
        }
        window.Disposed += (_, _) => Changed -= Paint;
        Paint();
    }

    /// <summary>Windows Forms не знает тёмной темы, поэтому окно раскрашивается вручную; детали редактора задают свои Attach.</summary>
    private static void PaintTree(Control control)
    {
        // The palette is captured once, so the whole subtree is painted from the same palette.
        var c = Current;
        control.ForeColor = c.Text;
        // Input and list controls get the `Surface` color; containers and every other control get
        // `Panel`.
        control.BackColor = control switch
        {
            TextBoxBase or TreeView or ListBox or ComboBox or CourseBrowser or Button => c.Surface,
            _ => c.Panel,
        };
        // Without this, a tab page with visual styles ignores `BackColor`.
        if (control is TabPage page) page.UseVisualStyleBackColor = false;
        // Only `Fixed3D` borders are flattened; `None` and `FixedSingle` are left as they are.
        if (control is TextBoxBase box && box.BorderStyle == BorderStyle.Fixed3D) box.BorderStyle = BorderStyle.FixedSingle;
        if (control is ListBox list && list.BorderStyle == BorderStyle.Fixed3D) list.BorderStyle = BorderStyle.FixedSingle;
        if (control is TreeView tree && tree.BorderStyle == BorderStyle.Fixed3D) tree.BorderStyle = BorderStyle.FixedSingle;
        // The check for `Normal` makes the switch happen once per control, so repeated `PaintTree`
        // calls never add a second `DrawItem` handler. Controls already set to owner-draw keep
        // their own drawing, and `CheckedListBox` is left out.
        if (control is ListBox listBox && listBox.DrawMode == DrawMode.Normal && listBox is not CheckedListBox)
        {
            listBox.DrawMode = DrawMode.OwnerDrawFixed;
            listBox.DrawItem += DrawListItem;
        }
        if (control is ComboBox combo && combo.DrawMode == DrawMode.Normal)
        {
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.DrawItem += DrawListItem;                 // этот же обработчик покрывает пункты раскрывающегося списка
        }
        if (control is TreeView styled && styled.DrawMode == TreeViewDrawMode.Normal)
        {
            // `OwnerDrawText` leaves lines and expand glyphs to the system; `DrawTreeNode` only
            // paints each node's label area.
            styled.DrawMode = TreeViewDrawMode.OwnerDrawText;
            styled.DrawNode += DrawTreeNode;
        }
        if (control is ToolStrip strip) PaintMenu(strip);
        if (control is CourseBrowser browser) browser.SetPalette(c);
        // A context menu is not a child control, so it is reached through this property rather
        // than through the recursion.
        if (control.ContextMenuStrip is { } contextMenu) PaintMenu(contextMenu);
        if (control is Form or TextBoxBase or TreeView or ListBox or ComboBox or TabControl or PropertyGrid or ScrollableControl)
        {
            // Removing before adding keeps exactly one handler however often the tree is
            // repainted. The native styling is applied now if the handle exists, or later when it
            // is created.
            control.HandleCreated -= ApplyNative;
            control.HandleCreated += ApplyNative;
            if (control.IsHandleCreated) ApplyNative(control, EventArgs.Empty);
        }
        // Контролы, добавленные в окно позже, иначе оставались бы системными.
        control.ControlAdded -= PaintAddedControl;
        // The same remove-then-add pattern keeps one `ControlAdded` handler per control.
        control.ControlAdded += PaintAddedControl;
        foreach (Control child in control.Controls) PaintTree(child);
        // Runs after the children are painted, so the grid's own color properties are set last.
        if (control is PropertyGrid grid) PaintProperties(grid, c);
    }

    private static void PaintAddedControl(object? sender, ControlEventArgs args)
    {
        // A control added later is painted with the palette current at the time it is added.
        if (args.Control is { } added) PaintTree(added);
    }

    internal static void PaintMenu(ToolStrip menu)
    {
        var c = Current;
        EditorHints.AddMenu(menu);
        // A new renderer is created on each call because it captures the palette current at that
        // moment.
        menu.Renderer = new MenuRenderer(c);
        // The main menu bar uses `Panel` to match the window; drop-downs and other strips use
        // `Surface`.
        menu.BackColor = menu is MenuStrip ? c.Panel : c.Surface;
        menu.ForeColor = c.Text;
        foreach (ToolStripItem item in menu.Items)
        {
            item.ForeColor = c.Text;
            // Recurses into each drop-down so nested submenus get the same renderer and colors.
            if (item is ToolStripDropDownItem { HasDropDownItems: true } dropDown) PaintMenu(dropDown.DropDown);
        }
    }

    private static void PaintProperties(PropertyGrid grid, Palette c)
    {
        grid.ViewBackColor = grid.HelpBackColor = grid.CommandsBackColor = c.Surface;
        grid.ViewForeColor = grid.HelpForeColor = grid.CommandsForeColor = c.Text;
        grid.ViewBorderColor = grid.HelpBorderColor = grid.CommandsBorderColor = c.Border;
        grid.LineColor = grid.CategorySplitterColor = c.Panel;
        grid.CategoryForeColor = c.Text;
        grid.DisabledItemForeColor = c.Muted;
        grid.SelectedItemWithFocusBackColor = c.Selection;
        grid.SelectedItemWithFocusForeColor = c.SelectionText;
    }

    private sealed class MenuRenderer(Palette c) : ToolStripProfessionalRenderer(new MenuColors(c))
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs args)
        {
            // Disabled takes priority over selected, so a disabled item stays muted even under the
            // pointer.
            args.TextColor = !args.Item.Enabled ? c.Muted : args.Item.Selected ? c.SelectionText : c.Text;
            base.OnRenderItemText(args);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs args)
        {
            // When `Item` is null the comparison is false, so the arrow gets the normal text
            // color.
            args.ArrowColor = args.Item?.Enabled == false ? c.Muted : c.Text;
            base.OnRenderArrow(args);
        }
    }

    /// <summary>
    /// Begin, middle and end gradient colors are set to the same value, so menus and strips are
    /// filled flat.
    /// </summary>
    private sealed class MenuColors(Palette c) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => c.Surface;
        public override Color ImageMarginGradientBegin => c.Surface;
        public override Color ImageMarginGradientMiddle => c.Surface;
        public override Color ImageMarginGradientEnd => c.Surface;
        public override Color MenuItemSelected => c.Selection;
        public override Color MenuItemBorder => c.Border;
        public override Color MenuItemSelectedGradientBegin => c.Selection;
        public override Color MenuItemSelectedGradientEnd => c.Selection;
        public override Color MenuItemPressedGradientBegin => c.Selection;
        public override Color MenuItemPressedGradientMiddle => c.Selection;
        public override Color MenuItemPressedGradientEnd => c.Selection;
        public override Color MenuBorder => c.Border;
        public override Color CheckBackground => c.Selection;
        public override Color CheckSelectedBackground => c.Selection;
        public override Color CheckPressedBackground => c.Selection;
        public override Color SeparatorDark => c.Border;
        public override Color SeparatorLight => c.Surface;
        public override Color MenuStripGradientBegin => c.Panel;
        public override Color MenuStripGradientEnd => c.Panel;
        public override Color ToolStripGradientBegin => c.Panel;
        public override Color ToolStripGradientMiddle => c.Panel;
        public override Color ToolStripGradientEnd => c.Panel;
    }

    private static void DrawListItem(object? sender, DrawItemEventArgs args)
    {
        // One handler serves list boxes and combo boxes, including a combo box's drop-down items.
        if (sender is not ListControl list) return;
        // An index outside the item list, such as −1, yields a null item rather than throwing.
        var item = list switch
        {
            ListBox listBox when args.Index >= 0 && args.Index < listBox.Items.Count => listBox.Items[args.Index],
            ComboBox combo when args.Index >= 0 && args.Index < combo.Items.Count => combo.Items[args.Index],
            _ => null,
        };
        var c = Current;
        var selected = args.State.HasFlag(DrawItemState.Selected);
        var background = selected ? c.Selection : c.Surface;
        // The disabled color applies only to unselected items; selected items always use
        // `SelectionText`.
        var foreground = selected ? c.SelectionText : list.Enabled ? c.Text : c.Muted;
        using var fill = new SolidBrush(background);
        args.Graphics.FillRectangle(fill, args.Bounds);
        // The text is inset by 3 pixels on each side; for example, 100-pixel-wide bounds become 94
        // pixels wide.
        var textBounds = Rectangle.Inflate(args.Bounds, -3, 0);
        TextRenderer.DrawText(args.Graphics, list.GetItemText(item), args.Font ?? list.Font, textBounds, foreground,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        if (args.State.HasFlag(DrawItemState.Focus))
            ControlPaint.DrawFocusRectangle(args.Graphics, args.Bounds, foreground, background);
    }

    private static void DrawTreeNode(object? sender, DrawTreeNodeEventArgs args)
    {
        if (sender is not TreeView tree || args.Node is not { } node) return;
        var c = Current;
        // A selected node is highlighted only while the tree has focus or when `HideSelection` is
        // off, so an unfocused tree that hides its selection draws the node like any other.
        var selected = args.State.HasFlag(TreeNodeStates.Selected) && (tree.Focused || !tree.HideSelection);
        var background = selected ? c.Selection : c.Surface;
        var foreground = selected ? c.SelectionText : c.Text;
        using var fill = new SolidBrush(background);
        args.Graphics.FillRectangle(fill, args.Bounds);
        // The node's own font is used when it has one; otherwise the tree's font.
        TextRenderer.DrawText(args.Graphics, node.Text, node.NodeFont ?? tree.Font, args.Bounds, foreground,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        if (args.State.HasFlag(TreeNodeStates.Focused)) ControlPaint.DrawFocusRectangle(args.Graphics, args.Bounds, foreground, background);
    }

    /// <summary>Окну задаётся тёмная или светлая рамка через DWM, остальным элементам — тема Explorer
    /// для полос прокрутки и прочих системных частей.</summary>
    private static void ApplyNative(object? sender, EventArgs args)
    {
        // Called either from `HandleCreated` or directly by `PaintTree`; nothing is done without a
        // handle.
        if (sender is not Control control || !control.IsHandleCreated) return;
        var palette = Current;
        var handle = control.Handle;
        if (control is Form)
        {
            // 1 asks for a dark frame and 0 for a light one, following `palette.Dark`.
            int enabled = palette.Dark ? 1 : 0;
            // Attribute 20 is tried first; only when that call returns a nonzero result is
            // attribute 19 tried with the same value.
            if (DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref enabled, sizeof(int));
            // The separate border, caption and text colors are only set on build 22000 and later.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            {
                // In high contrast, −1 is passed for all three colors instead of palette colors.
                int border = palette.HighContrast ? -1 : ColorTranslator.ToWin32(palette.Border);
                int caption = palette.HighContrast ? -1 : ColorTranslator.ToWin32(palette.Panel);
                int text = palette.HighContrast ? -1 : ColorTranslator.ToWin32(palette.Text);
                DwmSetWindowAttribute(handle, 34, ref border, sizeof(int));
                DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
                DwmSetWindowAttribute(handle, 36, ref text, sizeof(int));
            }
            // Forms do not go on to `SetWindowTheme`; it is only applied to the other controls.
            return;
        }
        // Applies the dark or regular "Explorer" theme name to the control, with no
        // sub-application list.
        SetWindowTheme(handle, palette.Dark ? "DarkMode_Explorer" : "Explorer", null);
    }
}
