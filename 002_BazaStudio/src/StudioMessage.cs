/*
 * Stands in for MessageBox.Show with a themed modal form: an optional system icon, the message,
 * and a button row. The window is sized from the message's measured height, themed by StudioTheme,
 * and shown over the owner. It returns the DialogResult of the button used. YesNoCancel gets three
 * buttons, and every other button set gets a single OK.
 */
namespace Baza.Studio;

/// <summary>
/// The studio's message box, styled from <see cref="StudioTheme"/> like every
/// other window.
/// </summary>
internal static class StudioMessage
{
    internal static DialogResult Show(IWin32Window? owner, string message, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        using var window = new Form
        {
            Text = caption ?? "",   // MessageBox.Show treats a null caption as empty
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Dpi,
        };
        // The icon bitmap is disposed when the method returns. Any other icon value shows no icon.
        using var iconImage = icon switch
        {
            MessageBoxIcon.Error => SystemIcons.Error.ToBitmap(),
            MessageBoxIcon.Warning => SystemIcons.Warning.ToBitmap(),
            MessageBoxIcon.Information => SystemIcons.Information.ToBitmap(),
            MessageBoxIcon.Question => SystemIcons.Question.ToBitmap(),
            _ => null,
        };
        const int TextWidth = 416;
        // Measures the message at the fixed width with word wrap. NoPrefix keeps '&' literal,
        // matching UseMnemonic = false on the label.
        var measured = TextRenderer.MeasureText(message, window.Font, new Size(TextWidth, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        // A short message is shown as a label; a long one becomes a
        // scrollable read-only field.
        Control content = measured.Height <= 244
            ? new Label
            {
                Text = message, Dock = DockStyle.Fill,
                UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
            }
            : new TextBox
            {
                Text = message, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            };
        var layout = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill,
            Padding = new Padding(16, 10, 16, 3),
        };
        // The icon column collapses to zero width when there is no icon.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, iconImage is null ? 0 : 46));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        if (iconImage is not null)
            layout.Controls.Add(new PictureBox
            {
                Image = iconImage, Width = 36, Height = 36,
                SizeMode = PictureBoxSizeMode.CenterImage, Anchor = AnchorStyles.Left,
            }, 0, 0);
        layout.Controls.Add(content, 1, 0);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            Padding = new Padding(12, 8, 12, 6),
        };
        // The panel flows right to left, so the first button added ends up rightmost: Cancel sits
        // at the right and Yes at the left.
        Button Add(string label, DialogResult result)
        {
            var button = new StudioButton { Text = label, DialogResult = result, Width = 86, Height = 29 };
            actions.Controls.Add(button);
            return button;
        }
        if (buttons == MessageBoxButtons.YesNoCancel)
        {
            window.CancelButton = Add(UiLanguage.Localize("Отмена", "Cancel"), DialogResult.Cancel);
            Add(UiLanguage.Localize("Нет", "No"), DialogResult.No);
            window.AcceptButton = Add(UiLanguage.Localize("Да", "Yes"), DialogResult.Yes);
        }
        else
        {
            // The button is both accept and cancel, so Enter and Escape both close with OK.
            var ok = Add("OK", DialogResult.OK);
            window.AcceptButton = ok;
            window.CancelButton = ok;
        }
        // Height is measured height plus 82, clamped to 126–330. A 20-pixel message gives 102,
        // raised to 126, and a tall TextBox message is capped at 330.
        window.ClientSize = new Size(TextWidth + (iconImage is null ? 34 : 80), Math.Clamp(measured.Height + 82, 126, 330));
        window.Controls.Add(layout);
        window.Controls.Add(actions);
        // Gives the default button initial focus.
        window.ActiveControl = window.AcceptButton as Control;
        StudioTheme.Attach(window);
        return window.ShowDialog(owner);
    }
}
