/*
 * Draws a FortForm as a mock window, with a shadow, a caption strip and a client area holding each
 * element, and edits element geometry from mouse drags, arrow keys and palette drops. Model
 * coordinates are relative to the client area, which sits Edge pixels in and Edge plus Caption
 * pixels down; BoundsOf and the drop handler convert between the two. Selection and deletion are
 * only requested through events, and the host writes Selected back. Moves and resizes change the
 * element directly and then raise ElementMoved. The control's size is set only in SetProject, so a
 * change to the form's dimensions appears only after SetProject runs again.
 */
using System.Drawing.Drawing2D;

namespace Baza.Studio;

/// <summary>
/// Paints one project model and translates pointer actions back into that model.
/// </summary>
internal sealed class FormCanvas : Control
{
    /// <summary>
    /// Raised on a left press with the element hit, or null for empty space; the canvas never sets
    /// Selected itself.
    /// </summary>
    public event Action<FortFormElement?>? SelectionRequested;
    /// <summary>
    /// The point is in model coordinates and is negative when the drop lands on the caption or
    /// margin.
    /// </summary>
    public event Action<FortElementKind, Point>? PlaceRequested;
    public event Action? ElementMoved;
    public event Action? DeleteRequested;
    /// <summary>
    /// Drag data under this format must be a FortElementKind member name as a string.
    /// </summary>
    public const string PaletteFormat = "Garlavik.FortFormElement";
    private const int Edge = 20;
    private const int Caption = 36;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal FortFormElement? Selected { get; set; }
    private FortForm project = new();
    private Point lastPointer;
    private bool resizing;
    private FortFormElement? dragged;

    public FormCanvas()
    {
        DoubleBuffered = true;
        AllowDrop = true;
        TabStop = true;
        AccessibleName = "Холст формы";
        SetProject(project);
    }

    public void SetProject(FortForm model)
    {
        project = model;
        // For a 400×300 form the control is 446×382, that is 400+40+6 by 300+40+36+6; the extra 6
        // px covers the shadow drawn 5 px off.
        Size = new(project.Width + Edge * 2 + 6, project.Height + Edge * 2 + Caption + 6);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        StudioTheme.Palette palette = StudioTheme.Current;
        (int background, int foreground, int accent) = project.Palette;
        Color backgroundColor = FromRgb(background);
        Color foregroundColor = FromRgb(foreground);
        Color accentColor = FromRgb(accent);
        // Field and checkbox interiors are white on a light background and a fixed dark slate
        // otherwise.
        Color surface = Light(backgroundColor) ? Color.White : Color.FromArgb(57, 66, 83);
        Rectangle content = new(Edge, Edge + Caption, project.Width, project.Height);
        using SolidBrush border = new(palette.Border), back = new(palette.Panel), clientBrush = new(backgroundColor);
        // Drawn first, so the caption and client area cover everything but its right and bottom
        // strips.
        graphics.FillRectangle(border, Edge + 5, Edge + 5, project.Width, project.Height + Caption);
        graphics.FillRectangle(back, Edge, Edge, project.Width, Caption);
        graphics.FillRectangle(clientBrush, content);
        TextRenderer.DrawText(graphics, project.Title, Font,
            new Rectangle(Edge + 12, Edge, project.Width - 24, Caption),
            palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // Clipping keeps elements that reach past the form off the caption and margin; restoring
        // it before the selection pass lets the outline and handle extend outside.
        GraphicsState state = graphics.Save();
        graphics.SetClip(content);
        foreach (FortFormElement element in project.Elements)
        {
            Rectangle bounds = BoundsOf(element);
            Color textColor = foregroundColor;
            Rectangle text = Rectangle.Inflate(bounds, -3, 0);
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (element.Kind is FortElementKind.Button)
            {
                using SolidBrush button = new(accentColor);
                graphics.FillRectangle(button, bounds);
                textColor = Light(accentColor) ? Color.Black : Color.White;
                flags |= TextFormatFlags.HorizontalCenter;
            }
            else if (element.Kind is FortElementKind.Input or FortElementKind.Diff
                     or FortElementKind.TextBox)
            {
                using SolidBrush field = new(surface);
                graphics.FillRectangle(field, bounds);
                ControlPaint.DrawBorder(graphics, bounds, palette.Border, ButtonBorderStyle.Solid);
                text.Inflate(-4, 0);
                if (element.Kind is FortElementKind.TextBox)
                {
                    text.Inflate(0, -3);
                    flags = TextFormatFlags.Top | TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
                }
                else if (element.Kind is FortElementKind.Diff)
                {
                    // Diff shows two fixed labels split at the middle and skips element.Text
                    // through the continue below.
                    int split = bounds.Left + bounds.Width / 2;
                    using Pen divider = new(palette.Border);
                    graphics.DrawLine(divider, split, bounds.Top, split, bounds.Bottom);
                    Rectangle original = new(bounds.Left + 5, bounds.Top, bounds.Width / 2 - 10, bounds.Height);
                    Rectangle next = new(split + 5, bounds.Top, original.Width, bounds.Height);
                    TextRenderer.DrawText(graphics, UiLanguage.Localize("Исходный текст", "Original text"),
                        Font, original, foregroundColor, flags);
                    TextRenderer.DrawText(graphics, UiLanguage.Localize("Новый текст", "New text"),
                        Font, next, foregroundColor, flags);
                    continue;
                }
            }
            else if (element.Kind is FortElementKind.CheckBox)
            {
                // A 13-px box centred vertically; the text then shifts right by 17 px, the box
                // plus a 4-px gap.
                Rectangle box = new(bounds.X + 2, bounds.Y + (bounds.Height - 13) / 2, 13, 13);
                using SolidBrush boxBrush = new(surface);
                graphics.FillRectangle(boxBrush, box);
                ControlPaint.DrawBorder(graphics, box, palette.Border, ButtonBorderStyle.Solid);
                if (element.Checked)
                {
                    using Pen check = new(foregroundColor, 1.5f);
                    int left = box.Left, top = box.Top;
                    graphics.DrawLines(check, new Point[] { new(left + 3, top + 6), new(left + 5, top + 9), new(left + 10, top + 3) });
                }
                text.X += 17;
                text.Width -= 17;
            }
            TextRenderer.DrawText(graphics, element.Text, Font, text, textColor, flags);
        }
        graphics.Restore(state);
        if (Selected is FortFormElement selected)
        {
            Rectangle outline = Rectangle.Inflate(BoundsOf(selected), 2, 2);
            using Pen dash = new(palette.Link) { DashStyle = DashStyle.Dash };
            using SolidBrush handle = new(palette.Link);
            graphics.DrawRectangle(dash, outline);
            graphics.FillRectangle(handle, HandleOf(selected));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Focus();
        lastPointer = e.Location;
        // The handle is tested first, so a press on the selected element's handle resizes it even
        // when another element lies on top.
        resizing = Selected is { } selected && HandleOf(selected).Contains(e.Location);
        // LastOrDefault picks the topmost hit, because later elements paint over earlier ones.
        dragged = resizing ? Selected : project.Elements.LastOrDefault(item => BoundsOf(item).Contains(e.Location));
        SelectionRequested?.Invoke(dragged);
        // Capture is taken only when something was hit; OnMouseMove edits only while both capture
        // and dragged hold.
        Capture = dragged is not null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = resizing && Capture || (Selected is { } selected && HandleOf(selected).Contains(e.Location))
            ? Cursors.SizeNWSE : Cursors.Default;
        if (!Capture || dragged is null) return;
        // Each move applies only the distance since the previous event, then resets the reference
        // point.
        int dx = e.X - lastPointer.X, dy = e.Y - lastPointer.Y;
        lastPointer = e.Location;
        ApplyDelta(dragged, dx, dy, resizing);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) Capture = false;
    }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Capture can end by mouse-up or by being lost to another window; either way dragging
        // stops.
        if (!Capture) dragged = null;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Arrow keys normally move focus; claiming them lets OnKeyDown nudge the selection.
        return key is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Selected is not { } item) return;
        if (e.KeyCode is Keys.Delete)
        {
            DeleteRequested?.Invoke();
            e.Handled = true;
            return;
        }
        (int x, int y) = e.KeyCode switch
        {
            Keys.Left => (-1, 0), Keys.Right => (1, 0), Keys.Up => (0, -1), Keys.Down => (0, 1), _ => (0, 0)
        };
        if (x == 0 && y == 0) return;
        // Ctrl moves 8 px instead of 1 and Shift resizes instead of moving, so Ctrl+Shift+Right
        // widens by 8.
        int distance = e.Control ? 8 : 1;
        ApplyDelta(item, x * distance, y * distance, e.Shift);
        e.Handled = true;
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        e.Effect = e.Data?.GetDataPresent(PaletteFormat) == true ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // IsDefined rejects numeric strings such as "42", which TryParse would accept.
        if (e.Data?.GetData(PaletteFormat) is not string tool || !Enum.TryParse(tool, out FortElementKind kind)
            || !Enum.IsDefined(kind)) return;
        // Screen coordinates become client coordinates, then model coordinates by removing the
        // margin and caption.
        Point point = PointToClient(new Point(e.X, e.Y));
        PlaceRequested?.Invoke(kind, new(point.X - Edge, point.Y - Edge - Caption));
    }

    private void ApplyDelta(FortFormElement item, int dx, int dy, bool resize)
    {
        // Skips the repaint and the event when nothing changed.
        if (dx == 0 && dy == 0) return;
        if (resize)
        {
            // Width stays between 24 and the space to the form's right edge; Math.Max keeps the
            // upper bound from dropping below the lower one, which Clamp would reject. In a
            // 400-wide form with X at 380, width can only be 24.
            item.Width = Math.Clamp(item.Width + dx, 24,
                Math.Max(24, project.Width - item.X));
            item.Height = Math.Clamp(item.Height + dy, 20,
                Math.Max(20, project.Height - item.Y));
        }
        else
        {
            // Keeps the element inside the form; one wider than the form is pinned at 0.
            item.X = Math.Clamp(item.X + dx, 0, Math.Max(0, project.Width - item.Width));
            item.Y = Math.Clamp(item.Y + dy, 0, Math.Max(0, project.Height - item.Height));
        }
        Invalidate();
        ElementMoved?.Invoke();
    }

    private static Rectangle BoundsOf(FortFormElement item) =>
        new(Edge + item.X, Edge + Caption + item.Y, item.Width, item.Height);

    private static Rectangle HandleOf(FortFormElement item)
    {
        Rectangle bounds = BoundsOf(item);
        // A 9×9 square straddling the element's bottom-right corner.
        return new(bounds.Right - 4, bounds.Bottom - 4, 9, 9);
    }

    /// <summary>
    /// Bits 16–23 give red, 8–15 green and 0–7 blue, with alpha forced opaque, so 0x336699 becomes
    /// R 51, G 102, B 153.
    /// </summary>
    internal static Color FromRgb(int color) => Color.FromArgb(
        255, (color >> 16) & 255, (color >> 8) & 255, color & 255);

    /// <summary>
    /// Luma weights 0.299, 0.587 and 0.114 scaled by 1000, with a threshold of about 146 of 255;
    /// white scores 255000 and counts as light, pure red scores 76245 and does not.
    /// </summary>
    private static bool Light(Color color) => 299 * color.R + 587 * color.G + 114 * color.B >= 146_000;
}
