/*
 * Provides a family of fixed-size dialog windows for server actions, server settings and
 * uninstalling, all built on one shared layout. ToolForm.Create picks the window from a mode
 * string. Each subclass starts its work from its Shown event and calls Busy while a worker thread
 * runs through Run. It then calls Done and AddButton to show the outcome, and Relayout to position
 * the controls and set the window height. Run executes work off the UI thread and posts the
 * integer result back with BeginInvoke, so the completion callbacks touch controls on the UI
 * thread. Uninstalling copies this executable to a temp folder and relaunches it elevated in
 * "uninstall-run" mode, where UninstallRunForm runs the install script.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using ElnoZa;

namespace MeltaTec
{
    /// <summary>
    /// Base window with a header on top, a button strip at the bottom, and a body holding the
    /// badge, heading, paragraph, progress bar and a free area that subclasses fill before calling
    /// Relayout.
    /// </summary>
    class ToolForm : Form
    {
        protected Panel body;
        protected Panel bottom;
        protected Panel area;
        protected FlowLayoutPanel btns;
        protected Label head;
        protected Label text;
        protected LoaderBar bar;
        protected BadgeView badge;
        ToolHeader header;
        public int Result = 0;

        /// <summary>
        /// Any mode other than the three named ones, including null, becomes a TaskForm, which
        /// reads the mode itself; TaskForm runs an unknown mode as "start".
        /// </summary>
        public static Form Create(string mode)
        {
            if (mode == "settings") return new SettingsForm();
            if (mode == "uninstall") return new UninstallAskForm();
            if (mode == "uninstall-run") return new UninstallRunForm();
            return new TaskForm(mode);
        }

        public ToolForm(string subtitle)
        {
            Text = "GARTELIX MAKER - " + subtitle;
            // AppIcon can return null, in which case the default form icon is kept.
            Icon ic = App.AppIcon(); if (ic != null) Icon = ic;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White; ForeColor = Ui.Ink;
            Font = Ui.F(10.5f);
            // Automatic scaling is off, and every size below goes through Ui.Px instead.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Ui.Px(680), Ui.Px(440));

            body = new Panel();
            body.Dock = DockStyle.Fill; body.BackColor = Color.White;
            // The body is added before the bottom and header panels because WinForms docks
            // later-added controls first, so the Fill dock only takes the space the other two
            // leave.
            Controls.Add(body);

            bottom = new Panel();
            bottom.Dock = DockStyle.Bottom; bottom.Height = Ui.Px(66);
            bottom.BackColor = Ui.Panel;
            // Draws a one-pixel separator line along the top edge of the button strip.
            bottom.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
            };
            Controls.Add(bottom);
            btns = new FlowLayoutPanel();
            // With right-to-left flow, the first button added sits at the far right, so callers
            // add Close first and the other buttons appear to its left.
            btns.FlowDirection = FlowDirection.RightToLeft;
            btns.Dock = DockStyle.Fill;
            btns.Padding = new Padding(Ui.Px(18), Ui.Px(13), Ui.Px(18), 0);
            btns.BackColor = Ui.Panel;
            bottom.Controls.Add(btns);

            header = new ToolHeader(subtitle);
            header.Dock = DockStyle.Top; header.Height = Ui.Px(140);
            Controls.Add(header);

            badge = new BadgeView();
            badge.Visible = false;
            body.Controls.Add(badge);
            head = Ui.Text("", 15f, FontStyle.Bold);
            body.Controls.Add(head);
            text = Ui.Para("", 10.5f, Ui.Px(560));
            body.Controls.Add(text);
            bar = new LoaderBar();
            bar.Indeterminate = true; bar.Visible = false;
            body.Controls.Add(bar);
            // Subclasses place their controls in this panel with coordinates starting at 0;
            // Relayout sizes the panel to the lowest child.
            area = new Panel();
            area.BackColor = Color.White;
            body.Controls.Add(area);
        }

        /// <summary>
        /// Switches to the working state and hides the control box, which makes OnFormClosing
        /// refuse user closing until Done restores it.
        /// </summary>
        public void Busy(string h, string t)
        {
            badge.Visible = false; bar.Visible = true; bar.Indeterminate = true;
            head.Text = h; text.Text = t;
            area.Controls.Clear(); btns.Controls.Clear();
            ControlBox = false;
            Relayout();
        }

        public void Done(string kind, string h, string t)
        {
            // A null kind hides the badge, as SettingsForm.Edit uses it. Done clears the area and
            // the buttons, so callers add their content after Done and then call Relayout again.
            badge.Kind = kind; badge.Visible = kind != null; badge.Invalidate();
            bar.Visible = false;
            head.Text = h; text.Text = t;
            area.Controls.Clear(); btns.Controls.Clear();
            ControlBox = true;
            Relayout();
        }

        /// <summary>
        /// A primary button becomes the AcceptButton, so Enter clicks it; a later primary button
        /// replaces an earlier one. The left margin spaces the buttons apart.
        /// </summary>
        public FlatButton AddButton(string caption, bool primary, EventHandler click)
        {
            FlatButton b = new FlatButton(caption, primary);
            b.Margin = new Padding(Ui.Px(10), 0, 0, 0);
            if (click != null) b.Click += click;
            btns.Controls.Add(b);
            if (primary) AcceptButton = b;
            return b;
        }

        /// <summary>
        /// Stacks the heading, paragraph, bar and area in one column and then grows the window
        /// height to fit. If Ui.Px returned its argument, a badge 48 wide would move the column to
        /// x = 30 + 48 + 16 = 94.
        /// </summary>
        public void Relayout()
        {
            int m = Ui.Px(30), top = Ui.Px(24);
            int x = m;
            if (badge.Visible)
            {
                badge.Location = new Point(m, top);
                x = m + badge.Width + Ui.Px(16);
            }
            // The column width leaves the same 30-unit margin on the right as on the left.
            int w = body.ClientSize.Width - x - m;
            head.Location = new Point(x, top + (badge.Visible ? Ui.Px(2) : 0));
            text.Width = w; Ui.Fit(text);
            text.Location = new Point(x, head.Bottom + Ui.Px(4));
            // An empty paragraph is hidden so that the next row starts right under the heading.
            text.Visible = text.Text != "";
            int y = (text.Visible ? text.Bottom : head.Bottom) + Ui.Px(16);
            if (bar.Visible) { bar.SetBounds(x, y, w, Ui.Px(8)); y = bar.Bottom + Ui.Px(16); }
            int h = 0;
            // The area has no size of its own, so its height is the lowest Bottom among its
            // children; an empty area gets height 0 and is hidden.
            foreach (Control c in area.Controls) h = Math.Max(h, c.Bottom);
            area.SetBounds(x, y, w, h);
            area.Visible = h > 0;
            // The width stays fixed and only the height changes. For example, header 140 + bottom
            // 66 + area bottom 300 + 22 gives 528, which is above the 380 minimum, so 528 is used.
            int need = header.Height + bottom.Height + (h > 0 ? area.Bottom : y) + Ui.Px(22);
            ClientSize = new Size(ClientSize.Width, Math.Max(Ui.Px(380), need));
        }

        /// <summary>
        /// Matches the column width w in Relayout, so it must be read after Done has set the badge
        /// visibility.
        /// </summary>
        public int AreaWidth { get { return body.ClientSize.Width - Ui.Px(60) - (badge.Visible ? badge.Width + Ui.Px(16) : 0); } }

        /// <summary>
        /// Runs work on a background thread so that the thread does not keep the process alive. Any
        /// exception from work becomes result -3.
        /// </summary>
        public void Run(Func<int> work, Action<int> done)
        {
            Thread th = new Thread(delegate() {
                int rc;
                try { rc = work(); } catch { rc = -3; }
                try {
                    MethodInvoker fin = delegate() { done(rc); };
                    // BeginInvoke throws when the window handle no longer exists; the empty catch
                    // then drops the callback.
                    BeginInvoke(fin);
                } catch { }
            });
            th.IsBackground = true; th.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closing is cancelled while busy; other close reasons, such as
            // Windows shutting down, pass through.
            if (!ControlBox && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; return;
            }
            base.OnFormClosing(e);
        }
    }

    // The server actions: Start / Stop / Restart / Repair / Info / Browser / Student.
    class TaskForm : ToolForm
    {
        string mode;
        /// <summary>
        /// The work starts on Shown, so the window is on screen before Busy and the script run.
        /// </summary>
        public TaskForm(string m) : base(Sub(m)) { mode = m; Shown += delegate { Go(mode); }; }

        /// <summary>
        /// "start" and any unrecognised mode fall to the default subtitle.
        /// </summary>
        static string Sub(string m)
        {
            switch (m)
            {
                case "stop": return "Stop the GARTELIX server";
                case "restart": return "Restart the GARTELIX server";
                case "repair": return "Repair the GARTELIX server";
                case "info": return "Portal addresses";
                case "browser": return "Open in the web browser";
                case "student": return "Student assessment portal";
                default: return "Start the GARTELIX server";
            }
        }

        /// <summary>
        /// Every mode first needs the server script. "stop" and "repair" have their own flows, and
        /// all other modes run the script with "start" or "restart".
        /// </summary>
        void Go(string m)
        {
            if (!File.Exists(App.ServerScript))
            {
                Done("bad", "The GARTELIX server script was not found", App.ServerScript + "\r\nRun the GARTELIX MAKER Setup again.");
                AddButton("Close", true, delegate { Close(); });
                return;
            }
            if (m == "stop")
            {
                Busy("Stopping the GARTELIX server...", "Please wait.");
                Run(delegate { return App.RunServerScript("stop", 90000); }, delegate(int rc) {
                    if (rc != 0) Done("bad", "The GARTELIX server could not be stopped", "It may still be running. See the logs folder for details.");
                    else Done("ok", "The GARTELIX server has been stopped", "Students cannot use the assessment portal until the server is started again (desktop icon or Start Menu > Start GARTELIX server).");
                    AddButton("Close", true, delegate { Close(); });
                });
                return;
            }
            // The elevated repair's result matters only when it is -4; otherwise the outcome
            // depends on the start that follows.
            if (m == "repair")
            {
                Busy("Repairing the GARTELIX folders...", "Windows asks for administrator permission - choose Yes. This can take a minute.");
                Run(delegate {
                    int e = App.RunRepairElevated();
                    if (e == -4) return -4;
                    int s = App.RunServerScript("start", 240000);
                    // Any non-zero start result collapses to 1, so -4 stays reserved for the
                    // cancelled case in the handler below.
                    return s == 0 ? 0 : 1;
                }, delegate(int rc) {
                    if (rc == -4)
                    {
                        Done("warn", "The repair was cancelled", "Windows asks for administrator permission to repair the GARTELIX folders. Click Try again and choose Yes.");
                        AddButton("Close", false, delegate { Close(); });
                        // Go("repair") calls Busy again, which clears these buttons before the
                        // retry.
                        AddButton("Try again", true, delegate { Go("repair"); });
                        return;
                    }
                    if (rc == 0) ShowAddresses("Repaired - the GARTELIX server is running");
                    else Failed();
                });
                return;
            }
            // Only "restart" maps to the restart action; "info", "browser", "student", "start" and
            // unknown modes all run "start".
            string action = m == "restart" ? "restart" : "start";
            Busy(m == "restart" ? "Restarting the GARTELIX server..." : (m == "info" ? "Checking the GARTELIX server..." : "Starting the GARTELIX server..."),
                 "The port is checked and the server starts in the background. Please wait.");
            Run(delegate { return App.RunServerScript(action, 240000); }, delegate(int rc) {
                if (rc != 0) { Failed(); return; }
                // The browser and student modes run start first and then open a URL built from
                // BaseUrl with a path that depends on the mode.
                if (m == "browser" || m == "student")
                {
                    string url = App.BaseUrl() + (m == "student" ? "gartelix/" : "gartelix/admin/");
                    App.OpenExternal(url);
                    Done("ok", m == "student" ? "Student portal opened in your web browser" : "Opened in your web browser", url + "\r\nThis window closes by itself.");
                    AddButton("Close", true, delegate { Close(); });
                    // A WinForms timer ticks on the UI thread, so Close can be called directly;
                    // 3500 ms gives the user time to read the URL.
                    System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
                    tm.Interval = 3500;
                    tm.Tick += delegate { tm.Stop(); Close(); };
                    tm.Start();
                    return;
                }
                ShowAddresses(m == "restart" ? "The GARTELIX server was restarted" : "The GARTELIX server is running");
            });
        }

        /// <summary>
        /// Shows the status text if it is not empty, otherwise a pointer to the logs. Repair is the
        /// primary button and reruns Go in repair mode.
        /// </summary>
        void Failed()
        {
            string info = App.StatusText();
            Done("bad", "The GARTELIX server could not be started", info == "" ? "See the logs folder for details." : info);
            AddButton("Close", false, delegate { Close(); });
            AddButton("Open logs", false, delegate { App.OpenExternal(Path.Combine(App.RootDir, "logs")); });
            AddButton("Repair", true, delegate { Go("repair"); });
            Relayout();
        }

        /// <summary>
        /// Each entry is read as a pair: index 0 is the label and index 1 is the URL.
        /// </summary>
        void ShowAddresses(string title)
        {
            List<string[]> list = App.Addresses();
            bool network = false;
            foreach (string[] e in list)
                if (e[1].IndexOf("localhost", StringComparison.OrdinalIgnoreCase) < 0) network = true;
            Done("ok", title, network ? "Students and staff type these addresses in the web browser of their computer, tablet or phone (connected to the same network):"
                                      : "The server runs on this computer:");
            int y = 0;
            // Read after Done so that the visible badge is already subtracted from the width.
            int w = AreaWidth;
            foreach (string[] e in list)
            {
                string url = e[1];
                Card card = new Card();
                card.Fill = Ui.Panel;
                card.SetBounds(0, y, w, Ui.Px(54));
                Label nm = Ui.Text(e[0], 9f, FontStyle.Bold);
                nm.Location = new Point(Ui.Px(14), Ui.Px(6));
                card.Controls.Add(nm);
                Label ad = Ui.Text(url, 12.5f, FontStyle.Bold);
                ad.Location = new Point(Ui.Px(14), Ui.Px(22));
                card.Controls.Add(ad);
                FlatButton cp = new FlatButton("Copy", false);
                cp.Size = new Size(Ui.Px(84), Ui.Px(34));
                // Right-aligns the Copy button inside the card and centres it vertically.
                cp.Location = new Point(w - cp.Width - Ui.Px(10), (card.Height - cp.Height) / 2);
                // url is declared inside the loop, so each Copy button copies its own address. A
                // clipboard failure leaves the caption unchanged.
                cp.Click += delegate { try { Clipboard.SetText(url); cp.Text = "Copied"; cp.Invalidate(); } catch { } };
                card.Controls.Add(cp);
                area.Controls.Add(card);
                // Cards stack downward with an 8-unit gap, and Relayout later sizes the area to
                // the last card or bullet.
                y = card.Bottom + Ui.Px(8);
            }
            if (!network)
            {
                Bullet n = new Bullet("Network access is off or no network was found, so only this computer can open the GARTELIX. "
                    + "Change it in Start Menu > Server settings.", "warn", w);
                n.Location = new Point(0, y + Ui.Px(4));
                area.Controls.Add(n);
            }
            AddButton("Close", true, delegate { Close(); });
            AddButton("Open the program", false, delegate {
                try {
                    // Starts this executable again without arguments, then closes this window
                    // whether or not the start succeeded.
                    System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location);
                } catch { }
                Close();
            });
            Relayout();
        }
    }

    /// <summary>
    /// Edits the port and network keys in server.ini under App.ToolsDir. Current values are read
    /// with App.ReadIni, and the file itself is rewritten line by line.
    /// </summary>
    class SettingsForm : ToolForm
    {
        NumericUpDown num;
        CheckBox lan;
        string ini;

        public SettingsForm() : base("Server settings")
        {
            ini = Path.Combine(App.ToolsDir, "server.ini");
            Shown += delegate { Edit(); };
        }

        void Edit()
        {
            Done(null, "Server settings", "Changes take effect when the GARTELIX server is restarted.");
            int w = AreaWidth;

            Label l1 = Ui.Text("Web port", 10.5f, FontStyle.Bold);
            area.Controls.Add(l1);
            num = new NumericUpDown();
            num.Minimum = 1; num.Maximum = 65535;
            int p;
            // The preferred port wins, and the plain http_port key is used only when the preferred
            // one is empty.
            string sp = App.ReadIni("http_port_preferred");
            if (sp == "") sp = App.ReadIni("http_port");
            // A value that does not parse, is out of range, or equals 80 falls back to 8800; for
            // example "80" or "abc" both show 8800.
            num.Value = int.TryParse(sp, out p) && p >= 1 && p <= 65535 && p != 80 ? p : 8800;
            num.Font = Ui.F(11); num.ForeColor = Ui.Ink;
            num.SetBounds(0, l1.Bottom + Ui.Px(6), Ui.Px(110), Ui.Px(30));
            area.Controls.Add(num);
            // The width leaves room for the 110-wide port box plus the 16-unit gap before the
            // note.
            Label l2 = Ui.Para("Any port from 1 to 65535 except 80. If the port is busy, the next free one is used automatically. Now in use: " + App.Port() + ".", 9.5f, w - Ui.Px(126));
            l2.Location = new Point(num.Right + Ui.Px(16), num.Top);
            area.Controls.Add(l2);

            lan = new CheckBox();
            lan.Text = "Students may connect over the school network (LAN / Wi-Fi)";
            lan.Font = Ui.F(10.5f); lan.ForeColor = Ui.Ink; lan.AutoSize = true;
            // Any value other than "0", including an empty result, checks the box.
            lan.Checked = App.ReadIni("lan") != "0";
            // Placed below whichever is taller, the port box or the note beside it.
            lan.Location = new Point(0, Math.Max(num.Bottom, l2.Bottom) + Ui.Px(16));
            area.Controls.Add(lan);

            AddButton("Cancel", false, delegate { Close(); });
            AddButton("Save", true, delegate { Save(); });
            Relayout();
        }

        /// <summary>
        /// NumericUpDown accepts 80, so it is rejected here before anything is written.
        /// </summary>
        void Save()
        {
            int port = (int)num.Value;
            if (port == 80)
            {
                MessageBox.Show(this, "Port 80 is not used by GARTELIX MAKER. Choose another port, for example 8800.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                List<string> lines = new List<string>();
                // The existing lines are kept, so keys and comments other than the three set below
                // survive the rewrite.
                if (File.Exists(ini)) lines.AddRange(File.ReadAllLines(ini));
                Set(lines, "http_port_preferred", port.ToString());
                // Both port keys get the same value, so the preference read in Edit and the plain
                // port agree.
                Set(lines, "http_port", port.ToString());
                Set(lines, "lan", lan.Checked ? "1" : "0");
                // Written as ASCII with CRLF line ends. On any failure the edit controls stay in
                // place so the user can retry.
                File.WriteAllText(ini, string.Join("\r\n", lines.ToArray()) + "\r\n", System.Text.Encoding.ASCII);
            } catch (Exception ex) {
                MessageBox.Show(this, "The settings could not be saved:\r\n" + ex.Message
                    + "\r\n\r\nRun Start Menu > Repair GARTELIX server and try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Done clears the area, which removes the edit controls and ends editing.
            Done("ok", "Settings saved", "Port " + port + (lan.Checked ? ", network access on." : ", this computer only.") + " Restart the GARTELIX server now so that the change takes effect?");
            AddButton("Later", false, delegate { Close(); });
            AddButton("Restart now", true, delegate {
                // Passes "restart", the same mode string Create maps to the restart TaskForm.
                try { System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location, "restart"); } catch { }
                Close();
            });
            Relayout();
        }

        /// <summary>
        /// A line matches when, after leading whitespace, it starts with "key=" or "key =".
        /// Including "=" keeps "http_port" from matching "http_port_preferred=". Only the first
        /// match is replaced, as a whole line, and later duplicates are left as they are. If
        /// nothing matches, the pair is appended.
        /// </summary>
        static void Set(List<string> lines, string key, string value)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].TrimStart();
                if (t.StartsWith(key + "=") || t.StartsWith(key + " ="))
                {
                    lines[i] = key + "=" + value; return;
                }
            }
            lines.Add(key + "=" + value);
        }
    }

    /// <summary>
    /// Confirmation step. Uninstall stays disabled until the checkbox is ticked.
    /// </summary>
    class UninstallAskForm : ToolForm
    {
        public UninstallAskForm() : base("Uninstall")
        {
            Shown += delegate { Ask(); };
        }

        void Ask()
        {
            Done("warn", "Remove GARTELIX MAKER?", "This removes the program, the portable PHP, the shortcuts and ALL EXAM DATA in " + App.RootDir + " from this computer.");
            int w = AreaWidth;
            Bullet b = new Bullet("A copy of the GARTELIX database is saved on your desktop first. You can restore it later under Data > Backup & Restore.", "ok", w);
            area.Controls.Add(b);
            CheckBox sure = new CheckBox();
            sure.Text = "Yes, remove GARTELIX MAKER from this computer";
            sure.Font = Ui.F(10.5f, FontStyle.Bold); sure.ForeColor = Ui.Ink; sure.AutoSize = true;
            sure.Location = new Point(0, b.Bottom + Ui.Px(14));
            area.Controls.Add(sure);
            AddButton("Cancel", false, delegate { Close(); });
            FlatButton go = AddButton("Uninstall", true, delegate { Start(); });
            // AddButton made Uninstall the AcceptButton; clearing it means Enter cannot start the
            // removal.
            AcceptButton = null;
            go.Enabled = false;
            sure.CheckedChanged += delegate { go.Enabled = sure.Checked; };
            Relayout();
        }

        /// <summary>
        /// Copies this executable, the two WebView2 DLLs if present, and the install script into a
        /// new temp folder named with six hex characters of a GUID. It then launches the copy
        /// elevated with "uninstall-run" and the quoted root directory.
        /// </summary>
        void Start()
        {
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "GARTELIX_Uninstall_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(tmp);
                string self = Path.Combine(tmp, "GARTELIX_Uninstall.exe");
                File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, self, true);
                foreach (string f in new string[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Install-GARTELIX.ps1" })
                {
                    string src = Path.Combine(App.ToolsDir, f);
                    if (File.Exists(src)) File.Copy(src, Path.Combine(tmp, f), true);
                }
                // The DLLs are optional, but without the script the copy has nothing to run, so
                // the launch stops here.
                if (!File.Exists(Path.Combine(tmp, "Install-GARTELIX.ps1")))
                    throw new Exception("Install-GARTELIX.ps1 was not found in " + App.ToolsDir + ".");
                var psi = new System.Diagnostics.ProcessStartInfo(self, "uninstall-run \"" + App.RootDir + "\"");
                psi.UseShellExecute = true; psi.Verb = "runas"; psi.WorkingDirectory = tmp;
                // This window closes only after a successful launch; on any exception it stays
                // open.
                System.Diagnostics.Process.Start(psi);
                Close();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show(this, "Windows asks for administrator permission to remove the program. Click Uninstall again and choose Yes.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The uninstall could not be started:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Runs the copied Install-GARTELIX.ps1 next to this program in uninstall mode on App.RootDir
    /// and shows its result.
    /// </summary>
    class UninstallRunForm : ToolForm
    {
        string reason = "";

        public UninstallRunForm() : base("Uninstall")
        {
            Shown += delegate { Go(); };
        }

        void Go()
        {
            // The script is looked up next to the running executable, which is the temp copy
            // UninstallAskForm launched.
            string script = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Install-GARTELIX.ps1");
            if (!File.Exists(script))
            {
                Done("bad", "GARTELIX MAKER could not be removed", "Install-GARTELIX.ps1 was not found:\r\n" + script);
                AddButton("Close", true, delegate { Close(); });
                return;
            }
            Busy("Removing GARTELIX MAKER...", "The database is copied to your desktop, then " + App.RootDir + " is removed. Please wait.");
            Run(delegate {
                // Runs the script hidden with -Uninstall, -NoPause and -InstallDir set to the root
                // directory.
                var si = new System.Diagnostics.ProcessStartInfo(App.PowerShellExe(), "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -Uninstall -NoPause -InstallDir \"" + App.RootDir + "\"");
                si.UseShellExecute = false; si.CreateNoWindow = true; si.RedirectStandardOutput = true;
                si.WorkingDirectory = Path.GetDirectoryName(script);
                using (var p = System.Diagnostics.Process.Start(si))
                {
                    // The last FAIL line the script writes is the reason shown on failure.
                    string ln;
                    // Standard output is read to its end before WaitForExit so the child cannot
                    // block on a full pipe.
                    while ((ln = p.StandardOutput.ReadLine()) != null)
                        if (ln.StartsWith("@@FAIL|")) reason = ln.Substring(7).Replace("\\n", "\r\n");
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }, delegate(int rc) {
                // Success needs both exit code 0 and no FAIL line. If PowerShell cannot be
                // started, Run reports -3, and that is shown as the exit code.
                if (rc == 0 && reason == "")
                    Done("ok", "GARTELIX MAKER has been removed", App.RootDir + " was removed from this computer.");
                else
                    Done("bad", "GARTELIX MAKER could not be removed", reason != "" ? reason : "The uninstall stopped with exit code " + rc + ".");
                AddButton("Close", true, delegate { Close(); });
            });
        }
    }
}
