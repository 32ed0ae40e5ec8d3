/*
 * A panel that paints a rounded box, filled with Fill and outlined with Border. Any child that is
 * not a TextBox takes Fill as its background when it is added, so it blends into the box.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElnoZa {
  internal class Card : Panel {
    public Color Fill = Ui.Panel;
    public Color Border = Ui.Line;
    public Card() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Padding = new Padding(Ui.Px(14f));
    }
    protected override void OnPaint(PaintEventArgs e) {
      // Clearing to the parent's color first makes the area outside the rounded corners match the
      // surroundings; with no parent it falls back to white.
      Graphics g = e.Graphics; g.Clear(this.Parent != null ? this.Parent.BackColor : Color.White);
      Ui.Smooth(g);
      // The half-pixel offset and the 1.5 shrink keep the 1-pixel border inside the client area.
      using (GraphicsPath path = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.Px(10f))) {
        using (SolidBrush b = new SolidBrush(Fill)) g.FillPath(b, path);
        using (Pen p = new Pen(Border, 1f)) g.DrawPath(p, path);
      }
      base.OnPaint(e);
    }
    protected override void OnControlAdded(ControlEventArgs e) {
      // Fill is copied only at the moment a child is added; changing Fill later leaves existing
      // children unchanged.
      if (!(e.Control is TextBox)) e.Control.BackColor = Fill;
      base.OnControlAdded(e);
    }
  }
}
