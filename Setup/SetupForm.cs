/*
 * Runs a Windows Forms install wizard with five pages (welcome, options, install progress, finish
 * and failure), of which ShowPage keeps exactly one visible. ParseArgs seeds the settings from the
 * command line, the options page refines them, and Validate commits them before StartInstall
 * starts a background worker. That worker unpacks the bundled files into a temporary folder and
 * runs the PowerShell install script with the chosen folder and ports. It reads the script's
 * "@@"-tagged output lines into progress, log text, warnings and RESULT values. Worker output
 * reaches controls only through Ui, which posts to the UI thread, and Finished picks the finish or
 * failure page. While the script runs, a named mutex is held and a watcher thread keeps ending the
 * installed program's process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The GARTELIX Setup installation wizard.
/// </summary>
class SetupForm : Form
{
    /// <summary>
    /// StartAppGuard creates the mutex under this name with a Global\ prefix, or with a Local\
    /// prefix if that fails.
    /// </summary>
    public const string SetupMutexName = "MELTATEC_SETUP_RUNNING";
    /// <summary>
    /// Starts at 1, meaning failure; only a successful Finished or the Finish button sets 0, so
    /// closing by Cancel, Close or a declined security notice reports failure.
    /// </summary>
    public int ExitCode = 1;   // read by GartelixSetup.Main after the form closes

    /// <summary>
    /// Labels of the install page's step list; a stage number from a PROGRESS line is matched
    /// against these positions, so index 0 is the first entry here.
    /// </summary>
    static readonly string[] StageNames = {
        "Preparing the installation files",
        "Installing the web server",
        "Installing GarraRo GARTELIX",
        "Setting up the database",
        "Opening the school network (firewall)",
        "Starting the GARTELIX server",
        "Creating the desktop shortcut",
        "Final checks"
    };

    // ------------------------------------------------------------------ state
    string installDir;          // the selected PARENT folder
    /// <summary>
    /// HTTP port passed to the script as -HttpPort; defaults to 8800, may be set by -HttpPort and
    /// is overwritten by Validate from the port box.
    /// </summary>
    int port;
    /// <summary>
    /// HTTPS port passed as -HttpsPort; ParseArgs and the Advanced dialog keep it different from
    /// port and from 80.
    /// </summary>
    int securePort;
    /// <summary>
    /// Only seeds chkAuto; the -NoAutoStart flag is taken from chkAuto.Checked when the install
    /// starts.
    /// </summary>
    bool autoStart;
    /// <summary>
    /// Each entry is quoted and appended after the known script switches, in the order given.
    /// </summary>
    List<string> passThrough;   // unrecognised switches forwarded to the script
    /// <summary>
    /// -1 for a normal run; 1 to 4 make the Shown handler jump to a mocked page, and any value of 0
    /// or more also lifts the close guard in OnClosingForm.
    /// </summary>
    int previewPage;

    // ------------------------------------------------------------------ ui
    ArtPanel           art;
    /// <summary>
    /// right holds the step pills and all page panels; bottom is the 72-pixel button bar beneath
    /// right.
    /// </summary>
    Panel              right, bottom;
    /// <summary>
    /// Progress indicator over the pages; ShowPage sets its index, with finish and failure both
    /// shown as the fourth pill.
    /// </summary>
    ElnoZa.StepPills    pills;
    /// <summary>
    /// All five are children of right with the same bounds; ShowPage makes one visible.
    /// </summary>
    Panel              pWelcome, pOptions, pInstall, pFinish, pFail;
    /// <summary>
    /// Captions and visibility change per page in ShowPage, and OnNext acts according to the
    /// current page.
    /// </summary>
    ElnoZa.FlatButton   btnBack, btnNext, btnCancel;
    /// <summary>
    /// Right panel width less 40 scaled pixels of margin on each side; pages, pills and most text
    /// widths are derived from it.
    /// </summary>
    int                cw;   // page content width

    // options page
    TextBox                  txtDir;
    /// <summary>
    /// Not placed on any page; they hold the port values, and their ValueChanged handlers copy each
    /// value into the read-only text box shown to the user.
    /// </summary>
    NumericUpDown            numPort, numSecurePort;
    /// <summary>
    /// Read-only displays of the two ports; Validate parses txtPort's text, which mirrors numPort.
    /// </summary>
    TextBox                  txtPort, txtSecurePort;
    /// <summary>
    /// Opens EditAdvancedPort, the only place the user can change either port.
    /// </summary>
    LinkLabel                lnkAdvancedPort;
    /// <summary>
    /// chkLan is created checked and cannot be toggled by clicking; FillFinishInfo still reads it.
    /// chkAuto decides -NoAutoStart.
    /// </summary>
    CheckBox                 chkLan, chkAuto;
    ElnoZa.Card               upgradeCard;   // shown when something already exists
    /// <summary>
    /// Holds the joined messages from CheckExisting; its height sets the card's height.
    /// </summary>
    Label                    upgradeText;
    // install page
    Label              lblStatus, lblPercent;
    /// <summary>
    /// Percent bar fed by SetProgress and set to 100 by Finished.
    /// </summary>
    ElnoZa.LoaderBar    bar;
    /// <summary>
    /// Per-stage state list: 0 pending, 1 running, 2 done, 3 failed.
    /// </summary>
    ElnoZa.StepList     steps;
    /// <summary>
    /// Full text log; it shares the step list's bounds and the details link swaps which of the two
    /// is visible.
    /// </summary>
    TextBox            log;
    /// <summary>
    /// Caption switches between "Show details" and "Hide details" to match the log's visibility.
    /// </summary>
    LinkLabel          lnkDetails;
    // finish page
    Panel              finishInfo;
    /// <summary>
    /// Read by OnNext on the finish page to decide whether to launch the installed program.
    /// </summary>
    CheckBox           chkOpen;
    // failure page
    TextBox            failText;

    /// <summary>
    /// True from StartInstall until Finished (and in the page-2 preview); while set and not
    /// previewing, OnClosingForm refuses to close the form.
    /// </summary>
    bool                     installing;
    /// <summary>
    /// Held from StartAppGuard until StopAppGuard; null when neither name could be created.
    /// </summary>
    System.Threading.Mutex   setupMutex;
    /// <summary>
    /// Volatile because the watcher thread polls it in a loop while StopAppGuard clears it from
    /// another thread.
    /// </summary>
    volatile bool            watchApp;
    /// <summary>
    /// Created on the first install run only; a Try again run reuses the unpacked files once
    /// unpacked is set, and Cleanup deletes the folder when the form closes.
    /// </summary>
    string                   tempDir;
    bool                     unpacked;
    /// <summary>
    /// Set by a FAIL line or a caught exception on the worker; any non-empty value sends Finished
    /// to the failure page even with exit code 0.
    /// </summary>
    string                   failMessage = "";
    /// <summary>
    /// Standard-error text from the script, appended under a lock and used as the failure reason
    /// when no FAIL line arrived.
    /// </summary>
    StringBuilder            errLines = new StringBuilder();   // lines written by the installer
    /// <summary>
    /// WARN values in arrival order; FillFinishInfo shows at most two of them.
    /// </summary>
    List<string>             warnings = new List<string>();    // messages, for the finish page
    /// <summary>
    /// Each key maps to every value the script reported for it, in order; First returns only the
    /// first value, or a default.
    /// </summary>
    Dictionary<string, List<string>> results = new Dictionary<string, List<string>>(); // RESULT= values

    /// <summary>
    /// The page last passed to ShowPage; OnNext, OnBack and OnCancel act on it.
    /// </summary>
    Panel              current;

    // ------------------------------------------------------------------ construction

    public SetupForm(string[] args)
    {
        // Defaults are set before ParseArgs so any switch can override them.
        installDir  = GartelixSetup.DefaultInstallDir();
        port        = 8800;
        securePort  = 8843;
        autoStart   = true;
        passThrough = new List<string>();
        previewPage = -1;

        // Must run before the pages are built, because BuildOptions copies installDir, the ports
        // and autoStart into its controls.
        ParseArgs(args);

        Text = "GarraRo GARTELIX Setup";
        // Uses the icon embedded in this executable's own file; any failure leaves the default
        // form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        ForeColor = ElnoZa.Ui.Ink;
        Font = ElnoZa.Ui.F(10.5f);
        // Automatic scaling is off; every size below is passed through ElnoZa.Ui.Px instead.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(ElnoZa.Ui.Px(940), ElnoZa.Ui.Px(610));

        // ---- left branding panel
        art = new ArtPanel();
        // A 320-pixel branding strip down the full left side.
        art.SetBounds(0, 0, ElnoZa.Ui.Px(320), ClientSize.Height);
        Controls.Add(art);

        // ---- right : pages
        right = new Panel();
        // Pages take the rest of the width and all the height except the 72-pixel button bar.
        right.SetBounds(ElnoZa.Ui.Px(320), 0, ClientSize.Width - ElnoZa.Ui.Px(320), ClientSize.Height - ElnoZa.Ui.Px(72));
        right.BackColor = Color.White;
        Controls.Add(right);
        // Example: a right panel 620 scaled pixels wide leaves cw = 540 when Px(40) is 40.
        cw = right.Width - ElnoZa.Ui.Px(40) * 2;

        // ---- bottom button bar
        bottom = new Panel();
        bottom.SetBounds(ElnoZa.Ui.Px(320), ClientSize.Height - ElnoZa.Ui.Px(72), ClientSize.Width - ElnoZa.Ui.Px(320), ElnoZa.Ui.Px(72));
        bottom.BackColor = ElnoZa.Ui.Panel;
        // Draws a one-pixel separator along the bar's top edge.
        bottom.Paint += delegate(object s, PaintEventArgs e) {
            using (Pen p = new Pen(ElnoZa.Ui.Line)) e.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
        };
        Controls.Add(bottom);

        pills = new ElnoZa.StepPills();
        pills.Items = new string[] { "Welcome", "Options", "Install", "Finish" };
        pills.SetBounds(ElnoZa.Ui.Px(40), ElnoZa.Ui.Px(24), cw, ElnoZa.Ui.Px(30));
        right.Controls.Add(pills);

        btnCancel = new ElnoZa.FlatButton("Cancel", false);
        btnNext   = new ElnoZa.FlatButton("Next  ›", true);
        btnBack   = new ElnoZa.FlatButton("‹  Back", false);
        // Vertical offset that centres the buttons in the bar.
        int by = (bottom.Height - btnNext.Height) / 2;
        // Initial right-to-left layout; ShowPage repeats it whenever visibility or captions
        // change.
        btnCancel.Location = new Point(bottom.Width - ElnoZa.Ui.Px(28) - btnCancel.Width, by);
        btnNext.Width      = Math.Max(btnNext.Width, ElnoZa.Ui.Px(130));
        btnNext.Location   = new Point(btnCancel.Left - ElnoZa.Ui.Px(10) - btnNext.Width, by);
        btnBack.Location   = new Point(btnNext.Left - ElnoZa.Ui.Px(10) - btnBack.Width, by);
        bottom.Controls.Add(btnBack); bottom.Controls.Add(btnNext); bottom.Controls.Add(btnCancel);
        btnNext.Click   += delegate { OnNext(); };
        btnBack.Click   += delegate { OnBack(); };
        btnCancel.Click += delegate { OnCancel(); };

        // Every page is built now and only shown or hidden later, so typed and checked values
        // survive page changes.
        BuildWelcome();
        BuildOptions();
        BuildInstall();
        BuildFinish();
        BuildFail();

        ShowPage(pWelcome);

        // FormClosing can veto the close during an install; FormClosed removes the temporary
        // folder.
        FormClosing += OnClosingForm;
        FormClosed  += delegate { Cleanup(); };
        // Preview runs on Shown so the form is already on screen when the page is switched.
        Shown       += delegate {
            if (previewPage >= 0) Preview(previewPage);
        };
    }

    // ------------------------------------------------------------------ command line

    void ParseArgs(string[] args)
    {
        // Switches are read left to right, and a switch that takes a value consumes the next
        // argument. Example: "--HttpPort 9000 /x" sets port 9000 and forwards "/x" to the script.
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Leading dashes and slashes are stripped and case is ignored, so -HttpPort, /httpport
            // and --HTTPPORT all match.
            string key = a.TrimStart('-', '/').ToLowerInvariant();
            // null when this is the last argument; a value-taking switch then falls through to
            // passThrough unchanged.
            string val = (i + 1 < args.Length) ? args[i + 1] : null;

            // A value that does not parse is still consumed; an unparsable -previewpage value
            // leaves previewPage at 0, which lifts the close guard.
            if (key == "withsampledata" || key == "nolan")
                continue;                                 // recognised but ignored
            else if (key == "noautostart") autoStart = false;
            else if (key == "nopause" || key == "gui")    continue;
            else if (key == "httpport" && val != null)    { int p; if (int.TryParse(val, out p)) port = p; i++; }
            else if (key == "httpsport" && val != null)   { int p; if (int.TryParse(val, out p)) securePort = p; i++; }
            else if (key == "installdir" && val != null)  { installDir = GartelixSetup.NormalizeInstallDir(val); i++; }
            else if (key == "previewpage" && val != null) { int.TryParse(val, out previewPage); i++; }
            else passThrough.Add(a);
        }
        // An HTTP port out of range or equal to 80 falls back to 8800.
        if (port < 1 || port > 65535 || port == 80)
            port = 8800;
        // The secure port falls back to 8843, or to 8844 when the HTTP port is 8843. Example:
        // -HttpPort 8843 with the default secure port 8843 ends as 8843 and 8844.
        if (securePort < 1 || securePort > 65535 || securePort == 80 || securePort == port)
            securePort = port == 8843 ? 8844 : 8843;
    }

    // ------------------------------------------------------------------ page helpers

    Panel NewPage()
    {
        // Pages start 74 scaled pixels down, clearing the pills at 24 plus 30, and end 10 pixels
        // above the button bar.
        Panel p = new Panel();
        p.SetBounds(ElnoZa.Ui.Px(40), ElnoZa.Ui.Px(74), cw, right.Height - ElnoZa.Ui.Px(74) - ElnoZa.Ui.Px(10));
        p.BackColor = Color.White;
        // Hidden until ShowPage selects it.
        p.Visible = false;
        right.Controls.Add(p);
        return p;
    }

    /// <summary>
    /// Y coordinate for a control placed under c with a scaled gap.
    /// </summary>
    static int Below(Control c, int gap) { return c.Bottom + ElnoZa.Ui.Px(gap); }

    void BuildWelcome()
    {
        pWelcome = NewPage();
        Label h = ElnoZa.Ui.Text("Welcome to GarraRo GARTELIX", 19, FontStyle.Bold);
        h.Location = new Point(0, 0);
        pWelcome.Controls.Add(h);

        Label sub = ElnoZa.Ui.Para("This installs the complete computer based test system on this computer: the GARTELIX server, the database and the administration program. Nothing is downloaded - everything works offline.", 11, cw);
        sub.Location = new Point(0, Below(h, 10));
        pWelcome.Controls.Add(sub);

        // Running y cursor; each bullet is placed at it and moves it 12 pixels below itself.
        int y = Below(sub, 22);
        string[] bullets = {
            "Student PIN groups: one GARTELIX sitting for every class, all subjects",
            "Candidates write on PCs, laptops, tablets and phones over the school network",
            "Live monitoring, automatic marking, result sheets and analysis",
            "Works 100% offline - no Internet and no database server needed"
        };
        foreach (string b in bullets)
        {
            ElnoZa.Bullet bl = new ElnoZa.Bullet(b, "ok", cw);
            bl.Location = new Point(0, y);
            pWelcome.Controls.Add(bl);
            y = Below(bl, 12);
        }

        // callout at the bottom of the page
        ElnoZa.Card card = new ElnoZa.Card();
        card.Fill   = Color.FromArgb(239, 246, 255);
        card.Border = ElnoZa.Ui.AccentLine;
        // Anchored to the page bottom: 66 pixels up and 62 high, independent of how tall the
        // bullets run.
        card.SetBounds(0, pWelcome.Height - ElnoZa.Ui.Px(66), cw, ElnoZa.Ui.Px(62));
        ElnoZa.Bullet note = new ElnoZa.Bullet("Click Next to choose the settings. Installation takes about one minute.", "info", cw - ElnoZa.Ui.Px(32));
        // Vertically centres the note inside the card.
        note.Location = new Point(ElnoZa.Ui.Px(16), (card.Height - note.Height) / 2);
        card.Controls.Add(note);
        pWelcome.Controls.Add(card);
    }

    void BuildOptions()
    {
        pOptions = NewPage();
        Label h = ElnoZa.Ui.Text("Choose your settings", 19, FontStyle.Bold);
        pOptions.Controls.Add(h);
        Label sub = ElnoZa.Ui.Para("The recommended settings are already selected - you can simply click Install.", 10.5f, cw);
        sub.Location = new Point(0, Below(h, 4));
        pOptions.Controls.Add(sub);

        Label lblDir = ElnoZa.Ui.Text("Install folder", 10.5f, FontStyle.Bold);
        lblDir.Location = new Point(0, Below(sub, 18));
        pOptions.Controls.Add(lblDir);
        // Read-only, so the folder changes only through Browse.
        txtDir = LockedBox(installDir);
        int btnW = ElnoZa.Ui.Px(104);
        int rowY = Below(lblDir, 6);
        // The box leaves room for the 104-pixel Browse button plus a 10-pixel gap.
        txtDir.SetBounds(0, rowY, cw - btnW - ElnoZa.Ui.Px(10), ElnoZa.Ui.Px(30));
        pOptions.Controls.Add(txtDir);
        ElnoZa.FlatButton browse = new ElnoZa.FlatButton("Browse...", false);
        browse.SetBounds(txtDir.Right + ElnoZa.Ui.Px(10), rowY - ElnoZa.Ui.Px(4), btnW, ElnoZa.Ui.Px(38));
        browse.Click += delegate {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Choose the folder where GarraRo GARTELIX will be installed.";
                fb.ShowNewFolderButton = true;
                // The dialog opens at the nearest existing folder: the path is shortened until it
                // exists or is 3 characters. Example: D:\New\UNICBTC with only D:\ present opens
                // at D:\.
                string start = txtDir.Text.Trim();
                while (!Directory.Exists(start) && start.Length > 3) start = Path.GetDirectoryName(start);
                // With no existing folder at all, the dialog starts at the path's root.
                fb.SelectedPath = Directory.Exists(start) ? start : Path.GetPathRoot(txtDir.Text);
                // The picked folder is normalised before display, and the new text triggers
                // CheckExisting.
                if (fb.ShowDialog(this) == DialogResult.OK)
                    txtDir.Text = GartelixSetup.NormalizeInstallDir(fb.SelectedPath);
            }
        };
        pOptions.Controls.Add(browse);
        // Re-checks for an existing install and free space whenever the folder text changes,
        // including after Browse.
        txtDir.TextChanged += delegate { CheckExisting(); };
        Label dirHint = ElnoZa.Ui.Para("Choose a parent folder with Browse; UNICBTC is always the final folder name.", 9.5f, cw);
        dirHint.Location = new Point(0, Below(txtDir, 3));
        pOptions.Controls.Add(dirHint);

        // ----- ports (side by side)
        int halfW = cw / 2 + ElnoZa.Ui.Px(8);
        // The two port labels sit side by side, the secure one starting just past half the width.
        Label lp = ElnoZa.Ui.Text("Server Port (HTTP)", 10.5f, FontStyle.Bold);
        lp.Location = new Point(0, Below(dirHint, 8));
        pOptions.Controls.Add(lp);
        Label lhp = ElnoZa.Ui.Text("Secure Port (HTTPS)", 10.5f, FontStyle.Bold);
        lhp.Location = new Point(halfW, Below(dirHint, 8));
        pOptions.Controls.Add(lhp);

        // Range matches valid TCP ports; ParseArgs has already ruled out 80 and equal ports.
        numPort = new NumericUpDown();
        numPort.Minimum = 1; numPort.Maximum = 65535; numPort.Value = port;
        txtPort = LockedBox(port.ToString());
        txtPort.SetBounds(0, Below(lp, 4), ElnoZa.Ui.Px(110), ElnoZa.Ui.Px(28));
        pOptions.Controls.Add(txtPort);
        // Writes only when the text differs, to avoid a redundant TextChanged.
        numPort.ValueChanged += delegate { string v = ((int)numPort.Value).ToString(); if (txtPort.Text != v) txtPort.Text = v; };

        numSecurePort = new NumericUpDown();
        numSecurePort.Minimum = 1; numSecurePort.Maximum = 65535; numSecurePort.Value = securePort;
        txtSecurePort = LockedBox(securePort.ToString());
        txtSecurePort.SetBounds(halfW, Below(lhp, 4), ElnoZa.Ui.Px(110), ElnoZa.Ui.Px(28));
        pOptions.Controls.Add(txtSecurePort);
        numSecurePort.ValueChanged += delegate { string v = ((int)numSecurePort.Value).ToString(); if (txtSecurePort.Text != v) txtSecurePort.Text = v; };

        // The only way to change ports; the boxes above are read-only.
        lnkAdvancedPort = new LinkLabel();
        lnkAdvancedPort.Text = "Advanced";
        lnkAdvancedPort.Font = ElnoZa.Ui.F(9.5f);
        lnkAdvancedPort.AutoSize = true;
        lnkAdvancedPort.Location = new Point(0, Below(txtPort, 3));
        lnkAdvancedPort.LinkClicked += delegate { EditAdvancedPort(); };
        pOptions.Controls.Add(lnkAdvancedPort);

        int oy = Below(lnkAdvancedPort, 12);
        // Checked and locked: AutoCheck off ignores clicks, and TabStop off keeps it out of
        // keyboard focus.
        chkLan = Check("Students may connect over the school network (LAN / Wi-Fi) (locked)", true, oy);
        chkLan.AutoCheck = false;
        chkLan.Cursor = Cursors.Default;
        chkLan.TabStop = false;
        // Starts from autoStart, which -noautostart may have cleared.
        chkAuto = Check("Start the GARTELIX server automatically when Windows starts", autoStart, Below(chkLan, 8));

        // a card that fills in when an earlier install is detected
        upgradeCard = new ElnoZa.Card();
        upgradeCard.Fill   = ElnoZa.Ui.WarnSoft;
        upgradeCard.Border = Color.FromArgb(252, 211, 77);
        upgradeCard.SetBounds(0, Below(chkAuto, 16), cw, ElnoZa.Ui.Px(64));
        // Text starts 48 pixels in to leave room for the badge painted at x 16.
        upgradeText = ElnoZa.Ui.Para("", 10, cw - ElnoZa.Ui.Px(70));
        upgradeText.Location = new Point(ElnoZa.Ui.Px(48), ElnoZa.Ui.Px(12));
        upgradeCard.Controls.Add(upgradeText);
        // The warning badge is drawn on every repaint rather than held as a control.
        upgradeCard.Paint += delegate(object s, PaintEventArgs e) {
            ElnoZa.Ui.Badge(e.Graphics, new RectangleF(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(14), ElnoZa.Ui.Px(20), ElnoZa.Ui.Px(20)), "warn");
        };
        pOptions.Controls.Add(upgradeCard);

        // Run once now so an existing install or low disk space shows before any folder change;
        // the card must already exist because CheckExisting returns early while it is null.
        CheckExisting();
    }

    void EditAdvancedPort()
    {
        // Edits copies of both ports in a modal dialog; nothing changes unless Save passes its
        // checks, and Cancel, Esc or closing the window discards the edits.
        using (Form dlg = new Form())
        {
            dlg.Text = "Advanced Server Settings";
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.ShowInTaskbar = false;
            dlg.ClientSize = new Size(ElnoZa.Ui.Px(440), ElnoZa.Ui.Px(300));

            TabControl tabs = new TabControl();
            tabs.SetBounds(ElnoZa.Ui.Px(12), ElnoZa.Ui.Px(12), dlg.ClientSize.Width - ElnoZa.Ui.Px(24), ElnoZa.Ui.Px(214));
            TabPage advanced = new TabPage("Advanced");
            Label httpLabel = new Label();
            httpLabel.Text = "Server Port (HTTP)";
            httpLabel.Font = ElnoZa.Ui.F(10f, FontStyle.Bold);
            httpLabel.AutoSize = true;
            httpLabel.Location = new Point(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(14));
            advanced.Controls.Add(httpLabel);
            NumericUpDown httpValue = new NumericUpDown();
            // The spin boxes start from the hidden NumericUpDowns, so the dialog reflects ports
            // CheckExisting read from an earlier install.
            httpValue.Minimum = 1; httpValue.Maximum = 65535; httpValue.Value = numPort.Value;
            httpValue.Font = ElnoZa.Ui.F(11f);
            httpValue.SetBounds(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(38), ElnoZa.Ui.Px(150), ElnoZa.Ui.Px(28));
            advanced.Controls.Add(httpValue);
            Label httpsLabel = new Label();
            httpsLabel.Text = "Secure Port (HTTPS)";
            httpsLabel.Font = ElnoZa.Ui.F(10f, FontStyle.Bold);
            httpsLabel.AutoSize = true;
            httpsLabel.Location = new Point(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(78));
            advanced.Controls.Add(httpsLabel);
            NumericUpDown httpsValue = new NumericUpDown();
            httpsValue.Minimum = 1; httpsValue.Maximum = 65535; httpsValue.Value = numSecurePort.Value;
            httpsValue.Font = ElnoZa.Ui.F(11f);
            httpsValue.SetBounds(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(102), ElnoZa.Ui.Px(150), ElnoZa.Ui.Px(28));
            advanced.Controls.Add(httpsValue);
            Label portHint = new Label();
            portHint.Text = "Port 80 is reserved. Choose different HTTP and HTTPS ports. If either is busy, the next free port is used.";
            portHint.Font = ElnoZa.Ui.F(9f);
            portHint.ForeColor = Color.FromArgb(100, 116, 139);
            portHint.AutoSize = false;
            portHint.SetBounds(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(143), tabs.Width - ElnoZa.Ui.Px(42), ElnoZa.Ui.Px(44));
            advanced.Controls.Add(portHint);
            tabs.TabPages.Add(advanced);
            dlg.Controls.Add(tabs);
            Button ok = new Button();
            ok.Text = "Save"; ok.Font = ElnoZa.Ui.F(9.5f);
            ok.SetBounds(dlg.ClientSize.Width - ElnoZa.Ui.Px(176), ElnoZa.Ui.Px(244), ElnoZa.Ui.Px(76), ElnoZa.Ui.Px(32));
            // Save rejects port 80 on either side and equal ports, keeping the dialog open; on
            // success it updates the fields and the hidden NumericUpDowns, whose handlers refresh
            // the read-only boxes.
            ok.Click += delegate {
                int newPort = (int)httpValue.Value;
                int newSecurePort = (int)httpsValue.Value;
                if (newPort == 80 || newSecurePort == 80)
                {
                    MessageBox.Show(dlg, "Port 80 is reserved. Choose another port.", dlg.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (newPort == newSecurePort)
                {
                    MessageBox.Show(dlg, "Server Port and Secure Port must be different.", dlg.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                port = newPort;
                securePort = newSecurePort;
                numPort.Value = newPort;
                numSecurePort.Value = newSecurePort;
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            };
            dlg.Controls.Add(ok);
            Button cancel = new Button();
            cancel.Text = "Cancel"; cancel.Font = ElnoZa.Ui.F(9.5f);
            cancel.SetBounds(dlg.ClientSize.Width - ElnoZa.Ui.Px(88), ElnoZa.Ui.Px(244), ElnoZa.Ui.Px(76), ElnoZa.Ui.Px(32));
            cancel.DialogResult = DialogResult.Cancel;
            dlg.Controls.Add(cancel);
            // Enter triggers Save and Esc triggers Cancel.
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            dlg.ShowDialog(this);
        }
    }

    /// <summary>
    /// Creates a checkbox at the left edge of the options page at height y; it always adds to
    /// pOptions.
    /// </summary>
    CheckBox Check(string text, bool on, int y)
    {
        CheckBox c = new CheckBox();
        c.Text = text; c.Checked = on;
        c.Font = ElnoZa.Ui.F(10.5f);
        c.ForeColor = ElnoZa.Ui.Ink;
        c.AutoSize = true;
        // Mnemonics are off so an ampersand in the text is shown as typed.
        c.UseMnemonic = false;
        c.Location = new Point(0, y);
        c.Cursor = Cursors.Hand;
        pOptions.Controls.Add(c);
        return c;
    }

    /// <summary>If the chosen folder, an earlier child folder path or the old folder already holds GarraRo GARTELIX, say what Setup will keep and move.</summary>
    void CheckExisting()
    {
        // TextChanged on txtDir can fire before the card exists; returning here avoids touching
        // it.
        if (upgradeCard == null) return;
        // Trailing backslashes are removed so a path typed with or without one gives the same
        // comparisons and Path.Combine results.
        string dir = txtDir.Text.Trim().TrimEnd('\\');
        List<string> msgs = new List<string>();
        bool present = false;
        bool oldPresent = false;
        string legacyDir = dir;

        try
        {
            // An install is recognised by index.php under www\gartelix; the length test skips empty
            // text and bare drive text such as "C:".
            present = dir.Length > 2 &&
                      File.Exists(Path.Combine(dir, "www", "gartelix", "index.php"));
        }
        catch { }

        // The older folder is probed only when the chosen folder holds nothing and is not itself
        // that older folder.
        if (!present && !String.Equals(dir, GartelixSetup.OldInstallDir(), StringComparison.OrdinalIgnoreCase))
        {
            try { oldPresent = File.Exists(Path.Combine(GartelixSetup.OldInstallDir(), "www", "gartelix", "index.php")); }
            catch { }
            if (oldPresent) legacyDir = GartelixSetup.OldInstallDir();
        }

        // A second earlier location is probed only when nothing has been found yet, with the same
        // self-comparison.
        if (!present && !oldPresent && !String.Equals(dir, GartelixSetup.PreviousProgramFilesInstallDir(), StringComparison.OrdinalIgnoreCase))
        {
            try { oldPresent = File.Exists(Path.Combine(GartelixSetup.PreviousProgramFilesInstallDir(), "www", "gartelix", "index.php")); }
            catch { }
            if (oldPresent) legacyDir = GartelixSetup.PreviousProgramFilesInstallDir();
        }

        // Both an update in place and a move from an earlier folder produce a message and a port
        // read-back.
        if (present || oldPresent)
        {
            if (oldPresent)
                msgs.Add("GarraRo GARTELIX was found in " + legacyDir + ". It will be moved to this folder and updated - your exam data, backups and settings are kept, and " + legacyDir + " is removed.");
            else
                msgs.Add("GarraRo GARTELIX is already installed in this folder. It will be updated - your exam data and backups are kept.");
            // keep the port the existing install uses
            try
            {
                // Reads server.ini from whichever folder was found so an update keeps its
                // preferred ports; 20 and 21 are the lengths of the two key prefixes. A missing or
                // unreadable file is ignored.
                foreach (string ln in File.ReadAllLines(Path.Combine(legacyDir, "tools", "server.ini")))
                {
                    if (ln.StartsWith("http_port_preferred="))
                    {
                        int p;
                        // Only values from 1 to 65535 other than 80 are accepted; setting numPort
                        // updates txtPort through its handler.
                        if (Int32.TryParse(ln.Substring(20).Trim(), out p) && p >= 1 && p <= 65535 && p != 80)
                            numPort.Value = p;
                    }
                    else if (ln.StartsWith("https_port_preferred="))
                    {
                        int rp;
                        if (Int32.TryParse(ln.Substring(21).Trim(), out rp) && rp >= 1 && rp <= 65535 && rp != 80)
                            numSecurePort.Value = rp;
                    }
                }
            }
            catch { }
        }

        // free space on the drive
        try
        {
            // Free space is measured on the root of the full path, so relative text resolves
            // against the current directory.
            DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
            // The limit is 2 × 1024³ bytes; the message divides by 1024 twice for MB. Example:
            // 1,610,612,736 bytes free shows "1536 MB".
            if (di.IsReady && di.AvailableFreeSpace < (long)2 * 1024 * 1024 * 1024)
                msgs.Add("Drive " + di.Name + " has only " + (di.AvailableFreeSpace / 1024 / 1024) + " MB free. At least 2 GB are recommended.");
        }
        catch { }

        // Messages are joined with line breaks, the card grows to the text plus 26 pixels (minimum
        // 48), and it is hidden when there is nothing to say.
        upgradeText.Text = String.Join("\r\n", msgs.ToArray());
        ElnoZa.Ui.Fit(upgradeText);
        upgradeCard.Height = Math.Max(ElnoZa.Ui.Px(48), upgradeText.Height + ElnoZa.Ui.Px(26));
        upgradeCard.Visible = msgs.Count > 0;
    }

    void BuildInstall()
    {
        pInstall = NewPage();
        Label h = ElnoZa.Ui.Text("Installing GarraRo GARTELIX", 19, FontStyle.Bold);
        pInstall.Controls.Add(h);

        // Fixed-width status line that truncates with an ellipsis, leaving 60 pixels on the right
        // for the percent label.
        lblStatus = ElnoZa.Ui.Text("Getting ready...", 10.5f, FontStyle.Regular);
        lblStatus.AutoSize = false;
        lblStatus.AutoEllipsis = true;
        lblStatus.SetBounds(0, Below(h, 8), cw - ElnoZa.Ui.Px(60), ElnoZa.Ui.Px(24));
        pInstall.Controls.Add(lblStatus);
        lblPercent = ElnoZa.Ui.Text("0 %", 10.5f, FontStyle.Bold);
        lblPercent.TextAlign = ContentAlignment.MiddleRight;
        lblPercent.AutoSize = false;
        lblPercent.SetBounds(cw - ElnoZa.Ui.Px(60), lblStatus.Top, ElnoZa.Ui.Px(60), ElnoZa.Ui.Px(24));
        pInstall.Controls.Add(lblPercent);

        bar = new ElnoZa.LoaderBar();
        bar.SetBounds(0, Below(lblStatus, 6), cw, ElnoZa.Ui.Px(10));
        pInstall.Controls.Add(bar);

        // The list takes its own height from the items; the log below copies that height.
        steps = new ElnoZa.StepList();
        steps.SetItems(StageNames);
        steps.SetBounds(0, Below(bar, 22), cw, steps.Height);
        pInstall.Controls.Add(steps);

        // detail log, revealed on demand
        log = new TextBox();
        log.Multiline = true;
        log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        log.BackColor = Color.White;
        log.ForeColor = ElnoZa.Ui.Ink;
        log.Font = new Font("Consolas", 9f);
        log.WordWrap = true;
        // Same bounds as the step list, so revealing the log hides the steps instead of pushing
        // anything down.
        log.SetBounds(0, steps.Top, cw, steps.Height);
        log.Visible = false;
        pInstall.Controls.Add(log);

        lnkDetails = new LinkLabel();
        lnkDetails.Text = "Show details";
        lnkDetails.Font = ElnoZa.Ui.F(9.5f, FontStyle.Underline);
        lnkDetails.LinkColor = ElnoZa.Ui.Ink;
        lnkDetails.ActiveLinkColor = ElnoZa.Ui.Ink;
        lnkDetails.VisitedLinkColor = ElnoZa.Ui.Ink;
        lnkDetails.LinkBehavior = LinkBehavior.AlwaysUnderline;
        lnkDetails.AutoSize = true;
        // Placed 10 pixels under the list but never lower than 24 pixels above the page bottom.
        lnkDetails.Location = new Point(0, Math.Min(pInstall.Height - ElnoZa.Ui.Px(24), Below(steps, 10)));
        // Toggles log and step list together and scrolls the log to its last line when it appears.
        lnkDetails.LinkClicked += delegate {
            log.Visible = !log.Visible;
            steps.Visible = !log.Visible;
            lnkDetails.Text = log.Visible ? "Hide details" : "Show details";
            if (log.Visible) { log.SelectionStart = log.TextLength; log.ScrollToCaret(); }
        };
        pInstall.Controls.Add(lnkDetails);
    }

    void BuildFinish()
    {
        pFinish = NewPage();
        // Header layout: badge on the left, title and subtitle indented past it.
        BadgeBox badge = new BadgeBox("ok");
        pFinish.Controls.Add(badge);
        Label h = ElnoZa.Ui.Text("Installation complete", 19, FontStyle.Bold);
        h.Location = new Point(badge.Right + ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(6));
        pFinish.Controls.Add(h);
        Label sub = ElnoZa.Ui.Para("GarraRo GARTELIX is ready. Open it any time with its icon on your desktop.", 10.5f, cw - badge.Width - ElnoZa.Ui.Px(16));
        sub.Location = new Point(h.Left, Below(h, 4));
        pFinish.Controls.Add(sub);

        finishInfo = new Panel();
        finishInfo.BackColor = Color.White;
        // Empty placeholder filled by FillFinishInfo after a successful run.
        finishInfo.SetBounds(0, Below(badge, 20), cw, ElnoZa.Ui.Px(250));
        pFinish.Controls.Add(finishInfo);

        chkOpen = new CheckBox();
        chkOpen.Text = "Open GarraRo GARTELIX now";
        chkOpen.Font = ElnoZa.Ui.F(10.5f, FontStyle.Bold);
        chkOpen.ForeColor = ElnoZa.Ui.Ink;
        chkOpen.AutoSize = true;
        chkOpen.Checked = true;
        // Anchored near the page bottom; OnNext reads it when Finish is clicked.
        chkOpen.Location = new Point(0, pFinish.Height - ElnoZa.Ui.Px(30));
        pFinish.Controls.Add(chkOpen);
    }

    void FillFinishInfo()
    {
        // Cleared first so a second successful run does not stack old controls.
        finishInfo.Controls.Clear();
        int y = 0;
        ElnoZa.Card card = new ElnoZa.Card();
        card.Fill = ElnoZa.Ui.Panel;
        card.Width = cw;
        // cy is the y cursor inside the card; textWidth leaves 16 pixels of padding on each side.
        int cy = ElnoZa.Ui.Px(14);
        int textWidth = cw - ElnoZa.Ui.Px(32);

        // A port reported by the script takes precedence over the port chosen on the options page.
        string usedPort = First("port", ((int)numPort.Value).ToString());
        string usedSecurePort = First("secureport", ((int)numSecurePort.Value).ToString());

        // A newdb value of "1" adds the first-start instructions at the top of the card.
        if (First("newdb", "0") == "1")
            cy = Line(card, "First start", "Fill in the setup form: school name, address, phone number, administrator password and two security questions", cy, textWidth);

        List<string> ips = results.ContainsKey("ip") ? results["ip"] : new List<string>();
        if (ips.Count > 0)
        {
            List<string> urls = new List<string>();
            foreach (string ip in ips) urls.Add("http://" + ip + ":" + usedPort + "/student");
            cy = Line(card, "Students open", string.Join("     ", urls.ToArray()), cy, textWidth);
            List<string> st = new List<string>();
            foreach (string ip in ips) st.Add("http://" + ip + ":" + usedPort + "/staff");
            cy = Line(card, "Staff open", string.Join("     ", st.ToArray()), cy, textWidth);
            // A reported secure port of "0" leaves out the HTTPS line.
            if (usedSecurePort != "0")
            {
                List<string> secure = new List<string>();
                foreach (string ip in ips) secure.Add("https://" + ip + ":" + usedSecurePort + "/student");
                cy = Line(card, "Secure (HTTPS)", string.Join("     ", secure.ToArray()), cy, textWidth);
            }
        }
        else if (chkLan.Checked)
        {
            // With no reported addresses, a placeholder address is shown; chkLan starts checked
            // and cannot be toggled by the user.
            cy = Line(card, "Students open", "http://<this computer's IP address>:" + usedPort + "/student", cy, textWidth);
            cy = Line(card, "Staff open", "http://<this computer's IP address>:" + usedPort + "/staff", cy, textWidth);
        }

        // The card's height is set only after all lines are placed, from the final cursor.
        card.Height = cy + ElnoZa.Ui.Px(4);
        finishInfo.Controls.Add(card);
        y = Below(card, 12);

        // warnings worth showing
        List<string> warns = new List<string>(warnings);
        // Adds the runtime notice at the front when the script reported webview2=0 and no warning
        // already mentions WebView2; a missing result counts as present.
        bool mentionsWebView = false;
        foreach (string w in warns) if (w.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0) mentionsWebView = true;
        if (First("webview2", "1") == "0" && !mentionsWebView)
            warns.Insert(0, "The Microsoft Edge WebView2 Runtime is not installed, so the program opens in a Microsoft Edge window instead of its own window.");

        // At most the first two warnings are shown, so the added runtime notice takes the place of
        // one script warning.
        int wn = 0;
        foreach (string w in warns)
        {
            if (wn >= 2) break;
            ElnoZa.Bullet bl = new ElnoZa.Bullet(w, "warn", cw);
            bl.Location = new Point(0, y);
            finishInfo.Controls.Add(bl);
            y = Below(bl, 8);
            wn++;
        }
    }

    /// <summary>Add one label/value pair to a card and return the y for the next one.</summary>
    int Line(ElnoZa.Card c, string label, string value, int y, int width)
    {
        Label l = ElnoZa.Ui.Text(label, 9.5f, FontStyle.Bold);
        l.Location = new Point(ElnoZa.Ui.Px(16), y);
        c.Controls.Add(l);
        Label v = ElnoZa.Ui.Para(value, 10.5f, width);
        // The value sits one pixel under its label, and the next pair starts 12 pixels under the
        // value.
        v.Location = new Point(ElnoZa.Ui.Px(16), Below(l, 1));
        c.Controls.Add(v);
        return Below(v, 12);
    }

    /// <summary>
    /// Returns the key's first value, or def when the key is missing, has no values, or its first
    /// value is empty. Example: port = {"", "8801"} gives def.
    /// </summary>
    string First(string key, string def)
    {
        List<string> l;
        return (results.TryGetValue(key, out l) && l.Count > 0 && l[0] != "") ? l[0] : def;
    }

    void BuildFail()
    {
        pFail = NewPage();
        BadgeBox badge = new BadgeBox("bad");
        pFail.Controls.Add(badge);
        Label h = ElnoZa.Ui.Text("Setup could not finish", 19, FontStyle.Bold);
        h.Location = new Point(badge.Right + ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(6));
        pFail.Controls.Add(h);
        Label sub = ElnoZa.Ui.Para("Your existing GARTELIX data was not changed. Read the reason below, fix it and click Try again.", 10.5f, cw - badge.Width - ElnoZa.Ui.Px(16));
        sub.Location = new Point(h.Left, Below(h, 4));
        pFail.Controls.Add(sub);

        failText = new TextBox();
        failText.Multiline = true; failText.ReadOnly = true;
        failText.ScrollBars = ScrollBars.Vertical;
        failText.BackColor = Color.White;
        failText.ForeColor = ElnoZa.Ui.Ink;
        failText.Font = ElnoZa.Ui.F(10.5f);
        // The text box fills the space between the header and a 44-pixel strip kept for the log
        // link.
        failText.SetBounds(0, Below(badge, 20), cw, pFail.Height - Below(badge, 20) - ElnoZa.Ui.Px(44));
        pFail.Controls.Add(failText);

        LinkLabel openLog = new LinkLabel();
        openLog.Text = "Open the installation log";
        openLog.Font = ElnoZa.Ui.F(9.5f, FontStyle.Underline);
        openLog.LinkColor = ElnoZa.Ui.Ink;
        openLog.ActiveLinkColor = ElnoZa.Ui.Ink;
        openLog.VisitedLinkColor = ElnoZa.Ui.Ink;
        openLog.AutoSize = true;
        openLog.Location = new Point(0, failText.Bottom + ElnoZa.Ui.Px(12));
        // Opens the same log path Finished quotes in the failure text, in Notepad; errors are
        // ignored.
        openLog.LinkClicked += delegate {
            string lf = Path.Combine(Path.GetTempPath(), "GARTELIX_Install.log");
            try { Process.Start("notepad.exe", "\"" + lf + "\""); } catch { }
        };
        pFail.Controls.Add(openLog);
    }

    // ------------------------------------------------------------------ navigation

    void ShowPage(Panel p)
    {
        // Every page is toggled, so exactly the requested one ends up visible.
        foreach (Panel x in new Panel[] { pWelcome, pOptions, pInstall, pFinish, pFail })
            x.Visible = (x == p);
        current = p;
        // Welcome 0, options 1, install 2, and both finish and failure 3.
        pills.Current = (p == pWelcome ? 0 : (p == pOptions ? 1 : (p == pInstall ? 2 : 3)));

        // Back only on options; Cancel on welcome, options and failure (as Close there); the
        // install page shows no buttons.
        btnBack.Visible   = (p == pOptions);
        btnCancel.Visible = (p == pWelcome || p == pOptions || p == pFail);
        btnCancel.Text    = (p == pFail) ? "Close" : "Cancel";
        btnNext.Visible   = (p != pInstall);
        // Next reads Install on options, Finish on finish and Try again on failure.
        btnNext.Text      = (p == pOptions) ? "Install" : (p == pFinish ? "Finish" : (p == pFail ? "Try again" : "Next  ›"));

        // lay out right to left: Cancel never moves, Next before it, Back before that
        int left = bottom.Width - ElnoZa.Ui.Px(28);
        // Example: with Cancel and Next visible, Cancel ends 28 pixels from the right and Next
        // ends 10 pixels left of it; hidden buttons take no space.
        foreach (ElnoZa.FlatButton b in new ElnoZa.FlatButton[] { btnCancel, btnNext, btnBack })
        {
            if (!b.Visible) continue;
            left -= b.Width;
            b.Left = left;
            left -= ElnoZa.Ui.Px(10);
        }
        // Repaints the two buttons whose captions may have changed.
        btnCancel.Invalidate(); btnNext.Invalidate();
        // Enter presses Next on every page; on the install page Next is hidden.
        AcceptButton = btnNext;
        if (btnNext.Visible) btnNext.Focus();
    }

    void OnNext()
    {
        // Welcome only moves forward; options validates before anything else happens.
        if (current == pWelcome) { ShowPage(pOptions); return; }
        if (current == pOptions)
        {
            if (!Validate()) return;
            // When third-party antivirus products are found, the user must confirm a notice; any
            // answer but Yes closes Setup with exit code 1.
            List<string> antivirus = GartelixSetup.ThirdPartyAntivirusProducts();
            if (antivirus.Count > 0)
            {
                using (SecurityNoticeForm notice = new SecurityNoticeForm(String.Join(", ", antivirus.ToArray())))
                {
                    if (notice.ShowDialog(this) != DialogResult.Yes)
                    {
                        ExitCode = 1;
                        Close(); return;
                    }
                }
            }
            // StartInstall runs only after validation and any notice were accepted.
            StartInstall(); return;
        }
        if (current == pFinish)
        {
            // The launch is attempted before exit code 0 is set and the form closes.
            if (chkOpen.Checked) LaunchApp();
            ExitCode = 0;
            Close(); return;
        }
        // Try again returns to options, so the user can change settings before StartInstall resets
        // the run state.
        if (current == pFail) { ShowPage(pOptions); return; }
    }

    void OnBack()
    {
        // Back exists only on the options page.
        if (current == pOptions) ShowPage(pWelcome);
    }

    void OnCancel()
    {
        // On the failure page the button reads Close and closes without asking.
        if (current == pFail) { Close(); return; }
        // No is the default answer, so pressing Enter does not cancel.
        if (MessageBox.Show(this, "Cancel the installation of GarraRo GARTELIX?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            Close();
    }

    void OnClosingForm(object sender, FormClosingEventArgs e)
    {
        // Any close during an install, including Close calls from code, is vetoed; preview runs
        // are exempt.
        if (installing && previewPage < 0)
        {
            e.Cancel = true;
            MessageBox.Show(this, "Please wait until Setup has finished.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    static TextBox LockedBox(string text)
    {
        // Read-only, not tab-reachable, with a default cursor and a grey fill so it reads as
        // display-only.
        return new TextBox {
            ReadOnly = true,
            TabStop = false,
            Font = ElnoZa.Ui.F(11f),
            BackColor = Color.FromArgb(236, 239, 243),
            ForeColor = Color.Black,
            Cursor = Cursors.Default,
            Text = text
        };
    }

    // ------------------------------------------------------------------ install

    bool Validate()
    {
        // Checks the folder, then the port, stopping at the first error; installDir, port and
        // securePort change only when every check passes.
        string dir = txtDir.Text.Trim().TrimEnd('\\');
        string err = null;
        // Requires a drive-letter path such as C:\...; a bare C:\ is trimmed to C: and fails the
        // length test, and \\server\share fails because its second character is not ':'. The last
        // folder must be UNICBTC, and the listed shell characters are rejected.
        // Where '/' separates folders, a rooted path such as /srv/UNICBTC is the full path.
        if (Path.DirectorySeparatorChar == '/' ? !dir.StartsWith("/") : (dir.Length < 3 || !Char.IsLetter(dir[0]) || dir[1] != ':' || dir[2] != '\\'))
            err = "Enter a full folder path, for example " + GartelixSetup.DefaultInstallDir() + ".";
        else if (!String.Equals(Path.GetFileName(dir), "UNICBTC", StringComparison.OrdinalIgnoreCase))
            err = "The install folder must end in UNICBTC. Choose its parent folder with Browse.";
        else if (dir.IndexOfAny(new char[] { '"', '%', '&', '|', '<', '>', '^', '*', '?' }) >= 0)
            err = "The install folder contains a character Windows does not allow in a folder name.";

        // Stays 0 when the folder check failed; it is committed only on success.
        int newPort = 0;
        if (err == null)
        {
            // Parses the read-only text box, which mirrors numPort, and repeats the range, 80 and
            // same-port rules.
            if (!Int32.TryParse(txtPort.Text.Trim(), out newPort) || newPort < 1 || newPort > 65535)
                err = "Enter a Server Port from 1 to 65535.";
            else if (newPort == 80)
                err = "Port 80 is reserved. Choose another Server Port.";
            else if ((int)numSecurePort.Value == newPort)
                err = "Server Port and Secure Port must be different. Use Advanced to change them.";
            else
                numPort.Value = newPort;
        }

        // Only the first error is shown, and the user stays on the options page.
        if (err != null)
        {
            MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The trimmed folder is what the script receives.
        installDir = dir;
        port = newPort;
        securePort = (int)numSecurePort.Value;
        return true;
    }

    void StartInstall()
    {
        // Per-run state is cleared here so a Try again run starts with no old failure, warnings or
        // results.
        installing  = true;
        failMessage = "";
        errLines.Length = 0;
        warnings.Clear();
        results.Clear();
        log.Text = "";
        // Resetting the items puts every stage back to pending.
        steps.SetItems(StageNames);
        bar.Value = 0;
        bar.Indeterminate = false;
        ShowPage(pInstall);
        // Hides the close box while installing; Finished restores it.
        ControlBox = false;

        // A background thread does not keep the process alive once the form has closed.
        Thread t = new Thread(InstallThread);
        t.IsBackground = true;
        t.Start();
    }

    // ----- progress posting (worker thread marshals to the UI thread)

    void Ui(MethodInvoker m)
    {
        // BeginInvoke queues without waiting, so worker threads never block on the UI; calls after
        // disposal are skipped and any exception from the post is swallowed.
        try { if (!IsDisposed) BeginInvoke(m); } catch { }
    }

    void SetProgress(float pct, int stage, string status)
    {
        Ui(delegate {
            // A negative percent or stage, or a null status, leaves that part unchanged; the
            // percent label truncates, so 42.9 shows "42 %".
            if (pct >= 0) { bar.Value = pct; lblPercent.Text = ((int)pct) + " %"; }
            // Earlier stages become done, the given one running and later ones pending. Example:
            // stage 2 marks 0 and 1 done, 2 running, the rest pending.
            if (stage >= 0)
                for (int i = 0; i < StageNames.Length; i++)
                    steps.Set(i, i < stage ? 2 : (i == stage ? 1 : 0));
            if (status != null) lblStatus.Text = status;
        });
    }

    void AddLog(string line)
    {
        // Each line is appended with a CRLF on the UI thread.
        Ui(delegate { log.AppendText(line + "\r\n"); });
    }

    void StartAppGuard()
    {
        // The mutex is requested with initial ownership; if the Global name fails, the Local name
        // is tried, and if both fail setupMutex stays null.
        try { setupMutex = new System.Threading.Mutex(true, @"Global\" + SetupMutexName); }
        catch
        {
            try { setupMutex = new System.Threading.Mutex(true, @"Local\" + SetupMutexName); }
            catch { setupMutex = null; }
        }
        // The process is ended once at once, then every 700 milliseconds until StopAppGuard clears
        // watchApp.
        watchApp = true;
        CloseRunningApp();
        Thread t = new Thread(delegate () {
            while (watchApp)
            {
                CloseRunningApp();
                Thread.Sleep(700);
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    void StopAppGuard()
    {
        // Clearing the flag ends the watcher loop after its current sleep; errors from releasing
        // or closing the mutex are ignored.
        watchApp = false;
        if (setupMutex != null)
        {
            try { setupMutex.ReleaseMutex(); } catch { }
            try { setupMutex.Close(); } catch { }
            setupMutex = null;
        }
    }

    /// <summary>
    /// Ends every process named MeltaTec, the executable LaunchApp later opens; if the process
    /// list cannot be read, nothing is done.
    /// </summary>
    static void CloseRunningApp()
    {
        Process[] apps;
        try { apps = Process.GetProcessesByName("MeltaTec"); }
        catch { return; }
        // Every process is killed first, then each is waited on for up to 8 seconds, so the waits
        // overlap with the other terminations.
        foreach (Process p in apps)
        {
            try { if (!p.HasExited) p.Kill(); } catch { }
        }
        foreach (Process p in apps)
        {
            try
            {
                // Each Process object is disposed even when the wait throws.
                try { p.WaitForExit(8000); }
                catch { }
            }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Runs on the background thread: unpack, run the script, then post Finished with the exit
    /// code.
    /// </summary>
    void InstallThread()
    {
        // Starts as failure, so an exception before the script exits reports code 1.
        int code = 1;
        // The guard starts before unpacking, so the installed program cannot reopen while files
        // are replaced.
        StartAppGuard();
        try
        {
            // 1. unpack the application
            SetProgress(1, 0, "Unpacking the installation files...");
            string selfPath = Assembly.GetExecutingAssembly().Location;
            // Unpacking is repeated until one run completes it; a later Try again run reuses
            // tempDir.
            if (!unpacked)
            {
                // The folder name takes the first 8 hex characters of a new GUID, making a clash
                // between runs unlikely.
                if (tempDir == null) tempDir = Path.Combine(Path.GetTempPath(), "GARTELIX_Setup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tempDir);
                int lastPct = -1;
                // Unpack progress fills the first 10 percent: v = 1 + (int)(f × 9). Example: f =
                // 0.5 gives 5. lastPct suppresses repeat posts of the same value.
                int count = GartelixSetup.Extract(selfPath, tempDir, delegate(double f) {
                    int v = 1 + (int)(f * 9);
                    if (v != lastPct) { lastPct = v; SetProgress(v, -1, null); }
                });
                unpacked = true;
                AddLog("[OK] " + count + " installation files unpacked");
            }

            string script = Path.Combine(tempDir, "Install-GARTELIX.ps1");
            // A missing script ends the run through the catch below with this message.
            if (!File.Exists(script)) throw new Exception("Install-GARTELIX.ps1 is missing from the installer.");

            // 2. run the installation script
            StringBuilder args = new StringBuilder();
            // The script runs hidden, without a profile, with the execution policy bypassed, and
            // receives the settings as named switches.
            args.Append("-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File ").Append(GartelixSetup.Quote(script));
            args.Append(" -Gui -NoPause");
            args.Append(" -InstallDir ").Append(GartelixSetup.Quote(installDir));
            args.Append(" -HttpPort ").Append(port);
            args.Append(" -HttpsPort ").Append(securePort);
            if (!chkAuto.Checked) args.Append(" -NoAutoStart");
            // Forwarded switches come last, each quoted.
            foreach (string extra in passThrough) args.Append(' ').Append(GartelixSetup.Quote(extra));

            AddLog("powershell " + args.ToString());
            ProcessStartInfo psi = new ProcessStartInfo(GartelixSetup.PowerShellExe(), args.ToString());
            // Redirecting output requires UseShellExecute to be false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError  = true;
            // The script runs from the unpacked folder.
            psi.WorkingDirectory = tempDir;

            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                // Output handlers run on threads other than the UI thread, so they touch controls
                // only through Ui and shared lists only under locks.
                proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data != null) OnScriptLine(e.Data);
                };
                proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data == null) return;
                    // The length test runs before appending, so the stored text can exceed 4000
                    // characters by one line.
                    lock (errLines) { if (errLines.Length < 4000) errLines.AppendLine(e.Data); }
                    AddLog("! " + e.Data);
                };
                proc.Start();
                // Asynchronous reads start after Start, and events begin flowing from here.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                proc.WaitForExit();
                proc.WaitForExit();        // wait once more so no output line is still in flight
                code = proc.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // The exception text becomes the failure reason and overrides any earlier FAIL line.
            failMessage = ex.Message;
            code = 1;
        }

        Ui(delegate { Finished(code); });
    }

    /// <summary>Handle one line the installation script wrote to stdout.</summary>
    void OnScriptLine(string line)
    {
        // Lines without the "@@" prefix go to the log unless blank.
        if (!line.StartsWith("@@"))
        {
            if (line.Trim() != "") AddLog(line);
            return;
        }
        // The tag runs from after "@@" to the first '|'; the value is the rest, with literal \n
        // turned into line breaks. Example: "@@PROGRESS|42.5|3" gives tag PROGRESS and value
        // "42.5|3".
        int pipe = line.IndexOf('|');
        string tag = pipe > 0 ? line.Substring(2, pipe - 2) : line.Substring(2);
        string val = pipe > 0 ? line.Substring(pipe + 1).Replace("\\n", "\r\n") : "";

        // Unknown tags are ignored.
        switch (tag)
        {
            case "STEP":
                SetProgress(-1, -1, val);
                AddLog("==> " + val);
                break;
            case "PROGRESS":
                // The percent is parsed with the invariant culture, so "42.5" reads the same on
                // any locale. Example: "42.5|3" sets the bar to 42.5 and stage 3 running;
                // malformed values are dropped.
                string[] pr = val.Split('|');
                float f; int st;
                if (pr.Length >= 2 && Single.TryParse(pr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out f) && Int32.TryParse(pr[1], out st))
                    SetProgress(f, st, null);
                break;
            case "OK":
                AddLog("    [OK] " + val);
                break;
            case "INFO":
                AddLog("    " + val);
                break;
            case "WARN":
                AddLog("    [!] " + val);
                // The lock guards the list against concurrent access from other threads.
                lock (warnings) warnings.Add(val);
                break;
            case "FAIL":
                // The last FAIL line wins, and any non-empty value forces the failure page.
                failMessage = val;
                AddLog("FAILED: " + val);
                break;
            case "RESULT":
                int eq = val.IndexOf('=');
                if (eq > 0)
                {
                    string key = val.Substring(0, eq);
                    string v = val.Substring(eq + 1);
                    // Locked because output events may arrive on different threads.
                    lock (results)
                    {
                        if (!results.ContainsKey(key)) results[key] = new List<string>();
                        results[key].Add(v);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Runs on the UI thread through Ui; it ends the install state before choosing a page.
    /// </summary>
    void Finished(int code)
    {
        installing = false;
        // Stops the watcher and releases the mutex whether the run succeeded or not.
        StopAppGuard();
        ControlBox = true;
        // Success needs both exit code 0 and no failure message.
        if (code == 0 && failMessage == "")
        {
            bar.Value = 100; lblPercent.Text = "100 %";
            for (int i = 0; i < StageNames.Length; i++) steps.Set(i, 2);
            lblStatus.Text = "Finished.";
            // The summary is built before the page is shown.
            FillFinishInfo();
            // a beat so the green bar is painted and seen before the next page
            Refresh();
            Thread.Sleep(350);
            // The finish page hides Back and Cancel, so Finish is the only way out.
            ShowPage(pFinish);
            ExitCode = 0;
        }
        else
        {
            // The reason falls back from the FAIL text to standard error, then to the exit code.
            string why = failMessage;
            if (why == "") why = errLines.ToString().Trim();
            if (why == "") why = "The installation script stopped with exit code " + code + ".";
            // mark the running stage as failed
            for (int i = 0; i < StageNames.Length; i++)
                if (steps.State[i] == 1) steps.Set(i, 3);
            // The same path the failure page's log link opens.
            string logFile = Path.Combine(Path.GetTempPath(), "GARTELIX_Install.log");
            // Any of these phrases in the reason replaces it with security-software advice; other
            // reasons are shown with general tips.
            bool phpIssue = why.IndexOf("PHP does not start", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            why.IndexOf("PHP executable was not copied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            why.IndexOf("PHP cannot start", StringComparison.OrdinalIgnoreCase) >= 0;
            if (phpIssue)
                failText.Text =
                    "An antivirus or your PC security may have stopped the installation.\r\n\r\n" +
                    "How to fix this:\r\n" +
                    " - If you have verified this installer, check your security software's Protection History and use its allow or restore option for the trusted Setup file.\r\n" +
                    " - Make sure there are at least 2 GB free on the PC drive.\r\n" +
                    " - Change the parent folder with Browse during setup; the installation folder will end in UNICBTC (for example C:\\UNICBTC).\r\n" +
                    " - If the issue persists, contact the Developer.\r\n\r\n" +
                    "The full log is in: " + logFile;
            else
                failText.Text = why + "\r\n\r\nHow to fix this:\r\n - Close other programs that may use the GARTELIX folder and try again.\r\n - Make sure there are at least 2 GB free on the PC drive.\r\n - Choose a parent folder with Browse; the final folder name is UNICBTC.\r\n - If the issue persists, contact the Developer.\r\n\r\nThe full log is in: " + logFile;
            // From here Try again returns to options, and Close exits with code 1.
            ShowPage(pFail);
            ExitCode = 1;
        }
    }

    void LaunchApp()
    {
        // The program is expected under tools in the install folder; a missing file is skipped.
        string exe = Path.Combine(installDir, "tools", "MeltaTec.exe");
        try
        {
            if (File.Exists(exe))
                // raise it through Explorer so it comes forward rather than opening behind
                Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + exe + "\"");
        }
        catch { }
    }

    void Cleanup()
    {
        // Recursive delete of the unpacked files; failures such as locked files are ignored.
        if (tempDir != null)
        {
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    // ------------------------------------------------------------------ preview (testing only)

    void Preview(int page)
    {
        // Page 1 shows options, 2 a mid-install state, 3 the finish page with sample results, 4
        // the failure page; 0 and other values change nothing.
        if (page == 1) { ShowPage(pOptions); return; }
        if (page == 2)
        {
            ShowPage(pInstall);
            bar.Value = 58; lblPercent.Text = "58 %";
            lblStatus.Text = "Installing GarraRo GARTELIX into " + installDir + "\\www\\gartelix";
            for (int i = 0; i < StageNames.Length; i++)
                steps.Set(i, i < 2 ? 2 : (i == 2 ? 1 : 0));
            // Marks the form as installing, though the preview still allows closing.
            installing = true;
            return;
        }
        if (page == 3)
        {
            // Sample RESULT values feed FillFinishInfo just as a script run would.
            results["port"]   = new List<string>(new string[] { "8800" });
            results["ip"]     = new List<string>(new string[] { "192.168.1.10" });
            results["newdb"]  = new List<string>(new string[] { "1" });
            results["dir"]    = new List<string>(new string[] { installDir });
            FillFinishInfo();
            ShowPage(pFinish);
            return;
        }
        if (page == 4)
        {
            // Sample failure text written directly; Finished is not called.
            failText.Text = "Port 80 cannot be used.\r\n\r\nTips:\r\n - Close other programs that may use the GARTELIX folder and try again.";
            ShowPage(pFail);
        }
    }
}
