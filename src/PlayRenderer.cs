/*
 * Paints the toolbars: each button is filled with its own BackColor, while hovered and pressed
 * buttons and everything else keep the professional renderer's look.
 */
using System.Drawing;
using System.Windows.Forms;

public class PlayRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item.Selected || e.Item.Pressed) { base.OnRenderButtonBackground(e); return; }
        using (SolidBrush b = new SolidBrush(e.Item.BackColor)) e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
    }
}
