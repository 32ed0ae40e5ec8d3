using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElnoZa {
  /// <summary>
  /// Rounded progress bar: Value fills 0 to 100 percent; Indeterminate runs a sliding segment.
  /// </summary>
  internal class LoaderBar : Control {
    private float value;
    private float phase;
    private Timer timer;
    public LoaderBar() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      timer = new Timer();
      timer.Interval = 30;
      timer.Tick += delegate { phase = (phase + 0.015f) % 1f; Invalidate(); };
    }
    public float Value { get { return value; } set { this.value = Math.Max(0f, Math.Min(100f, value)); Invalidate(); } }
    public bool Indeterminate {
      get { return timer.Enabled; }
      set { timer.Enabled = value; Invalidate(); }
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Color.White);
      Ui.Smooth(g);
      float r = Height / 2f;
      using (System.Drawing.Drawing2D.GraphicsPath p = Ui.Round(new RectangleF(0, 0, Width - 1, Height - 1), r))
      using (SolidBrush b = new SolidBrush(Ui.Line)) g.FillPath(b, p);
      float x = 0, w = (Width - 1) * value / 100f;
      if (Indeterminate) { w = (Width - 1) * 0.3f; x = (Width - 1 + w) * phase - w; }
      if (w <= 0f) return;
      g.SetClip(new RectangleF(0, 0, Width, Height));
      using (System.Drawing.Drawing2D.GraphicsPath p = Ui.Round(new RectangleF(x, 0, w, Height - 1), r))
      using (SolidBrush b = new SolidBrush(Ui.Accent)) g.FillPath(b, p);
    }
    protected override void Dispose(bool disposing) {
      if (disposing && timer != null) { timer.Dispose(); }
      base.Dispose(disposing);
    }
  }
}
