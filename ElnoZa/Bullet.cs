/*
 * Draws one piece of text beside a badge chosen by Kind. The control's height is set once, in the
 * constructor, from the text measured at the given width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElnoZa {
  internal class Bullet : Control {
    public string Kind;
    public Bullet(string text, string kind, int width) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Text = text; Kind = kind; Font = Ui.F(10.5f);
      Width = width;
      // The text is measured against the width minus Ui.Px(34f), but drawn from Ui.Px(32f). Height
      // is only computed here, so changing Text or Width later does not resize the control.
      Size sz = TextRenderer.MeasureText(text, Font, new Size(width - Ui.Px(34f), 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
      // The Ui.Px(24f) minimum keeps a one-line bullet tall enough for the Ui.Px(20f) badge, which
      // is drawn Ui.Px(2f) down from the top.
      Height = Math.Max(Ui.Px(24f), sz.Height + Ui.Px(4f));
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.Clear(BackColor);
      float d = Ui.Px(20f);
      Ui.Badge(g, new RectangleF(1f, Ui.Px(2f), d, d), Kind);
      TextRenderer.DrawText(g, Text, Font, new Rectangle(Ui.Px(32f), 0, Width - Ui.Px(32f), Height), Ui.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }
  }
}
