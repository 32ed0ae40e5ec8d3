/*
 * Runs a Windows Forms wizard that installs the program by running a PowerShell script that it
 * unpacks from this executable, with the script running behind a background thread. The
 * constructor parses command-line switches and builds the five page panels once. ShowPage swaps
 * between the pages and arranges the footer buttons, and OnNext drives the flow Welcome → Options
 * → Install → Finish or Fail. InstallThread unpacks the package to a temp folder, runs the script
 * and passes each stdout line to OnScriptLine, which turns lines starting with @@ into progress,
 * warnings, a failure message and RESULT key/value pairs. Worker threads touch the UI only through
 * Ui. Finished chooses the finish or fail page from the exit code and failMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The installer window for GARTELIX MAKER 7.0.
///
/// One page per screen:
///     1 Welcome   2 Options   3 Install   4 Done   5 (only if it failed)
/// </summary>
class SetupForm : Form
{
    private static readonly string[] StageNames = new string[] {
        "Preparing the installation files",
        "Installing the web server",
        "Installing GARTELIX MAKER",
        "Setting up the database",
        "Opening the school network (firewall)",
        "Starting the GARTELIX server",
        "Creating the desktop shortcut",
        "Final checks"
    };
    /// <summary>
    /// Name of the mutex StartAppGuard takes for the length of an install, tried first with the
    /// Global\ prefix and then with Local\.
    /// </summary>
    public const string SetupMutexName = @"MELTATEC_SETUP_RUNNING";

    // Public result
    public int ExitCode = 1;

    // Options
    private string installDir = GartelixSetup.DefaultInstallDir();
    /// <summary>
    /// Passed to the script as -HttpPort. ParseArgs may override it, CheckExisting may change it
    /// through numPort from an existing server.ini, and Validate copies numPort back here.
    /// </summary>
    private int port = 8800;
    private bool autoStart = true;
    /// <summary>
    /// Arguments ParseArgs did not recognise. Each is quoted and appended unchanged to the end of
    /// the PowerShell command line.
    /// </summary>
    private List<string> passThrough = new List<string>();
    /// <summary>
    /// Set by -PreviewPage. Any value of 0 or more also lets the window close while installing is
    /// true.
    /// </summary>
    private int previewPage = -1;

    // UI
    private ArtPanel art;
    private Panel right;
    private Panel bottom;
    private ElnoZa.StepPills pills;
    private Panel pWelcome, pOptions, pInstall, pFinish, pFail;
    private ElnoZa.FlatButton btnBack, btnNext, btnCancel;
    private int cw;   // content width

    private TextBox txtDir;
    private NumericUpDown numPort;
    /// <summary>
    /// Shows the port in a locked box; the value itself is held in numPort, whose ValueChanged
    /// handler copies it here.
    /// </summary>
    private TextBox txtPort;
    private CheckBox chkLan;
    private CheckBox chkAuto;
    private ElnoZa.Card upgradeCard;
    private Label upgradeText;

    private Label lblStatus, lblPercent;
    private ElnoZa.LoaderBar bar;
    private ElnoZa.StepList steps;
    private TextBox log;
    private LinkLabel lnkDetails;

    private Panel finishInfo;
    private CheckBox chkOpen;
    private TextBox failText;

    // run state
    private bool installing = false;
    private Mutex setupMutex;
    /// <summary>
    /// Volatile because the guard thread reads it in its loop while StopAppGuard clears it from the
    /// UI thread.
    /// </summary>
    private volatile bool watchApp = false;
    /// <summary>
    /// Temp folder for the unpacked package, created once per window and deleted by Cleanup when
    /// the form closes.
    /// </summary>
    private string tempDir = null;
    /// <summary>
    /// Set after a complete Extract, so Try again skips unpacking.
    /// </summary>
    private bool unpacked = false;
    private string failMessage = "";
    /// <summary>
    /// Standard-error text of the script, locked while the reader thread appends to it. It becomes
    /// the failure message only when failMessage is empty.
    /// </summary>
    private StringBuilder errLines = new StringBuilder();
    private List<string> warnings = new List<string>();
    private Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();

    /// <summary>
    /// Called at the start of InstallThread; StopAppGuard undoes both parts from Finished. If
    /// neither mutex name can be created, setupMutex stays null and the install carries on without
    /// it.
    /// </summary>
    private void StartAppGuard()
    {
        // Global first, then Local: a per-user setup may not be allowed to
        // create a global named object.
        try { setupMutex = new Mutex(true, @"Global\" + SetupMutexName); }
        catch
        {
            try { setupMutex = new Mutex(true, @"Local\" + SetupMutexName); }
            catch { setupMutex = null; }
        }
        // Any running MeltaTec process is killed now and then every 700 ms until StopAppGuard
        // clears the flag. This keeps the program from being started again in the middle of the
        // install.
        watchApp = true;
        CloseRunningApp();
        // The loop runs on its own background thread so it never delays the install thread, and it
        // cannot keep the process alive after the window exits.
        Thread th = new Thread(delegate() {
            while (watchApp) { CloseRunningApp(); Thread.Sleep(700); }
        });
        th.IsBackground = true;
        th.Start();
    }

    private void StopAppGuard()
    {
        // Clearing the flag ends the guard loop after its current sleep. Release and close each
        // swallow their own exceptions, so StopAppGuard never interrupts Finished.
        watchApp = false;
        if (setupMutex != null)
        {
            try { setupMutex.ReleaseMutex(); } catch { }
            try { setupMutex.Close(); } catch { }
            setupMutex = null;
        }
    }

    /// <summary>
    /// Kills every process with the given name first, then waits up to 8 seconds for each to exit.
    /// Killing all of them before waiting lets them shut down together rather than one after
    /// another.
    /// </summary>
    private static void CloseRunningApp()
    {
        Process[] list;
        try { list = Process.GetProcessesByName("MeltaTec"); }
        catch { return; }
        foreach (Process p in list)
        {
            try { if (!p.HasExited) p.Kill(); } catch { }
        }
        // The finally block disposes each Process object even when waiting throws.
        foreach (Process p in list)
        {
            try { p.WaitForExit(8000); }
            catch { }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Lays the window out in fixed pixel sizes passed through ElnoZa.Ui.Px: a 320-wide art panel
    /// on the left, a content panel on the right and a 72-high footer under it. ParseArgs runs
    /// first so the page builders see the parsed installDir, port and autoStart.
    /// </summary>
    public SetupForm(string[] args)
    {
        ParseArgs(args);
        Text = "GARTELIX MAKER Setup";
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { }
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        ForeColor = ElnoZa.Ui.Ink;
        Font = ElnoZa.Ui.F(10.5f);
        AutoScaleMode = AutoScaleMode.None;   // we lay out in fixed pixels

        ClientSize = new System.Drawing.Size(ElnoZa.Ui.Px(940f), ElnoZa.Ui.Px(610f));

        art = new ArtPanel();
        art.SetBounds(0, 0, ElnoZa.Ui.Px(320f), ClientSize.Height);
        Controls.Add(art);

        right = new Panel();
        // The right panel ends 72 px above the bottom, where the footer starts.
        right.SetBounds(ElnoZa.Ui.Px(320f), 0, ClientSize.Width - ElnoZa.Ui.Px(320f), ClientSize.Height - ElnoZa.Ui.Px(72f));
        right.BackColor = Color.White;
        Controls.Add(right);
        // Content width: the right panel less a 40 px margin on each side. Every page and the step
        // pills use it.
        cw = right.Width - ElnoZa.Ui.Px(40f) * 2;

        bottom = new Panel();
        bottom.SetBounds(ElnoZa.Ui.Px(320f), ClientSize.Height - ElnoZa.Ui.Px(72f), ClientSize.Width - ElnoZa.Ui.Px(320f), ElnoZa.Ui.Px(72f));
        bottom.BackColor = ElnoZa.Ui.Panel;
        bottom.Paint += delegate(object s, PaintEventArgs e) {
            using (Pen p = new Pen(ElnoZa.Ui.Line)) e.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
        };
        Controls.Add(bottom);

        // step pills (shown on wizard pages only)
        pills = new ElnoZa.StepPills();
        pills.Items = new string[] { "Welcome", "Options", "Install", "Finish" };
        pills.SetBounds(ElnoZa.Ui.Px(40f), ElnoZa.Ui.Px(24f), cw, ElnoZa.Ui.Px(30f));
        right.Controls.Add(pills);

        // footer buttons
        btnCancel = new ElnoZa.FlatButton("Cancel", false);
        btnNext = new ElnoZa.FlatButton("Next  ›", true);
        btnBack = new ElnoZa.FlatButton("‹  Back", false);
        // Buttons are centred vertically in the footer and placed right to left: Cancel 28 px from
        // the edge, then Next, then Back, each 10 px apart. ShowPage repeats this layout for the
        // visible buttons only.
        int by = (bottom.Height - btnNext.Height) / 2;
        btnCancel.Location = new Point(bottom.Width - ElnoZa.Ui.Px(28f) - btnCancel.Width, by);
        btnNext.Width = Math.Max(btnNext.Width, ElnoZa.Ui.Px(130f));
        btnNext.Location = new Point(btnCancel.Left - ElnoZa.Ui.Px(10f) - btnNext.Width, by);
        btnBack.Location = new Point(btnNext.Left - ElnoZa.Ui.Px(10f) - btnBack.Width, by);
        bottom.Controls.Add(btnBack);
        bottom.Controls.Add(btnNext);
        bottom.Controls.Add(btnCancel);
        btnNext.Click += delegate { OnNext(); };
        btnBack.Click += delegate { OnBack(); };
        btnCancel.Click += delegate { OnCancel(); };

        // Every page is built now and kept hidden; later code only toggles visibility and refills
        // contents. txtDir, numPort and chkLan, built in BuildOptions, are read later by Validate,
        // InstallThread and FillFinishInfo.
        BuildWelcome();
        BuildOptions();
        BuildInstall();
        BuildFinish();
        BuildFail();

        // ShowPage also sets current, which OnNext, OnBack and OnCancel compare against.
        ShowPage(pWelcome);

        // Cleanup runs on FormClosed, so it runs only once OnClosingForm has let the close
        // through.
        FormClosing += OnClosingForm;
        FormClosed += delegate { Cleanup(); };

        // Preview runs on Shown, once the window is on screen, rather than inside the constructor.
        Shown += delegate {
            if (previewPage >= 0) Preview(previewPage);
        };
    }

    /// <summary>
    /// Switches match case-insensitively with leading dashes or slashes removed, so -HttpPort,
    /// --httpport and /HTTPPORT are the same switch; value switches consume the next argument.
    /// Example: { "/InstallDir", "D:\Apps", "-Foo" } sets installDir through NormalizeInstallDir
    /// and passes -Foo on to the script.
    /// </summary>
    private void ParseArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            string key = a.TrimStart('-', '/').ToLowerInvariant();
            // next is null for the last argument, so a value switch given last does not match its
            // branch and ends up in passThrough.
            string next = (i + 1 < args.Length) ? args[i + 1] : null;

            if (key == "withsampledata" || key == "nolan")
            {
                // Sample data was always optional and LAN is now locked ON for
                // every install/upgrade. Keep accepting old automation switches
                // without changing the friendly installer.
            }
            else if (key == "noautostart") autoStart = false;
            else if (key == "nopause") { }          // the window is the pause
            else if (key == "gui") { }
            else if (key == "httpport" && next != null) { int v; if (int.TryParse(next, out v)) port = v; i++; }
            else if (key == "installdir" && next != null) { installDir = GartelixSetup.NormalizeInstallDir(next); i++; }
            else if (key == "previewpage" && next != null) { int.TryParse(next, out previewPage); i++; }
            else passThrough.Add(a);
        }
        // Out-of-range ports and port 80 fall back to 8800. Validate rejects 80 again for the
        // same reason.
        if (port < 1 || port > 65535 || port == 80) port = 8800;
    }

    // ---------------------------------------------------------------- pages

    private Panel NewPage()
    {
        Panel p = new Panel();
        // Each page is a hidden panel 74 px down in the right panel, below the step pills, and cw
        // wide.
        p.SetBounds(ElnoZa.Ui.Px(40f), ElnoZa.Ui.Px(74f), cw, right.Height - ElnoZa.Ui.Px(74f) - ElnoZa.Ui.Px(10f));
        p.BackColor = Color.White;
        p.Visible = false;
        right.Controls.Add(p);
        return p;
    }

    /// <summary>
    /// Returns the y that is gap px below a control's bottom. The page builders chain it to stack
    /// controls downward.
    /// </summary>
    private static int Below(Control c, int gap) { return c.Bottom + ElnoZa.Ui.Px(gap); }

    private void BuildWelcome()
    {
        pWelcome = NewPage();

        Label h = ElnoZa.Ui.Text("Welcome to GARTELIX MAKER", 19f, FontStyle.Bold);
        h.Location = new Point(0, 0);
        pWelcome.Controls.Add(h);

        Label sub = ElnoZa.Ui.Para(
            "This installs the complete computer based test system on this computer: "
          + "the GARTELIX server, the database and the administration program. Nothing "
          + "is downloaded - everything works offline.", 11f, cw);
        sub.Location = new Point(0, Below(h, 10));
        pWelcome.Controls.Add(sub);

        // Feature bullets stack from 22 px under the paragraph, each 12 px below the previous one.
        int y = Below(sub, 22);
        string[] feats = new string[] {
            "Student PIN groups: one GARTELIX sitting for every class, all subjects",
            "Candidates write on PCs, laptops, tablets and phones over the school network",
            "Live monitoring, automatic marking, result sheets and analysis",
            "Works 100% offline - no Internet and no database server needed"
        };
        foreach (string f in feats)
        {
            ElnoZa.Bullet b = new ElnoZa.Bullet(f, "ok", cw);
            b.Location = new Point(0, y);
            pWelcome.Controls.Add(b);
            y = Below(b, 12);
        }

        ElnoZa.Card note = new ElnoZa.Card();
        note.Fill = Color.FromArgb(239, 246, 255);
        note.Border = ElnoZa.Ui.AccentLine;
        // The note card is pinned to the page bottom instead of stacked, so it keeps its place
        // however tall the paragraph wraps.
        note.SetBounds(0, pWelcome.Height - ElnoZa.Ui.Px(66f), cw, ElnoZa.Ui.Px(62f));
        ElnoZa.Bullet nb = new ElnoZa.Bullet("Click Next to choose the settings. Installation takes about one minute.", "info", cw - ElnoZa.Ui.Px(32f));
        nb.Location = new Point(ElnoZa.Ui.Px(16f), (note.Height - nb.Height) / 2);
        note.Controls.Add(nb);
        pWelcome.Controls.Add(note);
    }

    private void BuildOptions()
    {
        pOptions = NewPage();

        Label h = ElnoZa.Ui.Text("Choose your settings", 19f, FontStyle.Bold);
        pOptions.Controls.Add(h);
        Label sub = ElnoZa.Ui.Para("The recommended settings are already selected - you can simply click Install.", 10.5f, cw);
        sub.Location = new Point(0, Below(h, 4));
        pOptions.Controls.Add(sub);

        // folder
        Label lblDir = ElnoZa.Ui.Text("Install folder", 10.5f, FontStyle.Bold);
        lblDir.Location = new Point(0, Below(sub, 18));
        pOptions.Controls.Add(lblDir);
        // The folder box is read-only, so it changes only through Browse. Every change reruns
        // CheckExisting.
        txtDir = LockedBox(installDir);
        int btnW = ElnoZa.Ui.Px(104f);
        int dirWidth = cw - btnW - ElnoZa.Ui.Px(10f);
        int rowY = Below(lblDir, 6);
        txtDir.SetBounds(0, rowY, dirWidth, ElnoZa.Ui.Px(30f));
        pOptions.Controls.Add(txtDir);
        ElnoZa.FlatButton browse = new ElnoZa.FlatButton("Browse...", false);
        // The button starts 4 px above the text box and is 38 px tall against the box's 30, so
        // both share the same middle.
        browse.SetBounds(txtDir.Right + ElnoZa.Ui.Px(10f), rowY - ElnoZa.Ui.Px(4f), btnW, ElnoZa.Ui.Px(38f));
        browse.Click += delegate {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                fd.Description = "Choose the folder where GARTELIX MAKER will be installed.";
                fd.ShowNewFolderButton = true;
                // The dialog opens at the nearest existing ancestor of the current text. Parent
                // folders are stripped until one exists or only three characters, such as C:\, are
                // left. If even that does not exist, the path root is used.
                string start = txtDir.Text.Trim();
                while (!Directory.Exists(start) && start.Length > 3) start = Path.GetDirectoryName(start);
                fd.SelectedPath = Directory.Exists(start) ? start : Path.GetPathRoot(txtDir.Text);
                // The picked folder is normalised before it is shown, so Validate's check of the
                // final folder name sees the normalised path.
                if (fd.ShowDialog(this) == DialogResult.OK)
                    txtDir.Text = GartelixSetup.NormalizeInstallDir(fd.SelectedPath);
            }
        };
        pOptions.Controls.Add(browse);
        txtDir.TextChanged += delegate { CheckExisting(); };

        Label hint = ElnoZa.Ui.Para("Choose a parent folder with Browse; UNICBTC is always the final folder name.", 9.5f, cw);
        hint.Location = new Point(0, Below(txtDir, 3));
        pOptions.Controls.Add(hint);

        // port
        Label lp = ElnoZa.Ui.Text("Web port (locked)", 10.5f, FontStyle.Bold);
        lp.Location = new Point(0, Below(hint, 9));
        pOptions.Controls.Add(lp);
        // numPort holds the port within 1..65535. ParseArgs has already forced port into that
        // range, so the Value assignment cannot throw. ValueChanged keeps txtPort in step, so
        // CheckExisting setting 8801 shows "8801".
        numPort = new NumericUpDown();
        numPort.Minimum = 1; numPort.Maximum = 65535; numPort.Value = port;
        txtPort = LockedBox(port.ToString());
        txtPort.SetBounds(0, Below(lp, 6), ElnoZa.Ui.Px(110f), ElnoZa.Ui.Px(30f));
        pOptions.Controls.Add(txtPort);
        numPort.ValueChanged += delegate { txtPort.Text = ((int)numPort.Value).ToString(); };
        // The width leaves room for the 110 px port box plus a 16 px gap.
        Label porthint = ElnoZa.Ui.Para("If this port is busy, the next free port is used automatically.", 9.5f, cw - ElnoZa.Ui.Px(126f));
        porthint.Location = new Point(txtPort.Right + ElnoZa.Ui.Px(16f), txtPort.Top + ElnoZa.Ui.Px(4f));
        pOptions.Controls.Add(porthint);

        // checkboxes
        int ty = Math.Max(Below(txtPort, 18), Below(porthint, 12));
        chkLan = Check("Students may connect over the school network (LAN / Wi-Fi) (locked)", true, ty);
        // The LAN box starts checked, and AutoCheck false makes clicks leave it that way.
        chkLan.AutoCheck = false; chkLan.Cursor = Cursors.Default; chkLan.TabStop = false;
        // Starts from autoStart, so -NoAutoStart shows it cleared. InstallThread reads the
        // checkbox, not the field.
        chkAuto = Check("Start the GARTELIX server automatically when Windows starts", autoStart, Below(chkLan, 8));

        // existing installation notice (kept up to date with the folder box)
        upgradeCard = new ElnoZa.Card();
        upgradeCard.Fill = ElnoZa.Ui.WarnSoft;
        upgradeCard.Border = Color.FromArgb(252, 211, 77);
        upgradeCard.SetBounds(0, Below(chkAuto, 16), cw, ElnoZa.Ui.Px(64f));
        // Starts empty; CheckExisting fills the text and sizes the card to fit it.
        upgradeText = ElnoZa.Ui.Para("", 10.0f, cw - ElnoZa.Ui.Px(70f));
        upgradeText.Location = new Point(ElnoZa.Ui.Px(48f), ElnoZa.Ui.Px(12f));
        upgradeCard.Controls.Add(upgradeText);
        upgradeCard.Paint += delegate(object s, PaintEventArgs e) {
            ElnoZa.Ui.Badge(e.Graphics, new RectangleF(ElnoZa.Ui.Px(16f), ElnoZa.Ui.Px(14f), ElnoZa.Ui.Px(20f), ElnoZa.Ui.Px(20f)), "warn");
        };
        pOptions.Controls.Add(upgradeCard);
        CheckExisting();
    }

    private CheckBox Check(string text, bool on, int y)
    {
        CheckBox c = new CheckBox();
        c.Text = text; c.Checked = on;
        c.Font = ElnoZa.Ui.F(10.5f);
        c.ForeColor = ElnoZa.Ui.Ink;
        c.AutoSize = true;
        c.UseMnemonic = false;
        c.Location = new Point(0, y);
        c.Cursor = Cursors.Hand;
        pOptions.Controls.Add(c);
        return c;
    }

    /// <summary>
    /// Refreshes the notice card for the folder in txtDir. It shows an update or move message when
    /// an existing install is found, adds a low-space line for its drive, and hides the card when
    /// there is nothing to say.
    /// </summary>
    private void CheckExisting()
    {
        if (upgradeCard == null) return;
        // The upgrade check looks at the chosen folder first, then at the old install folder, then
        // at the previous Program Files folder. The first one that holds www\gartelix\index.php decides
        // the message and which server.ini is read.
        string chosen = txtDir.Text.Trim().TrimEnd(new char[] { '\\' });
        List<string> lines = new List<string>();
        bool here = false;
        bool onOld = false;
        string detected = chosen;
        string oldDir = GartelixSetup.OldInstallDir();
        string previousPfDir = GartelixSetup.PreviousProgramFilesInstallDir();
        // The selected folder may be a parent; detect an existing UNICBTC GARTELIX inside it.
        try { here = chosen.Length > 2 && File.Exists(Path.Combine(chosen, @"www\gartelix\index.php")); } catch { }
        // The old folder is checked only when it differs from the chosen one, because a match
        // would already have set here.
        if (!here && !string.Equals(chosen, oldDir, StringComparison.OrdinalIgnoreCase))
        {
            try { onOld = File.Exists(Path.Combine(oldDir, @"www\gartelix\index.php")); } catch { }
            if (onOld) detected = oldDir;
        }
        if (!here && !onOld && !string.Equals(chosen, previousPfDir, StringComparison.OrdinalIgnoreCase))
        {
            try { onOld = File.Exists(Path.Combine(previousPfDir, @"www\gartelix\index.php")); } catch { }
            if (onOld) detected = previousPfDir;
        }
        if (here || onOld)
        {
            if (onOld) lines.Add("GARTELIX MAKER was found in " + detected + ". It will be moved to this folder and updated - your exam data, backups and settings are kept, and " + detected + " is removed.");
            else lines.Add("GARTELIX MAKER is already installed in this folder. It will be updated - your exam data and backups are kept.");
            // keep the port a student may already be using
            try
            {
                // Reads tools\server.ini from whichever folder was detected. A missing file or an
                // unusable value leaves the port unchanged.
                string[] ini = File.ReadAllLines(Path.Combine(detected, @"tools\server.ini"));
                foreach (string l in ini)
                    if (l.StartsWith("http_port_preferred="))
                    {
                        // "http_port_preferred=" is 20 characters long, so Substring(20) is the
                        // value: http_port_preferred=8801 gives 8801. Like ParseArgs, it accepts
                        // only 1..65535 other than 80.
                        int p; if (int.TryParse(l.Substring(20).Trim(), out p) && p >= 1 && p <= 65535 && p != 80) numPort.Value = p;
                    }
            }
            catch { }
        }
        try
        {
            // The drive comes from the full path of the chosen folder even if the folder does not
            // exist yet. Any error just leaves out the space line.
            DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(chosen)));
            // 2 GiB is 2147483648 bytes. The message divides free bytes by 1024 twice, so 1.5 GiB
            // free reads 1536 MB.
            if (di.IsReady && di.AvailableFreeSpace < (2L * 1024L * 1024L * 1024L))
                lines.Add("Drive " + di.Name + " has only " + (di.AvailableFreeSpace / 1024 / 1024) + " MB free. At least 2 GB are recommended.");
        }
        catch { }

        // Lines are joined with CRLF. The label is then fitted, and the card height becomes the
        // text height plus 26 px, at least 48 px.
        upgradeText.Text = String.Join("\r\n", lines.ToArray());
        ElnoZa.Ui.Fit(upgradeText);
        upgradeCard.Height = Math.Max(ElnoZa.Ui.Px(48f), upgradeText.Height + ElnoZa.Ui.Px(26f));
        upgradeCard.Visible = lines.Count > 0;
    }

    private void BuildInstall()
    {
        pInstall = NewPage();

        Label h = ElnoZa.Ui.Text("Installing GARTELIX MAKER", 19f, FontStyle.Bold);
        pInstall.Controls.Add(h);

        // Fixed size with an ellipsis, so long script messages cannot push into the percent label,
        // which takes the last 60 px of the row.
        lblStatus = ElnoZa.Ui.Text("Getting ready...", 10.5f, FontStyle.Regular);
        lblStatus.AutoSize = false;
        lblStatus.AutoEllipsis = true;
        lblStatus.SetBounds(0, Below(h, 8), cw - ElnoZa.Ui.Px(60f), ElnoZa.Ui.Px(24f));
        pInstall.Controls.Add(lblStatus);
        lblPercent = ElnoZa.Ui.Text("0 %", 10.5f, FontStyle.Bold);
        lblPercent.AutoSize = false;
        lblPercent.TextAlign = ContentAlignment.MiddleRight;
        lblPercent.SetBounds(cw - ElnoZa.Ui.Px(60f), lblStatus.Top, ElnoZa.Ui.Px(60f), ElnoZa.Ui.Px(24f));
        pInstall.Controls.Add(lblPercent);

        bar = new ElnoZa.LoaderBar();
        bar.SetBounds(0, Below(lblStatus, 6), cw, ElnoZa.Ui.Px(10f));
        pInstall.Controls.Add(bar);

        steps = new ElnoZa.StepList();
        // Filled from StageNames so item indexes match the stage numbers SetProgress uses.
        steps.SetItems(StageNames);
        steps.SetBounds(0, Below(bar, 22), cw, steps.Height);
        pInstall.Controls.Add(steps);

        // hidden log shown on demand
        log = new TextBox();
        log.Multiline = true; log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        log.BackColor = Color.White; log.ForeColor = ElnoZa.Ui.Ink;
        log.Font = new System.Drawing.Font("Consolas", 9f);
        log.WordWrap = true;
        // The log covers exactly the step list's rectangle; the details link switches which of the
        // two is visible.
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
        // Placed 10 px under the steps, but never lower than 24 px above the page bottom.
        lnkDetails.Location = new Point(0, Math.Min(pInstall.Height - ElnoZa.Ui.Px(24f), Below(steps, 10)));
        lnkDetails.LinkClicked += delegate {
            log.Visible = !log.Visible;
            steps.Visible = !log.Visible;
            lnkDetails.Text = log.Visible ? "Hide details" : "Show details";
            // When revealed, the log scrolls to its end, because lines appended while it was
            // hidden are off screen.
            if (log.Visible) { log.SelectionStart = log.TextLength; log.ScrollToCaret(); }
        };
        pInstall.Controls.Add(lnkDetails);
    }

    private void BuildFinish()
    {
        pFinish = NewPage();

        BadgeBox bx = new BadgeBox("ok");
        pFinish.Controls.Add(bx);
        Label h = ElnoZa.Ui.Text("Installation complete", 19f, FontStyle.Bold);
        h.Location = new Point(bx.Right + ElnoZa.Ui.Px(16f), ElnoZa.Ui.Px(6f));
        pFinish.Controls.Add(h);
        Label sub = ElnoZa.Ui.Para("GARTELIX MAKER is ready. Open it any time with its icon on your desktop.", 10.5f, cw - bx.Width - ElnoZa.Ui.Px(16f));
        sub.Location = new Point(h.Left, Below(h, 4));
        pFinish.Controls.Add(sub);

        // contents are rebuilt once the results are known
        finishInfo = new Panel();
        finishInfo.BackColor = Color.White;
        // Emptied and refilled by FillFinishInfo after each successful run; only its frame is set
        // here.
        finishInfo.SetBounds(0, Below(bx, 20), cw, ElnoZa.Ui.Px(250f));
        pFinish.Controls.Add(finishInfo);

        chkOpen = new CheckBox();
        chkOpen.Text = "Open GARTELIX MAKER now";
        chkOpen.Font = ElnoZa.Ui.F(10.5f, FontStyle.Bold);
        chkOpen.ForeColor = ElnoZa.Ui.Ink;
        chkOpen.AutoSize = true;
        chkOpen.Checked = true;
        // Pinned 30 px above the page bottom. OnNext reads it when Finish is clicked.
        chkOpen.Location = new Point(0, pFinish.Height - ElnoZa.Ui.Px(30f));
        pFinish.Controls.Add(chkOpen);
    }

    /// <summary>
    /// Rebuilds the finish summary from the script's RESULT values: a card with first-start advice
    /// when newdb is 1 and with the student and staff addresses, then at most two warning bullets.
    /// </summary>
    private void FillFinishInfo()
    {
        finishInfo.Controls.Clear();
        int y = 0;

        ElnoZa.Card box = new ElnoZa.Card();
        box.Fill = ElnoZa.Ui.Panel;
        box.Width = cw;
        int w = cw - ElnoZa.Ui.Px(32f);
        int yy = ElnoZa.Ui.Px(14f);

        // Uses the port the script reported, which can differ from the requested one when that was
        // busy, and falls back to numPort.
        string p = First("port", ((int)numPort.Value).ToString());
        if (First("newdb", "0") == "1")
            yy = Line(box, "First start", "Fill in the setup form: school name, address, phone number, administrator password and two security questions", yy, w);

        // With no ip result, the addresses fall back to a placeholder text, and only if the LAN
        // box is checked.
        List<string> ips = results.ContainsKey("ip") ? results["ip"] : new List<string>();
        if (ips.Count > 0)
        {
            List<string> sAll = new List<string>(); List<string> tAll = new List<string>();
            foreach (string ip in ips) { sAll.Add("http://" + ip + ":" + p + "/student"); tAll.Add("http://" + ip + ":" + p + "/staff"); }
            yy = Line(box, "Students open", String.Join("     ", sAll.ToArray()), yy, w);
            yy = Line(box, "Staff open", String.Join("     ", tAll.ToArray()), yy, w);
        }
        else if (chkLan.Checked)
        {
            yy = Line(box, "Students open", "http://<this computer's IP address>:" + p + "/student", yy, w);
            yy = Line(box, "Staff open", "http://<this computer's IP address>:" + p + "/staff", yy, w);
        }

        // yy has moved down with each Line call, so the card ends 4 px below the last value.
        box.Height = yy + ElnoZa.Ui.Px(4f);
        finishInfo.Controls.Add(box);
        y = Below(box, 12);

        // notes (small)
        List<string> notes = new List<string>(warnings);
        bool hasWv2 = false; foreach (string n in notes) if (n.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0) hasWv2 = true;
        // The WebView2 note is added only when the script reported webview2=0 and no warning
        // already mentions WebView2, so the advice is not shown twice. A missing webview2 result
        // counts as 1.
        if (First("webview2", "1") == "0" && !hasWv2)
            notes.Insert(0, "The Microsoft Edge WebView2 Runtime is not installed, so the program opens in a Microsoft Edge window instead of its own window.");
        // At most two notes are shown; an inserted WebView2 note always takes the first place.
        int shown = 0;
        foreach (string wn in notes)
        {
            if (shown >= 2) break;
            ElnoZa.Bullet b = new ElnoZa.Bullet(wn, "warn", cw);
            b.Location = new Point(0, y);
            finishInfo.Controls.Add(b);
            y = Below(b, 8);
            shown++;
        }
    }

    /// <summary>
    /// Adds a bold caption and a wrapped value paragraph 16 px in from the card's left edge at
    /// height y. Returns the y 12 px below the value for the next call.
    /// </summary>
    private int Line(ElnoZa.Card c, string label, string value, int y, int width)
    {
        Label k = ElnoZa.Ui.Text(label, 9.5f, FontStyle.Bold);
        k.Location = new Point(ElnoZa.Ui.Px(16f), y);
        c.Controls.Add(k);
        Label v = ElnoZa.Ui.Para(value, 10.5f, width);
        v.Location = new Point(ElnoZa.Ui.Px(16f), Below(k, 1));
        c.Controls.Add(v);
        return Below(v, 12);
    }

    private string First(string key, string def)
    {
        // Returns the first value of a RESULT key, or def when the key is absent, has no values or
        // its first value is empty. Later repeats of the key are ignored.
        List<string> l; return (results.TryGetValue(key, out l) && l.Count > 0 && l[0] != "") ? l[0] : def;
    }

    private void BuildFail()
    {
        pFail = NewPage();

        BadgeBox bx = new BadgeBox("bad");
        pFail.Controls.Add(bx);
        Label h = ElnoZa.Ui.Text("Setup could not finish", 19f, FontStyle.Bold);
        h.Location = new Point(bx.Right + ElnoZa.Ui.Px(16f), ElnoZa.Ui.Px(6f));
        pFail.Controls.Add(h);
        Label sub = ElnoZa.Ui.Para("Your existing GARTELIX data was not changed. Read the reason below, fix it and click Try again.", 10.5f, cw - bx.Width - ElnoZa.Ui.Px(16f));
        sub.Location = new Point(h.Left, Below(h, 4));
        pFail.Controls.Add(sub);

        failText = new TextBox();
        failText.Multiline = true; failText.ReadOnly = true;
        failText.ScrollBars = ScrollBars.Vertical;
        failText.BackColor = Color.White; failText.ForeColor = ElnoZa.Ui.Ink;
        failText.Font = ElnoZa.Ui.F(10.5f);
        // The fail text fills the space from 20 px below the badge to 44 px above the page bottom,
        // where the log link goes.
        failText.SetBounds(0, Below(bx, 20), cw, pFail.Height - Below(bx, 20) - ElnoZa.Ui.Px(44f));
        pFail.Controls.Add(failText);

        LinkLabel lnk = new LinkLabel();
        lnk.Text = "Open the installation log";
        lnk.Font = ElnoZa.Ui.F(9.5f, FontStyle.Underline);
        lnk.LinkColor = ElnoZa.Ui.Ink;
        lnk.ActiveLinkColor = ElnoZa.Ui.Ink;
        lnk.VisitedLinkColor = ElnoZa.Ui.Ink;
        lnk.AutoSize = true;
        lnk.Location = new Point(0, failText.Bottom + ElnoZa.Ui.Px(12f));
        lnk.LinkClicked += delegate {
            // Finished shows the same log path. If notepad cannot be started, the click does
            // nothing.
            string lg = Path.Combine(Path.GetTempPath(), "GARTELIX_Install.log");
            try { Process.Start("notepad.exe", "\"" + lg + "\""); } catch { }
        };
        pFail.Controls.Add(lnk);
    }

    // ---------------------------------------------------------------- pages swap

    private void ShowPage(Panel p)
    {
        // Exactly one page is visible afterwards. current must be set here because OnNext, OnBack
        // and OnCancel compare against it.
        Panel[] all = new Panel[] { pWelcome, pOptions, pInstall, pFinish, pFail };
        foreach (Panel x in all) x.Visible = (x == p);
        current = p;

        // Finish and Fail both light the last pill, index 3.
        int idx = (p == pWelcome) ? 0 : (p == pOptions) ? 1 : (p == pInstall) ? 2 : 3;
        pills.Current = idx;
        // Back exists only on Options. Cancel is hidden on Install and Finish. Next hides only
        // during Install, and on Fail it reads Try again.
        btnBack.Visible = (p == pOptions);
        btnCancel.Visible = (p == pWelcome || p == pOptions || p == pFail);
        btnCancel.Text = (p == pFail) ? "Close" : "Cancel";
        btnNext.Visible = (p != pInstall);
        btnNext.Text = (p == pOptions) ? "Install" : (p == pFinish) ? "Finish" : (p == pFail) ? "Try again" : "Next  ›";

        // Same right-to-left layout as in the constructor but skipping hidden buttons. On Finish,
        // for example, Next moves into Cancel's place at the right edge.
        int left = bottom.Width - ElnoZa.Ui.Px(28f);
        ElnoZa.FlatButton[] order = new ElnoZa.FlatButton[] { btnCancel, btnNext, btnBack };
        foreach (ElnoZa.FlatButton b in order)
        {
            if (!b.Visible) continue;
            left -= b.Width;
            b.Left = left;
            left -= ElnoZa.Ui.Px(10f);
        }
        // Repainted because their text may have changed.
        btnCancel.Invalidate();
        btnNext.Invalidate();

        // Enter triggers Next on every page.
        AcceptButton = btnNext;
        if (btnNext.Visible) btnNext.Focus();
    }

    private Panel current;

    /// <summary>
    /// Options → Install goes through Validate. When third-party antivirus products are reported,
    /// it also goes through a notice that must be answered Yes; any other answer closes setup with
    /// ExitCode 1. Fail → Try again returns to Options with the earlier choices kept.
    /// </summary>
    private void OnNext()
    {
        if (current == pWelcome) { ShowPage(pOptions); return; }
        if (current == pOptions)
        {
            if (!Validate()) return;
            List<string> antivirusNames = GartelixSetup.ThirdPartyAntivirusProducts();
            if (antivirusNames.Count > 0)
            {
                using (SecurityNoticeForm notice = new SecurityNoticeForm(String.Join(", ", antivirusNames.ToArray())))
                {
                    if (notice.ShowDialog(this) != DialogResult.Yes)
                    {
                        ExitCode = 1;
                        Close();
                        return;
                    }
                }
            }
            StartInstall();
            return;
        }
        if (current == pFinish)
        {
            // The app starts only when the box is checked; ExitCode becomes 0 either way.
            if (chkOpen.Checked) LaunchApp();
            ExitCode = 0;
            Close();
            return;
        }
        if (current == pFail) { ShowPage(pOptions); return; }
    }

    private void OnBack()
    {
        if (current == pOptions) ShowPage(pWelcome);
    }

    /// <summary>
    /// On the fail page the button reads Close and closes at once. Elsewhere it asks first, with No
    /// as the default answer.
    /// </summary>
    private void OnCancel()
    {
        if (current == pFail) { Close(); return; }
        if (MessageBox.Show(this, "Cancel the installation of GARTELIX MAKER?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            Close();
    }

    /// <summary>
    /// While installing, every close is refused, whether from Alt+F4 or a Close call, unless a
    /// preview page was requested.
    /// </summary>
    private void OnClosingForm(object sender, FormClosingEventArgs e)
    {
        if (installing && previewPage < 0)
        {
            e.Cancel = true;
            MessageBox.Show(this, "Please wait until Setup has finished.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ---------------------------------------------------------------- helpers

    private static TextBox LockedBox(string text)
    {
        // Grey read-only box with no tab stop and a default cursor, for values that are shown but
        // not typed.
        return new TextBox { ReadOnly = true, TabStop = false, Font = ElnoZa.Ui.F(11f), BackColor = Color.FromArgb(236, 239, 243), ForeColor = Color.Black, Cursor = Cursors.Default, Text = text };
    }

    /// <summary>
    /// Checks folder and port and copies them into installDir and port only when both pass.
    /// Otherwise the first error is shown and nothing is stored. Example: D:\Apps fails the
    /// final-folder-name check, and \\server\x fails the drive check because its second character
    /// is not ':'.
    /// </summary>
    private bool Validate()
    {
        // Trailing backslashes are trimmed so GetFileName returns the last folder name. A bare
        // root like C:\ becomes C: and fails the length check.
        string dir = txtDir.Text.Trim().TrimEnd(new char[] { '\\' });
        string err = null;
        if (dir.Length < 3 || !char.IsLetter(dir[0]) || dir[1] != ':' || dir[2] != '\\')
            err = "Enter a full folder path, for example " + GartelixSetup.DefaultInstallDir() + ".";
        else if (!String.Equals(Path.GetFileName(dir), "UNICBTC", StringComparison.OrdinalIgnoreCase))
            err = "The install folder must end in UNICBTC. Choose its parent folder with Browse.";
        else if (dir.IndexOfAny(new char[] { '"', '%', '&', '|', '<', '>', '^', '*', '?' }) >= 0)
            err = "The install folder contains a character Windows does not allow in a folder name.";
        // Port 80 is checked only when the folder passed, so only one message is ever shown.
        int newPort = (int)numPort.Value;
        if (err == null && newPort == 80) err = "Port 80 is not used by GARTELIX MAKER. Choose another port, for example 8800.";
        if (err != null)
        {
            MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        installDir = dir; port = newPort;
        return true;
    }

    /// <summary>
    /// Resets all per-run state so Try again starts clean, then shows the Install page and runs
    /// InstallThread in the background. installing stays true until Finished.
    /// </summary>
    private void StartInstall()
    {
        installing = true;
        failMessage = "";
        errLines.Length = 0;
        warnings.Clear();
        results.Clear();
        log.Text = "";
        // Setting the items again clears step states left by a failed run.
        steps.SetItems(StageNames);
        bar.Value = 0f;
        bar.Indeterminate = false;
        ShowPage(pInstall);
        // Removes the title-bar buttons for the run; Finished restores them.
        ControlBox = false;

        Thread th = new Thread(InstallThread);
        th.IsBackground = true;
        th.Start();
    }

    // invoked on the UI thread
    private void Ui(MethodInvoker m)
    {
        // BeginInvoke queues the delegate without waiting, so worker threads never block on the
        // UI. Calls after disposal, or ones that throw, are dropped.
        try { if (!IsDisposed) BeginInvoke(m); } catch { }
    }

    /// <summary>
    /// A negative pct or stage, or a null status, leaves that part unchanged. For stage 2 of 8 the
    /// steps become done, done, running, then five pending (states 2, 2, 1, 0…).
    /// </summary>
    private void SetProgress(float pct, int stage, string status)
    {
        Ui(delegate {
            if (pct >= 0) { bar.Value = pct; lblPercent.Text = ((int)pct) + " %"; }
            if (stage >= 0)
            {
                for (int i = 0; i < StageNames.Length; i++)
                    steps.Set(i, i < stage ? 2 : (i == stage ? 1 : 0));
            }
            if (status != null) lblStatus.Text = status;
        });
    }

    private void AddLog(string line)
    {
        Ui(delegate { log.AppendText(line + "\r\n"); });
    }

    /// <summary>
    /// Runs on the install thread: unpacks the package, runs the script and waits for it, then
    /// passes the exit code to Finished on the UI thread. Any exception becomes failMessage with
    /// code 1, so Finished is still queued.
    /// </summary>
    private void InstallThread()
    {
        int code = 1;
        // The guard starts before unpacking, so the app is closed before any file is touched.
        StartAppGuard();
        try
        {
            SetProgress(1, 0, "Unpacking the installation files...");
            string self = Assembly.GetExecutingAssembly().Location;
            // The package is unpacked until one run of this window completes it. After that, "Try
            // again" uses the same tempDir again, and Cleanup deletes it when the form closes.
            if (!unpacked)
            {
                // A new folder named with 8 random hex characters per window. It is reused on a
                // retry after a failed unpack.
                if (tempDir == null) tempDir = Path.Combine(Path.GetTempPath(), "GARTELIX_Setup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tempDir);
                int lastPct = -1;
                int n = GartelixSetup.Extract(self, tempDir, delegate(double f) {
                    // Extraction fills the bar from 1 % to 10 % as 1 + (int)(f*9): f=0.5 gives 5
                    // and f=1 gives 10. SetProgress is called only when that integer changes.
                    int pct = 1 + (int)(f * 9);
                    if (pct != lastPct) { lastPct = pct; SetProgress(pct, -1, null); }
                });
                unpacked = true;
                AddLog("[OK] " + n + " installation files unpacked");
            }
            string ps = Path.Combine(tempDir, "Install-GARTELIX.ps1");
            // Checked on every run, including retries that skip unpacking.
            if (!File.Exists(ps)) throw new Exception("Install-GARTELIX.ps1 is missing from the installer.");

            StringBuilder a = new StringBuilder();
            // All paths and passed-on arguments go through GartelixSetup.Quote so that spaces in them
            // survive the PowerShell command line.
            a.Append("-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File ").Append(GartelixSetup.Quote(ps));
            // -Gui and -NoPause are always passed, -NoAutoStart only when the checkbox is cleared.
            // passThrough arguments come last, in their original order.
            a.Append(" -Gui -NoPause -InstallDir ").Append(GartelixSetup.Quote(installDir));
            a.Append(" -HttpPort ").Append(port);
            if (!chkAuto.Checked) a.Append(" -NoAutoStart");
            foreach (string p in passThrough) a.Append(' ').Append(GartelixSetup.Quote(p));

            AddLog("powershell " + a.ToString());
            ProcessStartInfo psi = new ProcessStartInfo(GartelixSetup.PowerShellExe(), a.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // Both streams are redirected and read through events, so a full pipe cannot stall the
            // script while this thread waits.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = tempDir;

            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data != null) OnScriptLine(e.Data);
                };
                proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data == null) return;
                    // Stderr text stops being collected once the buffer has reached 4000
                    // characters, but every line still goes to the log.
                    lock (errLines) { if (errLines.Length < 4000) errLines.AppendLine(e.Data); }
                    AddLog("! " + e.Data);
                };
                proc.Start();
                // Asynchronous reading must start after Start and before waiting, or output could
                // fill the pipe.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                proc.WaitForExit();
                proc.WaitForExit();          // make sure async reads are flushed
                code = proc.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // Failures in unpacking, a missing script or starting PowerShell land here. The guard
            // still stops, because Finished is queued below.
            failMessage = ex.Message;
            code = 1;
        }
        // Finished reads code and failMessage on the UI thread once the script has exited.
        Ui(delegate { Finished(code); });
    }

    private void OnScriptLine(string line)
    {
        if (!line.StartsWith("@@"))
        {
            if (line.Trim() != "") AddLog(line);
            return;
        }
        int pipe = line.IndexOf('|');
        // With no pipe, everything after @@ is the tag and param is empty.
        string tag = pipe > 0 ? line.Substring(2, pipe - 2) : line.Substring(2);
        // A literal backslash-n in param becomes a line break, so one line can carry multi-line
        // text.
        string param = pipe > 0 ? line.Substring(pipe + 1).Replace("\\n", "\r\n") : "";
        switch (tag)
        {
            case "STEP":
                SetProgress(-1, -1, param);
                AddLog("==> " + param);
                break;
            case "PROGRESS":
                {
                    string[] a = param.Split('|');
                    float pct; int st;
                    // The percent is parsed with the invariant culture, so 42.5 reads the same
                    // where commas mark decimals. A malformed line is ignored.
                    if (a.Length >= 2 && float.TryParse(a[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pct)
                        && int.TryParse(a[1], out st))
                        SetProgress(pct, st, null);
                }
                break;
            case "OK": AddLog("    [OK] " + param); break;
            case "INFO": AddLog("    " + param); break;
            case "WARN":
                AddLog("    [!] " + param);
                lock (warnings) { warnings.Add(param); }
                break;
            // A later FAIL line replaces an earlier one, so Finished shows only the last.
            case "FAIL": failMessage = param; AddLog("FAILED: " + param); break;
            case "RESULT":
                // Splits at the first '=': "@@RESULT|port=8801" adds 8801 under port. Lines
                // without '=', or with an empty key, are dropped.
                int eq = param.IndexOf('=');
                if (eq > 0)
                {
                    string k = param.Substring(0, eq);
                    string v = param.Substring(eq + 1);
                    lock (results)
                    {
                        if (!results.ContainsKey(k)) results[k] = new List<string>();
                        results[k].Add(v);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Runs on the UI thread. Success needs both exit code 0 and no FAIL message. Anything else
    /// shows the fail page, with the reason taken from the FAIL text, then stderr, then the exit
    /// code.
    /// </summary>
    private void Finished(int code)
    {
        installing = false;
        // The guard stops before either page appears, so the app can be started from the Finish
        // page.
        StopAppGuard();
        ControlBox = true;
        if (code == 0 && failMessage == "")
        {
            bar.Value = 100f;
            lblPercent.Text = "100 %";
            for (int i = 0; i < StageNames.Length; i++) steps.Set(i, 2);
            lblStatus.Text = "Finished.";
            FillFinishInfo();
            // This sleeps on the UI thread, so the bar is painted at 100 % first.
            Refresh();
            Thread.Sleep(350);       // let the bar show 100%
            ShowPage(pFinish);
            ExitCode = 0;
        }
        else
        {
            string msg = failMessage;
            if (msg == "") msg = errLines.ToString().Trim();
            if (msg == "") msg = "The installation script stopped with exit code " + code + ".";
            // mark the stage that was running as failed
            for (int i = 0; i < StageNames.Length; i++)
                if (steps.State[i] == 1) steps.Set(i, 3);
            string logFile = Path.Combine(Path.GetTempPath(), "GARTELIX_Install.log");
            // A message containing any of three PHP start-up phrases, compared case-insensitively,
            // gets security-software advice instead of the raw text. All other failures show the
            // message followed by general advice.
            bool phpIssue = msg.IndexOf("PHP does not start", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("PHP executable was not copied", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("PHP cannot start", StringComparison.OrdinalIgnoreCase) >= 0;
            if (phpIssue)
                failText.Text = "An antivirus or your PC security may have stopped the installation.\r\n\r\nHow to fix this:\r\n - If you have verified this installer, check your security software's Protection History and use its allow or restore option for the trusted Setup file.\r\n - Make sure there are at least 2 GB free on the PC drive.\r\n - Change the parent folder with Browse during setup; the installation folder will end in UNICBTC (for example C:\\UNICBTC).\r\n - If the issue persists, contact the Developer.\r\n\r\nThe full log is in: " + logFile;
            else
                failText.Text = msg + "\r\n\r\nHow to fix this:\r\n - Close other programs that may use the GARTELIX folder and try again.\r\n - Make sure there are at least 2 GB free on the PC drive.\r\n - Choose a parent folder with Browse; the final folder name is UNICBTC.\r\n - If the issue persists, contact the Developer.\r\n\r\nThe full log is in: " + logFile;
            ShowPage(pFail);
            ExitCode = 1;
        }
    }

    private void LaunchApp()
    {
        // Started through explorer.exe with the exe path quoted. Nothing happens if the file is
        // absent.
        string exe = Path.Combine(installDir, "tools\\MeltaTec.exe");
        try
        {
            if (File.Exists(exe)) Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + exe + "\"");
        }
        catch { }
    }

    private void Cleanup()
    {
        // Deletes the unpacked package recursively; failures are ignored.
        if (tempDir != null) { try { Directory.Delete(tempDir, true); } catch { } }
    }

    /// <summary>Developer screenshot help: -PreviewPage N shows a page without installing.</summary>
    private void Preview(int page)
    {
        // Pages are 1 Options, 2 Install with progress shown part way, 3 Finish filled from fixed
        // results and 4 Fail. Any other value leaves the Welcome page.
        if (page == 1) { ShowPage(pOptions); return; }
        if (page == 2)
        {
            ShowPage(pInstall);
            bar.Value = 58f; lblPercent.Text = "58 %";
            lblStatus.Text = "Installing GARTELIX MAKER into " + installDir + @"\www\gartelix";
            for (int i = 0; i < StageNames.Length; i++) steps.Set(i, i < 2 ? 2 : (i == 2 ? 1 : 0));
            installing = true;
            return;
        }
        if (page == 3)
        {
            results["port"] = new List<string>(new string[] { "8800" });
            results["ip"] = new List<string>(new string[] { "192.168.1.10" });
            results["newdb"] = new List<string>(new string[] { "1" });
            results["dir"] = new List<string>(new string[] { installDir });
            FillFinishInfo();
            ShowPage(pFinish);
            return;
        }
        if (page == 4)
        {
            failText.Text = "Port 80 cannot be used.\r\n\r\nTips:\r\n - Close other programs that may use the GARTELIX folder and try again.";
            ShowPage(pFail);
        }
    }
}
