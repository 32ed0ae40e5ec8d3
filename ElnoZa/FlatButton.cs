using System.Drawing;
using System.Windows.Forms;

namespace ElnoZa {
  /// <summary>
  /// Flat push button: a filled accent button when primary, otherwise white with a grey border.
  /// </summary>
  internal class FlatButton : Button {
    public FlatButton(string text, bool primary) {
      Text = text;
      Font = Ui.F(10f, primary ? FontStyle.Bold : FontStyle.Regular);
      FlatStyle = FlatStyle.Flat;
      BackColor = primary ? Ui.Accent : Color.White;
      ForeColor = primary ? Color.White : Ui.Ink;
      FlatAppearance.BorderColor = primary ? Ui.Accent : Ui.LineStrong;
      UseMnemonic = false;
      Cursor = Cursors.Hand;
      Size sz = TextRenderer.MeasureText(text, Font);
      Size = new Size(System.Math.Max(Ui.Px(96f), sz.Width + Ui.Px(32f)), Ui.Px(38f));
    }
  }
}
