/*
 * Draws a rounded rectangle filled and outlined in the Fill and Border colours, and gives each
 * added non-TextBox child the Fill colour as its background.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace ElnoZa {
    internal class Card : Panel {
        public Color Fill = Ui.Panel, Border = Ui.Line;
        public Card() {
            // ResizeRedraw repaints the whole card on resize so the corners stay rounded.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Padding = new Padding(Ui.Px(14));
        }
        protected override void OnPaint(PaintEventArgs e) {
            // Clearing to the parent's colour (white with no parent) paints the corners outside
            // the rounded path.
            var g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Color.White); Ui.Smooth(g);
            // The half-pixel inset keeps the one-pixel outline inside the control; at width 200
            // the path spans 0.5 to 199.
            using (GraphicsPath p = Ui.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Ui.Px(10))) {
                using (SolidBrush b = new SolidBrush(Fill)) g.FillPath(b, p);
                using (Pen pen = new Pen(Border)) g.DrawPath(pen, p);
            }
            base.OnPaint(e);
        }
        protected override void OnControlAdded(ControlEventArgs e) {
            // Fill is copied when a child is added, so later changes to Fill leave existing
            // children unchanged.
            if (!(e.Control is TextBox)) e.Control.BackColor = Fill;
            base.OnControlAdded(e);
        }
    }
}
