/*
 * Draws the "Wake" name at the top of the window's navigation column, in the blue of its buttons;
 * the form sets its size.
 */
namespace WakeAgent;

public sealed class WakeBrandPanel : Control
{
    public WakeBrandPanel() => DoubleBuffered = true;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var font = new Font("Segoe UI", 22, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, "Wake", font, ClientRectangle, Color.FromArgb(20, 104, 232), TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }
}
