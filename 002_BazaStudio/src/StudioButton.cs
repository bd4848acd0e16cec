/*
 * Paints a flat button by hand in colours from StudioTheme.Current, reading the palette on each
 * paint so a theme change appears at the next repaint.
 */
namespace Baza.Studio;

/// Flat Studio button whose fill and border follow the active theme.
internal sealed class StudioButton : Button {
    internal StudioButton() {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs args) {
        StudioTheme.Palette palette = StudioTheme.Current;
        // Hover comes from the live cursor position at paint time, not from tracked state, and a
        // disabled button never counts as hovered.
        bool hovered = Enabled && ClientRectangle.Contains(PointToClient(MousePosition));
        Color fill = hovered ? palette.Selection : BackColor;
        // Disabled wins over hover, so a disabled button shows muted text.
        Color text = !Enabled ? palette.Muted : hovered ? palette.SelectionText : ForeColor;
        args.Graphics.Clear(fill);
        Color border = Focused && ShowFocusCues ? palette.Link : palette.Border;
        ControlPaint.DrawBorder(args.Graphics, ClientRectangle, border, ButtonBorderStyle.Solid);
        TextFormatFlags horizontal = TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter;
        // Inflating by -5 leaves a 5-pixel text inset on each side, and NoPrefix draws ampersands
        // literally.
        TextRenderer.DrawText(args.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -5, 0), text,
            horizontal | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }
}
