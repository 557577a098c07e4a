namespace FenleRo.Tray;

/// <summary>
/// A white card with a thin border around its contents.
/// </summary>
internal class InfoCardPanel : Panel
{
    public InfoCardPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = ViewerBranding.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, ViewerBranding.Border, ButtonBorderStyle.Solid);
    }
}

/// <summary>
/// The white surface with a border that holds a borderless input box.
/// </summary>
internal sealed class InputSurfacePanel : InfoCardPanel
{
    public InputSurfacePanel()
    {
        BackColor = Color.White;
    }
}
