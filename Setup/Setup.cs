/*
 * Runs a self-extracting Windows Forms installer. Main turns on DPI awareness and visual styles,
 * runs a SetupForm and returns its ExitCode as the process exit code. Extract finds the files
 * appended to the running executable through a 16-byte trailer at its end and writes each one into
 * a target folder while reporting fractional progress. Helpers resolve install folders, the
 * PowerShell path, version text and argument quoting, and list antivirus products other than the
 * two excluded built-in names. ArtPanel, BadgeBox and SecurityNoticeForm are owner-drawn UI, and
 * the notice form returns Yes or No as its DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

static class GartelixSetup
{
    /// <summary>
    /// Extract accepts the payload only when the last eight bytes of the executable, read as ASCII,
    /// equal this string.
    /// </summary>
    public const string Magic = "CBTSFX01";
    public const string AppName = "GARTELIX MAKER";

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        // SetProcessDPIAware is called only on OS major version 6 or later, and any failure, such
        // as a missing entry point, is swallowed so startup continues.
        try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SetupForm form = new SetupForm(args);
        Application.Run(form);
        // The process exit code is whatever the form's ExitCode holds after its message loop ends.
        return form.ExitCode;
    }

    public static string Version()
    {
        Version v = Assembly.GetExecutingAssembly().GetName().Version;
        return v.Major + "." + v.Minor + "." + v.Build;
    }

    public static string PowerShellExe()
    {
        string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                "WindowsPowerShell\\v1.0\\powershell.exe");
        // When the System32 copy is absent, the bare name is returned and the OS search path
        // resolves it.
        return File.Exists(p) ? p : "powershell.exe";
    }

    // Payload = file count, then name, length and contents of each file, followed by a
    // 16-byte trailer (payload offset + magic).
    public static int Extract(string self, string dir, Action<double> progress)
    {
        // Returns the number of files written. Each validation failure throws an Exception with a
        // user-facing message, and files written before the failure stay in dir.
        using (FileStream fs = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // A file shorter than 32 bytes cannot hold the 16-byte trailer plus a payload, so it
            // is rejected.
            if (fs.Length < 32) throw new Exception("The installer is damaged (too small).");
            byte[] tail = new byte[16];
            fs.Seek(-16, SeekOrigin.End);
            ReadFull(fs, tail, 16);
            if (Encoding.ASCII.GetString(tail, 8, 8) != Magic)
                throw new Exception("The installer is damaged (no installation data found).");
            // Trailer bytes 0 to 7 hold the payload start offset as an Int64 in BitConverter byte
            // order, and bytes 8 to 15 hold the magic.
            long offset = BitConverter.ToInt64(tail, 0);
            if (offset <= 0 || offset >= fs.Length - 16)
                throw new Exception("The installer is damaged (bad data offset).");
            // payloadLen spans everything from offset up to the trailer, including the count,
            // names and lengths, so progress counts those header bytes too.
            long payloadLen = fs.Length - 16 - offset;

            fs.Seek(offset, SeekOrigin.Begin);
            // The reader is not disposed, because disposing it would close fs, which the outer
            // using already closes. ReadString reads a length-prefixed UTF-8 name.
            BinaryReader br = new BinaryReader(fs, Encoding.UTF8);
            int count = br.ReadInt32();
            // A count outside 1 to 1000 is treated as corruption.
            if (count <= 0 || count > 1000) throw new Exception("The installer is damaged (bad file count).");

            // One 1 MiB buffer is reused for every file.
            byte[] buf = new byte[1024 * 1024];
            for (int i = 0; i < count; i++)
            {
                string name = br.ReadString();
                long len = br.ReadInt64();
                // Each name must be a bare file name. Any directory part makes GetFileName differ,
                // and any ".." is rejected, so every output lands directly in dir.
                if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOf("..", StringComparison.Ordinal) >= 0)
                    throw new Exception("The installer is damaged (bad file name).");
                // The declared length must end before the trailer. For example, at position 5000
                // in a 20016-byte file, len may be at most 15000.
                if (len < 0 || fs.Position + len > fs.Length - 16)
                    throw new Exception("The installer is damaged (file " + name + " is cut off).");
                // FileMode.Create overwrites any file of the same name already in dir.
                using (FileStream o = new FileStream(Path.Combine(dir, name), FileMode.Create, FileAccess.Write))
                {
                    long left = len;
                    while (left > 0)
                    {
                        int want = (int)Math.Min(buf.Length, left);
                        int got = fs.Read(buf, 0, want);
                        if (got <= 0) throw new Exception("The installer is damaged (unexpected end).");
                        o.Write(buf, 0, got);
                        left -= got;
                        // Progress is the fraction of the payload consumed since offset, reported
                        // after each chunk. With a 1,000,000-byte payload, reading up to offset +
                        // 250,000 reports 0.25.
                        if (progress != null && payloadLen > 0)
                            progress((double)(fs.Position - offset) / payloadLen);
                    }
                }
            }
            return count;
        }
    }

    /// <summary>
    /// The loop is needed because Stream.Read may return fewer bytes than requested. A zero return
    /// before len bytes have been read means the file ended early.
    /// </summary>
    static void ReadFull(Stream s, byte[] b, int len)
    {
        int at = 0;
        while (at < len)
        {
            int got = s.Read(b, at, len - at);
            if (got <= 0) throw new Exception("The installer is damaged (unexpected end).");
            at += got;
        }
    }

    public static string DefaultInstallDir()
    {
        // Fixed install folder for new installs: C:\UNICBTC.
        return "C:\\UNICBTC";
    }

    // Accept either an install folder ending in UNICBTC or a parent folder.
    // If the user selects C:\, the effective folder is C:\UNICBTC; if they select C:\Apps,
    // the effective folder is C:\Apps\UNICBTC.
    public static string NormalizeInstallDir(string parentOrInstallDir)
    {
        // GetFullPath resolves relative input against the current directory and throws on an empty
        // or invalid path.
        string raw = Path.GetFullPath(parentOrInstallDir.Trim());
        string root = Path.GetPathRoot(raw);
        string trimmed = raw.TrimEnd('\\');

        if (root != null)
        {
            string rootTrim = root.TrimEnd('\\');
            // For "C:\", trimmed becomes "C:", which is no longer than the root without its slash,
            // so the root "C:\" is restored. Without this, Path.Combine would give the
            // drive-relative "C:UNICBTC" instead of "C:\UNICBTC".
            if (trimmed.Length < rootTrim.Length + 1) trimmed = root; // C: / C:\ handling
        }

        string last = Path.GetFileName(trimmed.TrimEnd('\\'));
        if (!string.Equals(last, "UNICBTC", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(trimmed, "UNICBTC");

        return trimmed;
    }

    public static string PreviousProgramFilesInstallDir()
    {
        // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process on 64-bit
        // Windows, where SpecialFolder.ProgramFiles would give the x86 folder.
        string pf = Environment.GetEnvironmentVariable("ProgramW6432");
        if (string.IsNullOrEmpty(pf)) pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrEmpty(pf)) pf = "C:\\Program Files";
        return Path.Combine(pf.TrimEnd('\\'), "UNICBTC");
    }

    public static string OldInstallDir()
    {
        string drive = Environment.GetEnvironmentVariable("SystemDrive");
        // Without SystemDrive the result is "C:\MELTATEC".
        if (string.IsNullOrEmpty(drive)) drive = "C:";
        // A trailing backslash on SystemDrive is removed so that exactly one separator comes
        // before the folder name.
        return drive.TrimEnd('\\') + "\\MELTATEC";
    }

    public static List<string> ThirdPartyAntivirusProducts()
    {
        List<string> found = new List<string>();
        try
        {
            // Queries the Windows Security Center WMI namespace and reads each registered
            // antivirus product's displayName.
            using (System.Management.ManagementObjectSearcher searcher =
                new System.Management.ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct"))
            using (System.Management.ManagementObjectCollection products = searcher.Get())
            {
                foreach (System.Management.ManagementObject product in products)
                {
                    object raw = product["displayName"];
                    string name = raw == null ? "" : Convert.ToString(raw).Trim();
                    if (name.Length == 0) continue;
                    // Names containing either built-in product string, compared ignoring case, are
                    // skipped, so only third-party products are reported.
                    if (name.IndexOf("Windows Defender", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (name.IndexOf("Microsoft Defender", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Duplicates are dropped by exact, case-sensitive comparison, and first-seen
                    // order is kept.
                    if (!found.Contains(name)) found.Add(name);
                }
            }
        }
        catch
        {
            // If the query fails, an empty result is returned.
        }
        return found;
    }

    public static string Quote(string a)
    {
        // The argument is returned unchanged only when it is non-empty and has no space, tab,
        // quote or shell metacharacter. Otherwise it is wrapped in double quotes with embedded
        // quotes removed, so C:\My Dir becomes "C:\My Dir" and an empty string becomes "".
        return a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"', '&', '|', '<', '>', '^' }) < 0
            ? a : "\"" + a.Replace("\"", "") + "\"";
    }
}

// Artwork panel with branding.
class ArtPanel : Panel
{
    private Image art;
    private Icon icon;

    public ArtPanel()
    {
        // The panel is owner-drawn with double buffering and repaints fully on resize, because the
        // badge width follows the panel width.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        art = ElnoZa.Ui.Res("setup_panel.jpg");
        // The icon is the running executable's associated icon. If extraction fails, it stays null
        // and the badge is drawn without an icon.
        try { icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { icon = null; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        ElnoZa.Ui.Smooth(g);
        Rectangle full = ClientRectangle;
        if (art != null)
        {
            ElnoZa.Ui.Cover(g, art, full, 0.55f);
        }
        else
        {
            // When no artwork loaded, a vertical gradient fills the panel instead.
            using (LinearGradientBrush br = new LinearGradientBrush(full, Color.FromArgb(56, 189, 248), Color.FromArgb(49, 46, 129), LinearGradientMode.Vertical))
                g.FillRectangle(br, full);
            ElnoZa.Ui.Bubbles(g, full, Color.White);
        }

        int margin = ElnoZa.Ui.Px(18);

        // Badge with logo and name.
        Rectangle badge = new Rectangle(margin, margin, Width - margin * 2, ElnoZa.Ui.Px(62));
        // The shadow is filled first, shifted down by a translate that is reset straight after.
        // The near-opaque white badge is then filled over it, so only the shadow's lower edge
        // shows.
        using (GraphicsPath path = ElnoZa.Ui.Round(badge, ElnoZa.Ui.Px(14)))
        {
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(40, 0, 0, 40)))
            {
                g.TranslateTransform(0, ElnoZa.Ui.Px(3));
                g.FillPath(sh, path); g.ResetTransform();
            }
            using (SolidBrush br = new SolidBrush(Color.FromArgb(246, 255, 255, 255)))
                g.FillPath(br, path);
        }
        int isz = ElnoZa.Ui.Px(36);
        if (icon != null)
            using (Icon sized = new Icon(icon, isz, isz))
                g.DrawIcon(sized, new Rectangle(badge.X + ElnoZa.Ui.Px(12), badge.Y + (badge.Height - isz) / 2, isz, isz));
        // The text x position includes the icon size even when no icon was drawn, so the text does
        // not shift.
        int tx = badge.X + ElnoZa.Ui.Px(12) + isz + ElnoZa.Ui.Px(10);
        using (Font f1 = ElnoZa.Ui.F(11, FontStyle.Bold))
            TextRenderer.DrawText(g, "GARTELIX MAKER", f1,
                new Point(tx, badge.Y + ElnoZa.Ui.Px(10)), ElnoZa.Ui.Ink, TextFormatFlags.NoPrefix);
        using (Font f2 = ElnoZa.Ui.F(9))
            TextRenderer.DrawText(g, "Setup  ·  version " + GartelixSetup.Version(), f2,
                new Point(tx, badge.Y + ElnoZa.Ui.Px(33)), ElnoZa.Ui.Ink, TextFormatFlags.NoPrefix);
    }
}

class BadgeBox : Control
{
    /// <summary>
    /// Any value other than "ok" uses BadSoft, so "warn" is drawn with it.
    /// </summary>
    public string Kind = "ok";
    public BadgeBox(string kind)
    {
        Kind = kind;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(ElnoZa.Ui.Px(70), ElnoZa.Ui.Px(70));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's BackColor makes the corners outside the circle blend into the
        // container.
        g.Clear(Parent != null ? Parent.BackColor : Color.White);
        ElnoZa.Ui.Smooth(g);
        Color soft = Kind == "ok" ? ElnoZa.Ui.OkSoft : ElnoZa.Ui.BadSoft;
        using (SolidBrush br = new SolidBrush(soft))
            g.FillEllipse(br, 0, 0, Width - 1, Height - 1);
        // The inner badge is inset by 16% of the width on each side; at 70 pixels wide, that is
        // 11.2 pixels.
        float pad = Width * 0.16f;
        ElnoZa.Ui.Badge(g, new RectangleF(pad, pad, Width - pad * 2 - 1, Height - pad * 2 - 1), Kind);
    }
}

class SecurityNoticeForm : Form
{
    /// <summary>
    /// The caller reads DialogResult: Yes comes from the Yes button or Enter, and No from the No
    /// button, the close mark or Esc.
    /// </summary>
    public SecurityNoticeForm(string detectedProducts)
    {
        Text = "Third-party Antivirus found";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        BackColor = Color.White;
        ClientSize = new Size(ElnoZa.Ui.Px(520), ElnoZa.Ui.Px(310));
        MinimizeBox = false;
        MaximizeBox = false;
        KeyPreview = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);

        Panel header = new Panel();
        header.BackColor = ElnoZa.Ui.Panel;
        // The header width comes from the initial client width, which the later height change
        // leaves as it is.
        header.SetBounds(0, 0, ClientSize.Width, ElnoZa.Ui.Px(78));
        Controls.Add(header);

        BadgeBox badge = new BadgeBox("warn");
        badge.Size = new Size(ElnoZa.Ui.Px(42), ElnoZa.Ui.Px(42));
        badge.Location = new Point(ElnoZa.Ui.Px(22), ElnoZa.Ui.Px(17));
        header.Controls.Add(badge);

        Label title = ElnoZa.Ui.Text("Third-party Antivirus found", 14f, FontStyle.Bold);
        title.Location = new Point(ElnoZa.Ui.Px(78), ElnoZa.Ui.Px(27));
        header.Controls.Add(title);

        // Small close button: same result as selecting No.
        Label closeButton = ElnoZa.Ui.Text("×", 18f, FontStyle.Regular);
        closeButton.AutoSize = false;
        closeButton.TextAlign = ContentAlignment.MiddleCenter;
        closeButton.SetBounds(ClientSize.Width - ElnoZa.Ui.Px(42), ElnoZa.Ui.Px(10), ElnoZa.Ui.Px(30), ElnoZa.Ui.Px(30));
        closeButton.Cursor = Cursors.Hand;
        closeButton.Click += delegate { DialogResult = DialogResult.No; Close(); };
        header.Controls.Add(closeButton);

        Label found = ElnoZa.Ui.Para("Detected: " + detectedProducts, 9.5f, ClientSize.Width - ElnoZa.Ui.Px(48));
        found.Location = new Point(ElnoZa.Ui.Px(24), ElnoZa.Ui.Px(94));
        found.ForeColor = Color.FromArgb(71, 85, 105);
        Controls.Add(found);

        string guidance = "Third-party antivirus may falsely block or quarantine safe files used by this GARTELIX app therefore preventing a successful installation and running of the GARTELIX app.\r\n\r\n" +
                          "For installation and Security software interference guide, Contact the Developer.\r\n\r\n" +
                          "Choose Yes to continue or No to cancel installation.";
        Label details = ElnoZa.Ui.Para(guidance, 11f, ClientSize.Width - ElnoZa.Ui.Px(48));
        // The guidance sits below the detected label's bottom, so a long product list pushes it
        // down.
        details.Location = new Point(ElnoZa.Ui.Px(24), found.Bottom + ElnoZa.Ui.Px(12));
        Controls.Add(details);

        // The height grows to fit the guidance plus room for the buttons. The buttons are placed
        // after this so they sit a fixed margin above the final bottom edge.
        ClientSize = new Size(ClientSize.Width, Math.Max(ElnoZa.Ui.Px(310), details.Bottom + ElnoZa.Ui.Px(78)));

        ElnoZa.FlatButton no = new ElnoZa.FlatButton("No", false);
        no.Size = new Size(ElnoZa.Ui.Px(112), ElnoZa.Ui.Px(40));
        no.Location = new Point(ClientSize.Width - ElnoZa.Ui.Px(24) - no.Width, ClientSize.Height - ElnoZa.Ui.Px(58));
        no.Click += delegate { DialogResult = DialogResult.No; Close(); };
        Controls.Add(no);

        ElnoZa.FlatButton yes = new ElnoZa.FlatButton("Yes", true);
        yes.Size = new Size(ElnoZa.Ui.Px(112), ElnoZa.Ui.Px(40));
        // Yes sits to the left of No, with a gap, on the same row.
        yes.Location = new Point(no.Left - ElnoZa.Ui.Px(12) - yes.Width, no.Top);
        yes.Click += delegate { DialogResult = DialogResult.Yes; Close(); };
        Controls.Add(yes);

        // Enter triggers Yes and Esc triggers No, while No comes before Yes in tab order.
        AcceptButton = yes;
        CancelButton = no;
        no.TabIndex = 0;
        yes.TabIndex = 1;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The window region is rebuilt at every size so the borderless form keeps rounded corners;
        // zero sizes are skipped.
        if (Width > 0 && Height > 0)
        {
            using (GraphicsPath path = ElnoZa.Ui.Round(new RectangleF(0, 0, Width - 1, Height - 1), ElnoZa.Ui.Px(12)))
                Region = new Region(path);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        ElnoZa.Ui.Smooth(e.Graphics);
        // The outline is offset by half a pixel so the 1-pixel pen falls on pixel centres inside
        // the rounded region.
        using (GraphicsPath path = ElnoZa.Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), ElnoZa.Ui.Px(12)))
        using (Pen pen = new Pen(ElnoZa.Ui.LineStrong, 1))
            e.Graphics.DrawPath(pen, path);
    }
}
