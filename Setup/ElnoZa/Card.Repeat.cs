/*
 * Draws a rounded, outlined card panel with double buffering, and gives each added child except
 * text boxes the card's fill color.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElnoZa {
internal class Card : Panel {
  public Color Fill = Ui.Panel, Border = Ui.Line;

  public Card() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Padding = new Padding(Ui.Px(14f));
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    // Corners outside the rounded shape take the parent's color, or white when there is no parent.
    g.Clear(Parent != null ? Parent.BackColor : Color.White);
    Ui.Smooth(g);
    // The half-pixel inset keeps the one-pixel border inside the control's bounds.
    using (System.Drawing.Drawing2D.GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.Px(10f))) {
      using (SolidBrush b = new SolidBrush(Fill)) g.FillPath(b, p);
      using (Pen pen = new Pen(Border, 1f)) g.DrawPath(pen, p);
    }
    base.OnPaint(e);
  }
  protected override void OnControlAdded(ControlEventArgs e) {
    // The color is copied when the child is added, so later Fill changes leave existing children
    // unchanged.
    if (!(e.Control is TextBox)) e.Control.BackColor = Fill;
    base.OnControlAdded(e);
  }
}
}
