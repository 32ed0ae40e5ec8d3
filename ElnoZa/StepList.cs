/*
 * A vertical checklist: each entry in Items gets one row of RowHeight, holding a status circle, a
 * connector line to the next row, and its label. A timer advances a pulse phase every 40 ms and
 * repaints only while some item has state 1, which draws a glowing active marker. SetItems
 * replaces the list and resets every state; Set then changes one item at a time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElnoZa {
  internal class StepList : Control {
    public string[] Items = new string[0];
    /// <summary>
    /// OnPaint reads State[i] for every index of Items, so the two arrays must be the same length,
    /// as SetItems keeps them.
    /// </summary>
    public int[] State = new int[0];
    public int RowHeight { get { return Ui.Px(31f); } }
    private float pulse;
    private Timer timer;
    public StepList() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Font = Ui.F(10.5f);
      timer = new Timer();
      timer.Interval = 40;
      timer.Tick += delegate {
        // The phase wraps within [0, 1). For example, 0.96 + 0.06 gives 0.02, so one cycle takes
        // about 17 ticks, roughly 0.67 s.
        pulse = (pulse + 0.06f) % 1f;
        if (Array.IndexOf(State, 1) >= 0) Invalidate();
      };
      timer.Start();
    }
    /// <summary>
    /// Every state starts at 0, and the control is sized to fit its rows exactly; for example, 4
    /// items give 4 × RowHeight.
    /// </summary>
    public void SetItems(string[] items) { Items = items; State = new int[items.Length]; Height = RowHeight * items.Length; Invalidate(); }
    /// <summary>
    /// Indexes outside the list are ignored instead of throwing.
    /// </summary>
    public void Set(int index, int state) { if (index < 0 || index >= State.Length) return; State[index] = state; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Color.White);
      Ui.Smooth(g);
      float size = Ui.Px(20f);
      for (int i = 0; i < Items.Length; i++) {
        float cy = i * RowHeight + (RowHeight - size) / 2f;
        RectangleF r = new RectangleF(2f, cy, size, size);
        int state = State[i];
        // The connector runs from just below this circle to just above the next one. It is drawn
        // in the fixed color once this item has state 2, and in Ui.Line otherwise.
        if (i < Items.Length - 1) {
          using (Pen p = new Pen(state == 2 ? Color.FromArgb(134, 239, 172) : Ui.Line, 2f)) g.DrawLine(p, r.X + size / 2f, r.Bottom + 2f, r.X + size / 2f, (i + 1) * RowHeight + (RowHeight - size) / 2f - 2f);
        }
        // State codes: 2 draws the "ok" badge, 3 the "bad" badge, 1 the pulsing marker, and any
        // other value a plain white circle.
        if (state == 2) { Ui.Badge(g, r, "ok"); }
        else if (state == 3) { Ui.Badge(g, r, "bad"); }
        else if (state == 1) {
          // sin(pulse·π) rises from 0 to 1 at pulse 0.5 and falls back to 0, so the translucent
          // halo grows by up to Ui.Px(3f) on each side.
          float glow = (float)Math.Sin(pulse * Math.PI) * Ui.Px(3f);
          using (SolidBrush b = new SolidBrush(Color.FromArgb(70, Ui.AccentLine))) g.FillEllipse(b, r.X - glow, r.Y - glow, size + glow * 2f, size + glow * 2f);
          using (SolidBrush b = new SolidBrush(Ui.AccentSoft)) g.FillEllipse(b, r);
          using (Pen p = new Pen(Ui.Accent, 2f)) g.DrawEllipse(p, r.X + 1f, r.Y + 1f, size - 2f, size - 2f);
          using (SolidBrush b = new SolidBrush(Ui.Accent)) g.FillEllipse(b, r.X + size * 0.32f, r.Y + size * 0.32f, size * 0.36f, size * 0.36f);
        } else {
          using (SolidBrush b = new SolidBrush(Color.White)) g.FillEllipse(b, r);
          using (Pen p = new Pen(Ui.LineStrong, 1.6f)) g.DrawEllipse(p, r.X + 1f, r.Y + 1f, size - 2f, size - 2f);
        }
        // The active row's label is bold. The label starts size + Ui.Px(14f) from the left and is
        // cut off with an ellipsis to stay on one line.
        using (Font f = state == 1 ? Ui.F(10.5f, FontStyle.Bold) : Ui.F(10.5f)) TextRenderer.DrawText(g, Items[i], f, new Rectangle((int)(size + Ui.Px(14f)), i * RowHeight, Width - (int)size - Ui.Px(14f), RowHeight), Ui.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
      }
    }
    protected override void Dispose(bool disposing) {
      // Stopping and disposing the timer keeps its tick handler from invalidating the control
      // after it has been disposed.
      if (disposing && timer != null) { timer.Stop(); timer.Dispose(); timer = null; }
      base.Dispose(disposing);
    }
  }
}
