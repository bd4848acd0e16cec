/*
 * Draws the whole tab strip from StudioTheme.Current: it clears to the panel colour, fills the
 * selected tab and outlines the others, then labels each in a contrasting colour.
 */
namespace Baza.Studio;

/// Document strip which keeps every tab label legible against Studio's themed surface.
internal sealed class StudioTabControl : TabControl {
    public StudioTabControl() {
        // UserPaint with AllPaintingInWmPaint sends all drawing through OnPaint, replacing the
        // default tab rendering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs args) {
        StudioTheme.Palette palette = StudioTheme.Current;
        using var selected = new SolidBrush(palette.Selection);
        using var marker = new Pen(palette.Border);
        args.Graphics.Clear(palette.Panel);
        for (int index = 0; index < TabPages.Count; index++) {
            Rectangle bounds = GetTabRect(index);
            // Skips tabs lying wholly outside the control's width, such as those scrolled off a
            // long strip.
            if (bounds.Right < 0 || bounds.Left >= Width) {
                continue;
            }
            // A 100x20 tab rectangle becomes 96x18, so neighbouring tabs keep a gap.
            bounds.Inflate(-2, -1);
            bool active = index == SelectedIndex;
            if (active) {
                args.Graphics.FillRectangle(selected, bounds);
            }
            else {
                args.Graphics.DrawRectangle(marker, bounds);
            }
            Color color = active ? palette.SelectionText : palette.Text;
            TextRenderer.DrawText(args.Graphics, TabPages[index].Text, Font, Rectangle.Inflate(bounds, -3, 0), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
