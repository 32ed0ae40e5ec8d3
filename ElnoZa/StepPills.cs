/*
 * Draws a horizontal row of numbered step circles with labels, placed left to right by a running x
 * offset built from measured label widths. Current marks the active step: steps before it show an
 * "ok" badge, the current one an accented circle and a bold label, and later ones plain numbered
 * circles. Setting Current repaints; a value at or beyond Items.Length shows every step as done.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElnoZa {
  internal class StepPills : Control {
    public string[] Items = new string[0];
    private int current;
    public StepPills() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Font = Ui.F(9.5f);
      Height = Ui.Px(30f);
    }
    public int Current { get { return current; } set { current = value; Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Color.White);
      Ui.Smooth(g);
      float x = 0;
      float d = Ui.Px(22f);
      for (int i = 0; i < Items.Length; i++) {
        using (Font f = i == current ? Ui.F(9.5f, FontStyle.Bold) : Ui.F(9.5f)) {
          // The label is measured in the same font it is drawn in, so the bold current label gets
          // its wider width reserved.
          Size tsz = TextRenderer.MeasureText(Items[i], f);
          float cy = (Height - d) / 2f;
          RectangleF r = new RectangleF(x, cy, d, d);
          if (i < current) { Ui.Badge(g, r, "ok"); }
          else {
            using (SolidBrush b = new SolidBrush(i == current ? Ui.AccentSoft : Color.White)) g.FillEllipse(b, r);
            using (Pen p = new Pen(i == current ? Ui.Accent : Ui.LineStrong, i == current ? 1.8f : 1.2f)) g.DrawEllipse(p, r.X + 1f, r.Y + 1f, d - 2f, d - 2f);
            // Step numbers are 1-based.
            using (Font nf = Ui.F(8.5f, FontStyle.Bold)) TextRenderer.DrawText(g, (i + 1).ToString(), nf, Rectangle.Round(r), Ui.Ink, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
          }
          // Each step advances x by d + Ui.Px(7f), then by the label width + Ui.Px(6f). After
          // every step but the last, a connector of Ui.Px(22f) follows, with Ui.Px(30f) advanced
          // in total, leaving an 8-unit gap before the next circle.
          x += d + Ui.Px(7f);
          TextRenderer.DrawText(g, Items[i], f, new Point((int)x, (int)((Height - tsz.Height) / 2f)), Ui.Ink, TextFormatFlags.NoPrefix);
          x += tsz.Width + Ui.Px(6f);
          if (i < Items.Length - 1) {
            // A connector is colored only when it leaves a completed step (i < current); the rest
            // use Ui.Line.
            using (Pen p = new Pen(i < current ? Color.FromArgb(134, 239, 172) : Ui.Line, 2f)) g.DrawLine(p, x, Height / 2f, x + Ui.Px(22f), Height / 2f);
            x += Ui.Px(30f);
          }
        }
      }
    }
  }
}
