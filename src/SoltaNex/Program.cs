/*
 * Runs the main window and shows any exception escaping the message loop in an error box, after
 * which the app ends. Also defines a button that, while disabled, draws white text on a dark fill.
 */
namespace SoltaNex;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        try { Application.Run(new MainWindow()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "TELRAVIK Account Capture", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}

/// <summary>
/// A button that paints its own text while disabled, so the label stays readable
/// instead of being greyed out.
/// </summary>
internal sealed class ReadableQueueButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled) { base.OnPaint(e); return; }
        using var bg = new SolidBrush(Color.FromArgb(65, 85, 76));
        e.Graphics.FillRectangle(bg, ClientRectangle);
        // The text is centred on one line, with an ellipsis when it does not fit; NoPrefix shows
        // "&" literally.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Forces a repaint so the button switches between the normal and disabled drawing.
        Invalidate();
    }
}
