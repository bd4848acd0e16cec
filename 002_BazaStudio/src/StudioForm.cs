/*
 * Builds the studio form's custom window frame and its reading windows. A caption panel holds the
 * icon, title, and minimize, maximize and close buttons, while Win32 message handling supplies
 * resize edges, the maximized size and the system menu. Help and course text come from embedded
 * Markdown resources, and English copies are used when the interface is English and those copies
 * exist. The editor's line margin is drawn with fold markers, and clicks on it toggle breakpoints.
 * The icon choice and the fold column width both depend on IsFortDocument.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Baza.Studio;

sealed partial class StudioForm : Form
{
	/// <summary>
	/// Both icons are loaded from embedded resources while the form is constructed, so a missing
	/// resource makes construction throw.
	/// </summary>
	readonly Icon bazaIcon = LoadEditorIcon("Baza.ico");
	readonly Icon fortIcon = LoadEditorIcon("Fort.ico");
	readonly Panel captionIcon = new() { Dock = DockStyle.Left, Width = 40 };
	readonly Label captionTitle = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
	readonly Font codeFont = new("Consolas", 11F);
	readonly EditorHints hints = new();
	readonly SourceEditor editor = new() { AcceptsTab = true, DetectUrls = false };
	readonly TextBox output = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
	readonly Panel breakpointMargin = new() { Dock = DockStyle.Left, AccessibleName = UiLanguage.Localize("Номера строк и точки останова") };
	/// <summary>
	/// Starts at the first entry of Compiler.Targets, so an empty list would throw when the form is
	/// created.
	/// </summary>
	string buildTarget = Compiler.Targets[0];
	readonly ToolStripMenuItem export = new(UiLanguage.Localize("Экспорт…")) { Enabled = false };
	readonly StudioButton run = new() { Text = UiLanguage.Localize("Выполнить"), AutoSize = true };
	readonly StudioButton stop = new() { Text = UiLanguage.Localize("Остановить"), AutoSize = true, Enabled = false };
	readonly NativeStudioCompiler? nativeCompiler;
	/// <summary>
	/// Kept sorted by key, so enumerating it visits breakpoints in ascending key order.
	/// </summary>
	readonly SortedDictionary<int, Breakpoint> breakpoints = [];
	string? previousSource;
	string? path;
	byte[]? artifact;
	bool dirty;
	FormDesigner? formDesigner;
	CancellationTokenSource? activeRun;
	bool closeAfterRun;
	int? hoveredBlockLine;
	bool importingProject;
	ContextMenuStrip? completionMenu;
	int completionRequest;
	readonly System.Windows.Forms.Timer syntaxTimer = new() { Interval = 300 };
	/// <summary>
	/// Keys are compared ordinally, so names differing only in case or culture stay separate.
	/// </summary>
	Dictionary<string, Color> syntaxOverrides = new(StringComparer.Ordinal);
	bool syntaxEnabled = true;
	const string ProjectEntryFile = ".база-проект";
	readonly StudioTabControl documentTabs = new() { Dock = DockStyle.Top, Height = 28 };
	readonly TreeView projectTree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true, AccessibleName = UiLanguage.Localize("Файлы проекта") };
	readonly Label projectInfo = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(6, 2, 6, 2), AutoEllipsis = true };
	DocumentBuffer? activeDocument;
	bool changingDocument;
	string? projectFolder;
	string? projectEntry;
	/// <summary>
	/// These user32 imports serve the custom caption: the first two hand a caption press to the
	/// system, and the last two show the form's system menu.
	/// </summary>
	[DllImport("user32.dll")] static extern bool ReleaseCapture();
	[DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)] static extern nint SendWindowMessage(nint handle, uint message, nint wParam, nint lParam);
	[DllImport("user32.dll")] static extern nint GetSystemMenu(nint handle, bool revert);
	[DllImport("user32.dll")] static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint reserved);

	Control CreateCaption()
	{
		// Docking runs in reverse order of adding, so close docks rightmost with maximize and
		// minimize to its left, the icon docks left, and the title, added first, fills what
		// remains.
		var caption = new Panel { Dock = DockStyle.Top, Height = 35 };
		var close = CaptionButton("×", UiLanguage.Localize("Закрыть окно"), Close);
		var maximize = CaptionButton("□", UiLanguage.Localize("Развернуть или восстановить окно"), ToggleWindowSize);
		var minimize = CaptionButton("−", UiLanguage.Localize("Свернуть окно"), () => WindowState = FormWindowState.Minimized);
		caption.Controls.Add(captionTitle);
		caption.Controls.Add(captionIcon);
		caption.Controls.Add(minimize);
		caption.Controls.Add(maximize);
		caption.Controls.Add(close);
		// Draws the form's icon, or bazaIcon if none is set, at 22 logical pixels centred in the
		// 40-pixel panel; at 96 DPI it sits (40 - 22) / 2 = 9 pixels in.
		captionIcon.Paint += (_, args) =>
		{
			var size = this.LogicalToDeviceUnits(22);
			args.Graphics.DrawIcon(Icon ?? bazaIcon,
				new Rectangle((captionIcon.Width - size) / 2, (captionIcon.Height - size) / 2, size, size));
		};
		captionIcon.MouseDown += CaptionMouseDown;
		captionTitle.MouseDown += CaptionMouseDown;
		return caption;
	}

	static Icon LoadEditorIcon(string name)
	{
		// Both the resource stream and the first Icon are disposed when the method returns; the
		// caller receives only the clone.
		using var stream = typeof(StudioForm).Assembly.GetManifestResourceStream(name)
			?? throw new InvalidOperationException(UiLanguage.Localize($"Ресурс окна «{name}» отсутствует.",
				$"Window resource {name} is missing."));
		using var image = new Icon(stream);
		return (Icon)image.Clone();
	}

	void UpdateEditorIcon()
	{
		// The reference check skips reassigning and repainting when the matching icon is already
		// current.
		var icon = IsFortDocument ? fortIcon : bazaIcon;
		if (ReferenceEquals(Icon, icon))
			return;

		Icon = icon;
		captionIcon.Invalidate();
	}

	void CaptionMouseDown(object? sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Right && sender is Control source)
		{
			ShowWindowMenu(source.PointToScreen(e.Location));
			return;
		}
		// This test must come before the plain left-press branch, which would otherwise also match
		// a double-click and swallow it.
		if (e.Button == MouseButtons.Left && e.Clicks == 2)
		{
			ToggleWindowSize();
			return;
		}
		if (e.Button == MouseButtons.Left)
		{
			// Any other left press on the icon or title releases capture and sends message 0x00A1
			// with argument 2 to the form's own handle.
			ReleaseCapture();
			SendWindowMessage(Handle, 0x00A1, 2, 0);
		}
	}

	Button CaptionButton(string text, string accessibleName, Action action)
	{
		// The accessible name doubles as the hover hint, and TabStop is off so keyboard focus
		// skips the caption buttons.
		var button = Button(text, action);
		button.Dock = DockStyle.Right;
		button.AutoSize = false;
		button.Width = 43;
		button.TabStop = false;
		button.AccessibleName = accessibleName;
		hints.Add(button, accessibleName);
		return button;
	}
	void ToggleWindowSize()
	{
		WindowState = WindowState == FormWindowState.Maximized
			? FormWindowState.Normal : FormWindowState.Maximized;
	}

	protected override CreateParams CreateParams
	{
		get
		{
			var result = base.CreateParams;
			// Four raw style bits are added to the base parameters before the window handle is
			// created.
			result.Style |= 0x0002_0000 | 0x0008_0000 | 0x0004_0000 | 0x0001_0000;
			return result;
		}
	}

	protected override void WndProc(ref Message message)
	{
		// For message 0x0086, LParam is forced to -1 before base handling.
		if (message.Msg == 0x0086)
			message.LParam = (nint)(-1);
		// Base handling is skipped for message 0x0083. When WParam is nonzero and the form is
		// maximized, the four 32-bit integers at LParam are overwritten with the left, top, right
		// and bottom of the working area of the form's screen. The result is zero in every case.
		if (message.Msg == 0x0083)
		{
			if (message.WParam != IntPtr.Zero && WindowState == FormWindowState.Maximized)
			{
				var area = Screen.FromHandle(Handle).WorkingArea;
				Marshal.WriteInt32(message.LParam, 0, area.Left);
				Marshal.WriteInt32(message.LParam, 4, area.Top);
				Marshal.WriteInt32(message.LParam, 8, area.Right);
				Marshal.WriteInt32(message.LParam, 12, area.Bottom);
			}
			message.Result = IntPtr.Zero;
			return;
		}
		base.WndProc(ref message);
		// Only message 0x0084 on a non-maximized window gets an edge result; every other message
		// keeps the base result.
		if (message.Msg != 0x0084 || WindowState == FormWindowState.Maximized)
			return;
		var coordinates = (long)message.LParam;
		// LParam packs the screen point with x in the low 16 bits and y in the next 16. Each half
		// is cast through short so that negative coordinates stay negative.
		var client = PointToClient(new Point((short)coordinates, (short)(coordinates >> 16)));
		// The border band grows with DPI but never drops below 5: 96 DPI gives max(5, 6) = 6, and
		// 192 DPI gives 12.
		var border = Math.Max(5, this.DeviceDpi / 16);
		// On an 800x600 client at 96 DPI, the point (3, 200) gives (-1, 0) and so left, while
		// (798, 598) gives (1, 1) and so bottomRight.
		int horizontal = client.X < border ? -1 : client.X >= ClientSize.Width - border ? 1 : 0;
		int vertical = client.Y < border ? -1 : client.Y >= ClientSize.Height - border ? 1 : 0;
		const int left = 10, topLeft = 13, top = 12, topRight = 14, right = 11;
		const int bottomLeft = 16, bottom = 15, bottomRight = 17;
		// The interior case (0, 0) keeps the base handler's result.
		message.Result = (nint)((horizontal, vertical) switch
		{
			(-1, -1) => topLeft,
			(-1, 0) => left,
			(-1, 1) => bottomLeft,
			(1, -1) => topRight,
			(1, 0) => right,
			(1, 1) => bottomRight,
			(0, -1) => top,
			(0, 1) => bottom,
			_ => message.Result
		});
	}
	void ShowWindowMenu(Point point)
	{
		// Shows the form's system menu at the screen point with flags 0x0102. A nonzero return is
		// a chosen command, which is sent back to the form as message 0x0112.
		var command = TrackPopupMenuEx(GetSystemMenu(Handle, false), 0x0102, point.X, point.Y, Handle, 0);
		if (command != 0)
			SendWindowMessage(Handle, 0x0112, command, 0);
	}

	void OpenHelp(string caption, string resource, string fragment = "")
	{
		// The English name replaces the extension; for example, Guide.md becomes Guide.en.md. It
		// is used only in the English interface when that resource exists, and otherwise the
		// original is read and tagged ru.
		var localized = Path.ChangeExtension(resource, ".en.md");
		var english = UiLanguage.IsEnglish
			&& typeof(StudioForm).Assembly.GetManifestResourceInfo(localized) is not null;
		OpenReader(caption, [(resource, ReadHelp(english ? localized : resource), english ? "en" : "ru")],
			false, fragment);
	}

	void OpenFortCourse()
	{
		var resources = typeof(StudioForm).Assembly.GetManifestResourceNames().ToHashSet(StringComparer.Ordinal);
		// README is sorted first by mapping it to the empty string, and the rest follow in ordinal
		// order. The prefix-stripped display name becomes each chapter's Resource, which is what
		// link targets are matched against.
		var chapters = resources
			.Where(name => name.StartsWith("FortCourse.", StringComparison.Ordinal))
			.OrderBy(name => name == "FortCourse.README.md" ? "" : name, StringComparer.Ordinal)
			.Select(name =>
			{
				var display = name.Substring("FortCourse.".Length);
				var english = UiLanguage.IsEnglish
					&& resources.Contains($"FortCourseEnglish.{display}");
				return (display, ReadHelp(english ? $"FortCourseEnglish.{display}" : name), english ? "en" : "ru");
			}).ToArray();
		OpenReader(UiLanguage.Localize("Курс «Форта»"), chapters, true);
	}

	void OpenReader(string caption,
		(string Resource, string Content, string Culture)[] chapters,
		bool showNavigation,
		string fragment = "")
	{
		// The reader is modeless and owned by this form. The chapters array must hold at least one
		// entry, because SelectedIndex is set to 0 at the end.
		Form form = new()
		{
			Text = caption + " — " + UiLanguage.Localize("База"), ClientSize = new Size(1120, 720),
			MinimumSize = new Size(720, 460), StartPosition = FormStartPosition.CenterParent
		};
		CourseBrowser body = new()
		{
			Dock = DockStyle.Fill,
			AccessibleName = UiLanguage.Localize("Текст урока")
		};
		var list = new ListBox
		{
			Dock = DockStyle.Fill, AccessibleName = UiLanguage.Localize("Разделы курса"),
			ItemHeight = 25, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false
		};
		hints.Add(list, list.AccessibleName);
		list.DrawItem += (_, args) =>
		{
			// An empty list reports index -1, and nothing is drawn for it.
			if (args.Index < 0) return;
			args.DrawBackground();
			var selected = args.State.HasFlag(DrawItemState.Selected);
			using var surface = selected ? new SolidBrush(StudioTheme.Current.Selection) : null;
			using var ink = new SolidBrush(selected ? StudioTheme.Current.SelectionText : args.ForeColor);
			if (surface is not null)
				args.Graphics.FillRectangle(surface, args.Bounds);
			// The number is one-based and two digits wide: index 0 draws 01, and index 11 draws
			// 12.
			var number = string.Create(CultureInfo.CurrentCulture, $"{args.Index + 1:D2}");
			// The title column starts 33 logical pixels after the number's start: 96 DPI gives 57,
			// and 144 DPI gives 24 + 49 = 73. The number box ends 4 pixels before it.
			var x = 24 + this.DeviceDpi * 33 / 96;
			TextRenderer.DrawText(args.Graphics, number, Font,
				new Rectangle(24, args.Bounds.Top, x - 28, args.Bounds.Height),
				ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			var text = list.Items[args.Index]?.ToString() ?? "";
			var width = args.Bounds.Right - x - 32;
			TextRenderer.DrawText(args.Graphics, text, Font, new Rectangle(x, args.Bounds.Top, Math.Max(20, width), args.Bounds.Height),
				selected ? StudioTheme.Current.SelectionText : ForeColor,
				TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			if (args.State.HasFlag(DrawItemState.Focus))
			{
				using var focus = new Pen(StudioTheme.Current.Link, Math.Max(1, this.DeviceDpi / 96));
				args.Graphics.DrawRectangle(focus,
					args.Bounds.Left + 1, args.Bounds.Top + 1, args.Bounds.Width - 3, args.Bounds.Height - 3);
			}
		};
		foreach (var chapter in chapters)
			list.Items.Add(chapter.Content.Split('\n', 2)[0].TrimEnd('\r').TrimStart('#', ' '));
		list.SelectedIndexChanged += (_, _) =>
		{
			var chapter = chapters[list.SelectedIndex];
			// The same fragment is passed on every selection change, not just the first.
			body.ShowMarkdown(chapter.Content, chapter.Culture, fragment);
		};
		body.OpenLink += target =>
		{
			// Links are followed only in navigation mode, and only for relative targets ending in
			// .md. For example, ../x/Lesson2.md selects the chapter whose Resource is Lesson2.md,
			// and names that match no chapter are ignored.
			if (!showNavigation || !Uri.TryCreate(target, UriKind.Relative, out var uri)
				|| !uri.OriginalString.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
				return;
			var name = Path.GetFileName(uri.OriginalString);
			var index = Array.FindIndex(chapters, chapter => chapter.Resource == name);
			if (index < 0)
				return;
			list.SelectedIndex = index;
		};
		if (showNavigation)
		{
			// Panel1 is fixed at 300 pixels, so resizing the reader widens only the text.
			SplitContainer split = new()
			{
				Dock = DockStyle.Fill, Size = form.ClientSize, SplitterDistance = 300,
				FixedPanel = FixedPanel.Panel1, Panel1MinSize = 200
			};
			FlowLayoutPanel navigation = new() { Dock = DockStyle.Top, Height = 37, Padding = new Padding(5, 2, 0, 0) };
			navigation.Controls.Add(Button(UiLanguage.Localize("← Назад"), () =>
			{
				if (list.SelectedIndex > 0) list.SelectedIndex--;
			}));
			navigation.Controls.Add(Button(UiLanguage.Localize("Далее →"), () =>
			{
				if (list.SelectedIndex < list.Items.Count - 1) list.SelectedIndex++;
			}));
			split.Panel1.Controls.Add(list);
			// Added after the list, so it docks at the top first and the list fills the space
			// below it.
			split.Panel1.Controls.Add(navigation);
			split.Panel2.Controls.Add(body);
			form.Controls.Add(split);
		}
		else
			form.Controls.Add(body);
		// The theme is attached after every control is in place, so all of them receive it.
		StudioTheme.Attach(form);
		// This is set after the handlers are attached, so SelectedIndexChanged renders the first
		// chapter.
		list.SelectedIndex = 0;
		form.Show(this);
	}

	/// <summary>
	/// Only Fort documents reserve a fold column, sized at the larger of 14 pixels and the editor
	/// font height. A width of 0 disables fold hit-testing in ClickLineMargin.
	/// </summary>
	int FoldWidth => IsFortDocument ? Math.Max(14, editor.Font.Height) : 0;

	ToolStripMenuItem CreateFoldMenu()
	{
		var toggle = new ToolStripMenuItem(UiLanguage.Localize("Свернуть или развернуть блок", "Toggle block folding"),
			image: null, (_, _) => editor.ToggleCurrentBlock()) { ShortcutKeyDisplayString = "Ctrl+Alt+F" };
		var collapse = new ToolStripMenuItem(UiLanguage.Localize("Свернуть все блоки", "Fold all blocks"),
			image: null, (_, _) => editor.FoldAll());
		var expand = new ToolStripMenuItem(UiLanguage.Localize("Развернуть все блоки", "Unfold all blocks"),
			image: null, (_, _) => editor.UnfoldAll());
		var menu = new ToolStripMenuItem(UiLanguage.Localize("Вид", "View"));
		menu.DropDownItems.AddRange([toggle, collapse, expand]);
		// The toggle item's enabled state and its fold or unfold wording are recomputed from
		// editor.CurrentBlock each time the menu opens.
		menu.DropDownOpening += (_, _) =>
		{
			var block = editor.CurrentBlock;
			toggle.Enabled = block is not null;
			toggle.Text = UiLanguage.Localize(block is not null && editor.IsFolded(block.Value)
				? "Развернуть блок" : "Свернуть блок",
				block is not null && editor.IsFolded(block.Value) ? "Unfold block" : "Fold block");
		};
		return menu;
	}

	void ClickLineMargin(object? sender, MouseEventArgs args)
	{
		if (args.Button != MouseButtons.Left)
			return;
		// Probing x = 1 maps the click's height to a character on that visual row of the editor.
		var character = editor.GetCharIndexFromPosition(new Point(1, args.Y));
		// The fold column begins 12 pixels in; with a 20-pixel font it spans x 12 to 31. Clicks
		// there never set breakpoints. A click toggles a block only within the first row of a line
		// that heads one.
		if (FoldWidth > 0 && args.X >= 12 && args.X < 12 + FoldWidth)
		{
			var line = editor.SourceLineFromCharIndex(character);
			var top = editor.GetPositionFromCharIndex(editor.SourceLineStart(line)).Y;
			if (args.Y >= top && args.Y < top + editor.Font.Height && editor.BlockAtHeader(line) is { } block)
			{
				editor.ToggleBlock(block);
				editor.Focus();
				// The margin is repainted so the marker reflects the new fold state.
				breakpointMargin.Invalidate();
			}
			return;
		}
		// Outside the fold column, breakpoints toggle only when a native compiler exists.
		if (nativeCompiler is not null)
			ToggleBreakpoint(character);
	}

	void DrawFoldMarker(Graphics graphics, FortBlock block, int top, Color color)
	{
		// The marker is centred in the fold column; with FoldWidth 20, its centre sits at x 22. A
		// folded block draws a right-pointing chevron, and an open block a downward one.
		var center = 12 + FoldWidth / 2;
		var middle = top + editor.Font.Height / 2;
		using var pen = new Pen(color, 1.5F);
		if (editor.IsFolded(block))
			graphics.DrawLines(pen, [new Point(center - 2, middle - 4), new Point(center + 2, middle),
				new Point(center - 2, middle + 4)]);
		else
			graphics.DrawLines(pen, [new Point(center - 4, middle - 2), new Point(center, middle + 2),
				new Point(center + 4, middle - 2)]);
	}

	string UnsavedName => IsFortDocument ? UiLanguage.Localize("Без имени.ф") : UiLanguage.Localize("Без имени.бз");
	/// <summary>
	/// Filter pairs alternate a label and its patterns, giving one entry for source files and one
	/// for all files.
	/// </summary>
	static string SourceFilter => UiLanguage.Localize(
		"Файлы «Базы» и «Форта» (*.бз;*.ф;*.форма)|*.бз;*.ф;*.форма|Все файлы (*.*)|*.*");
}
