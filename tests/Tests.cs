/*
 * Tests MeltaTec's setup extractor, its install-folder and quoting helpers, the App server-script
 * wrapper, and the ToolForm, MainForm and SetupForm windows. Make creates a fresh temp folder for
 * each test, and Drop kills any process whose command line holds "serve <folder>" before deleting
 * the folder. Tests point App's static paths at that folder through Run and write a server.ini
 * through Install. They reach private members by reflection with Field, Set and Call. UI tests
 * turn the message loop with Pump and click modal dialogs with Answer's timer. App statics and
 * environment variables carry over between tests, so each test sets the ones it needs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using NUnit.Framework;
using MeltaTec;

// Each test works in its own temp folder; the server tests drive stubs/powershell.exe.
public class Tests
{
    /// <summary>
    /// Per-test temp folder; every file a test writes lives under it.
    /// </summary>
    string dir;

    /// <summary>
    /// A GUID in "N" form (32 hex digits, no dashes) keeps each run's folder name unique.
    /// </summary>
    [SetUp] public void Make() { dir = Path.Combine(Path.GetTempPath(), "gxt" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); }
    /// <summary>
    /// pkill -f matches the full command line, so it ends any server started for this folder before
    /// the delete; delete errors are swallowed so teardown never fails a test.
    /// </summary>
    [TearDown] public void Drop() { Process.Start("pkill", "-f \"serve " + dir + "\"").WaitForExit(); try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Builds the byte layout Extract reads: 40 zero bytes, an int entry count of 1, the name as a
    /// length-prefixed string, a long data length, the data, then a long 40 (the size of the
    /// lead-in) and the 8-byte ASCII marker. For "a.txt" with 5 bytes and an 8-character marker:
    /// 40+4+6+8+5+8+8 = 79 bytes.
    /// </summary>
    static byte[] Payload(string name, byte[] data, string magic)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(new byte[40]);
        w.Write(1); w.Write(name); w.Write((long)data.Length); w.Write(data);
        w.Write(40L); w.Write(Encoding.ASCII.GetBytes(magic));
        return ms.ToArray();
    }

    /// <summary>
    /// Writes the bytes as s.exe and extracts into out with an empty callback. It returns a.txt's
    /// text on success or the exception message on failure, so one string covers both outcomes.
    /// </summary>
    string Extract(byte[] file)
    {
        string f = Path.Combine(dir, "s.exe"), o = Path.Combine(dir, "out");
        File.WriteAllBytes(f, file);
        Directory.CreateDirectory(o);
        try { GartelixSetup.Extract(f, o, delegate { }); return File.ReadAllText(Path.Combine(o, "a.txt")); }
        catch (Exception e) { return e.Message; }
    }

    [Test] public void ExtractReadsPayloadAndRejectsDamage()
    {
        byte[] good = Payload("a.txt", Encoding.ASCII.GetBytes("hello"), "CBTSFX01");
        Assert.AreEqual("hello", Extract(good));
        // A different marker means the file is not recognised at all.
        StringAssert.Contains("no installation data", Extract(Payload("a.txt", new byte[5], "CBTSFX02")));
        // An entry name that climbs out of the target folder with "../" is reported as damage.
        StringAssert.Contains("damaged", Extract(Payload("../a.txt", new byte[5], "CBTSFX01")));
        byte[] cut = Payload("a.txt", new byte[5000], "CBTSFX01");
        // Moves the last 16 bytes (the trailing long and the marker) to offset 100 and cuts the
        // file to 116 bytes. The trailer stays intact, but data starts at 40+4+6+8 = 58, so only
        // 58 of the declared 5000 bytes remain.
        Array.Copy(cut, cut.Length - 16, cut, 100, 16);
        Array.Resize(ref cut, 116);
        // The data is all zero bytes, so any NUL in the result would mean a truncated entry was
        // written out as if it were whole.
        Assert.That(Extract(cut), Does.Not.Contain("\0"));
    }

    [Test] public void NormalizeInstallDirAndQuote()
    {
        // A folder without the UNICBTC leaf gets it appended.
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), GartelixSetup.NormalizeInstallDir(dir));
        // Surrounding spaces are trimmed, and a path that already ends in UNICBTC is not extended
        // again.
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), GartelixSetup.NormalizeInstallDir(" " + Path.Combine(dir, "unicbtc").Replace("unicbtc", "UNICBTC") + " "));
        Assert.AreEqual("plain", GartelixSetup.Quote("plain"));
        // A space forces quoting, and an embedded double quote is dropped rather than escaped.
        Assert.AreEqual("\"a b\"", GartelixSetup.Quote("a \"b"));
        Assert.AreEqual("\"\"", GartelixSetup.Quote(""));
    }

    /// <summary>
    /// Points App's static folders and script path at the temp folder, then returns the script's
    /// exit code for the action, passing 30000 as the timeout.
    /// </summary>
    int Run(string action)
    {
        App.ToolsDir = Path.Combine(dir, "tools");
        App.RootDir = dir;
        App.ServerScript = Path.Combine(App.ToolsDir, "GARTELIX-Server.ps1");
        return App.RunServerScript(action, 30000);
    }

    /// <summary>
    /// server.ini mixes in a line with an empty key, a spaced "http_port = " line and a later
    /// conflicting http_port=1. The tests expect App.Port to yield the given port despite these.
    /// </summary>
    void Install(string port)
    {
        Directory.CreateDirectory(Path.Combine(dir, "tools"));
        File.WriteAllText(Path.Combine(dir, "tools", "GARTELIX-Server.ps1"), "");
        File.WriteAllText(Path.Combine(dir, "tools", "server.ini"), "=x\r\nhttp_port_preferred=" + port + "\r\nhttp_port = " + port + "\r\nhttp_port=1\r\n");
    }

    [Test] public void ServerStartsAnswersHealthAndStops()
    {
        Install("8871");
        Assert.AreEqual(0, Run("start"));
        Assert.AreEqual("8871", App.Port());
        Assert.AreEqual("http://127.0.0.1:8871/", App.BaseUrl());
        Assert.AreEqual(new[] { "Administration", "http://127.0.0.1:8871/gartelix/admin/" }, App.Addresses()[0]);
        StringAssert.DoesNotStartWith("state=", App.StatusText());
        // A WebException is ignored; only the fact that the request was made is checked afterwards
        // through ActiveCandidates.
        try { new WebClient().DownloadString(App.BaseUrl() + "gartelix/student/"); } catch (WebException) { }
        Assert.AreEqual(1, App.ActiveCandidates());
        Assert.AreEqual(0, Run("restart"));
        Assert.AreEqual(0, Run("stop"));
        // After stop, ActiveCandidates reports -1 rather than 0.
        Assert.AreEqual(-1, App.ActiveCandidates());
        StringAssert.Contains("state=stopped", File.ReadAllText(Path.Combine(dir, "tools", "server-status.txt")));
    }

    [Test] public void QuietServerExitsWithScriptCodeAndSetupGateStopsEveryMode()
    {
        Install("8875");
        // Copies every test-directory file starting with M into tools, so MeltaTec.exe runs from
        // the installed layout.
        foreach (string f in Directory.GetFiles(TestContext.CurrentContext.TestDirectory, "M*")) File.Copy(f, Path.Combine(dir, "tools", Path.GetFileName(f)));
        Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "tools", "MeltaTec.exe") + "\" server -quiet") { UseShellExecute = false });
        p.WaitForExit();
        Assert.AreEqual(0, p.ExitCode);
        Assert.AreEqual(0, Run("stop"));
        SetupForm s = new SetupForm(new string[0]);
        // With SetupForm's guard running, invoking Main in admin mode must return 0 without
        // setting App.Front; the finally block stops the guard so later tests are not held back by
        // it.
        Call(s, "StartAppGuard");
        // Cleared first so the IsNull check below reflects only what Main did.
        App.Front = null;
        try { Assert.AreEqual(0, typeof(App).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { new[] { "admin" } })); }
        finally { Call(s, "StopAppGuard"); s.Dispose(); }
        Assert.IsNull(App.Front);
    }

    [Test] public void PortFallsBackAndBusyPortFails()
    {
        // A port of 0 falls back to 8800.
        Install("0");
        Run("status");
        Assert.AreEqual("8800", App.Port());
        Install("8872");
        Assert.AreEqual(0, Run("start"));
        string other = Path.Combine(dir, "b");
        Directory.CreateDirectory(Path.Combine(other, "tools"));
        File.WriteAllText(Path.Combine(other, "tools", "server.ini"), "http_port=8872\r\n");
        // A second folder configured for the same port 8872 is run directly through powershell.exe
        // with -Quiet, while the first server still holds that port.
        ProcessStartInfo si = new ProcessStartInfo("powershell.exe", "-File " + Path.Combine(other, "tools", "GARTELIX-Server.ps1") + " start -Quiet");
        si.UseShellExecute = false;
        si.WorkingDirectory = Path.Combine(other, "tools");
        Process p = Process.Start(si);
        p.WaitForExit();
        Assert.AreNotEqual(0, p.ExitCode);
    }

    /// <summary>
    /// Creates and shows the form for a mode, then pumps until its private btns panel holds a
    /// control. That limits waiting to about 30 s, so callers read the form only after its buttons
    /// exist.
    /// </summary>
    static ToolForm Open(string mode)
    {
        ToolForm f = (ToolForm)ToolForm.Create(mode);
        f.Show();
        Pump(() => ((FlowLayoutPanel)Field(f, "btns")).Controls.Count > 0);
        return f;
    }
    static string Head(ToolForm f) { return ((Label)Field(f, "head")).Text; }

    [Test] public void SettingsSaveWritesIniAndRefusesPort80()
    {
        Install("8806");
        Run("stop");
        ToolForm f = Open("settings");
        string ini = Path.Combine(dir, "tools", "server.ini"), before = File.ReadAllText(ini);
        ((NumericUpDown)Field(f, "num")).Value = 80;
        // Port 80 is refused with a message box, and the ini must stay byte-for-byte unchanged.
        StringAssert.StartsWith("Port 80 is not used", Answer("OK", () => Btn(f, "Save").PerformClick()));
        Assert.AreEqual(before, File.ReadAllText(ini));
        ((NumericUpDown)Field(f, "num")).Value = 8807;
        ((CheckBox)Field(f, "lan")).Checked = false;
        Btn(f, "Save").PerformClick();
        // Saving rewrites both port keys in place, normalising "http_port = " to "http_port=". It
        // keeps the empty-key line and the later http_port=1, and appends lan=0 for the cleared
        // checkbox.
        Assert.AreEqual("=x\r\nhttp_port_preferred=8807\r\nhttp_port=8807\r\nhttp_port=1\r\nlan=0\r\n", File.ReadAllText(ini));
        Assert.AreEqual("Settings saved", Head(f));
        Assert.IsNotNull(Btn(f, "Restart now"));
        f.Dispose();
    }

    [Test] public void TaskModesReportTheirResult()
    {
        Install("8874");
        Run("stop");
        string log = Path.Combine(dir, "browser.log");
        // URLs the forms open are read back from this file as lines by the asserts below.
        Environment.SetEnvironmentVariable("GARTELIX_BROWSER_LOG", log);
        // The server was stopped just before, yet info reports it running.
        ToolForm f = Open("info");
        Assert.AreEqual("The GARTELIX server is running", Head(f));
        Btn(f, "Copy").PerformClick();
        Assert.AreEqual("http://127.0.0.1:8874/gartelix/admin/", Clipboard.GetText());
        Assert.AreEqual("The GARTELIX server was restarted", Head(Open("restart")));
        Assert.AreEqual("The GARTELIX server has been stopped", Head(Open("stop")));
        string path = Environment.GetEnvironmentVariable("PATH");
        // With PATH cut down to /usr/bin:/bin, stop reports failure; finally restores PATH for the
        // rest of the test.
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        try { Assert.AreEqual("The GARTELIX server could not be stopped", Head(Open("stop"))); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.AreEqual(-1, App.ActiveCandidates());
        Assert.AreEqual("Repaired - the GARTELIX server is running", Head(Open("repair")));
        Open("browser"); Open("student");
        // Browser launches finish asynchronously, so the test waits until both URLs are logged;
        // their order is not checked.
        Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        CollectionAssert.AreEquivalent(new[] { "http://127.0.0.1:8874/gartelix/admin/", "http://127.0.0.1:8874/gartelix/" }, File.ReadAllLines(log));
        Run("stop");
        // Holding 8874 on loopback makes start fail; the failed form then offers Repair and Open
        // logs.
        var busy = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 8874);
        busy.Start();
        f = Open("start");
        busy.Stop();
        Assert.AreEqual("The GARTELIX server could not be started", Head(f));
        Assert.IsNotNull(Btn(f, "Repair")); Assert.IsNotNull(Btn(f, "Open logs"));
        // With the script file gone, info reports the script as missing.
        File.Delete(App.ServerScript);
        Assert.AreEqual("The GARTELIX server script was not found", Head(Open("info")));
    }

    [Test] public void AdminStartsServerOpensAppAndTriesAgain()
    {
        string log = Path.Combine(dir, "browser.log");
        Environment.SetEnvironmentVariable("GARTELIX_BROWSER_LOG", log);
        Run("stop");
        MainForm f = new MainForm();
        f.Show();
        // The buttons panel turns visible once the form has finished its first check, which finds
        // no script because Install has not run yet.
        Pump(() => ((Control)Field(f, "buttons")).Visible);
        Assert.AreEqual("The GARTELIX server script was not found.", ((Label)Field(f, "status")).Text);
        Install("8875");
        // After Install, Try again starts the server, logs exactly one admin URL and disposes the
        // form.
        Btn(f, "Try again").PerformClick();
        Pump(() => f.IsDisposed && File.Exists(log));
        Assert.IsTrue(f.IsDisposed);
        Assert.AreEqual("http://127.0.0.1:8875/gartelix/admin/\n", File.ReadAllText(log));
        Assert.AreEqual(0, App.ActiveCandidates());
    }

    [Test] public void CloseDialogKeepsCancelsOrStopsTheServer()
    {
        Install("8876");
        Run("start");
        MainForm f = new MainForm();
        // started=true makes OnClosing treat the server as started by this form, and closingAsked
        // is reset before each attempt so the question is asked again.
        Set(f, "started", true);
        Func<string[], bool> close = answers => {
            Set(f, "closingAsked", false);
            var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // Call picks the OnClosing overload by the runtime types of the sender and event
            // arguments; e.Cancel tells whether closing was stopped.
            Answer(answers, () => Call(f, "OnClosing", f, e));
            return e.Cancel;
        };
        try { new WebClient().DownloadString(App.BaseUrl() + "gartelix/student/"); } catch (WebException) { }
        // Choosing stop, then No, then Cancel leaves the form open and the server untouched.
        Assert.IsTrue(close(new[] { "Close and stop server", "No", "Cancel" }));
        Assert.AreEqual(1, App.ActiveCandidates());
        Assert.IsFalse(close(new[] { "Close - keep server running" }));
        Assert.AreEqual(1, App.ActiveCandidates());
        // Stop confirmed with Yes lets the form close and brings ActiveCandidates to -1.
        Assert.IsFalse(close(new[] { "Close and stop server", "Yes" }));
        Assert.AreEqual(-1, App.ActiveCandidates());
        f.Dispose();
    }

    /// <summary>
    /// Creates &lt;dir&gt;/UNICBTC/data, points App's root and tools at it, and sends desktop
    /// output to &lt;dir&gt;/desk through GARTELIX_DESKTOP.
    /// </summary>
    string Root()
    {
        string root = Path.Combine(dir, "UNICBTC");
        Directory.CreateDirectory(Path.Combine(root, "data"));
        App.RootDir = root; App.ToolsDir = Path.Combine(root, "tools");
        Environment.SetEnvironmentVariable("GARTELIX_DESKTOP", Path.Combine(dir, "desk"));
        return root;
    }

    [Test] public void UninstallAsksThenRemovesTheRootFromACopy()
    {
        string root = Root();
        Directory.CreateDirectory(App.ToolsDir);
        File.WriteAllText(Path.Combine(App.ToolsDir, "Install-GARTELIX.ps1"), "");
        foreach (string d in Directory.GetFiles(TestContext.CurrentContext.TestDirectory, "M*.dll")) File.Copy(d, Path.Combine(App.ToolsDir, Path.GetFileName(d)));
        ToolForm f = Open("uninstall");
        Button go = Btn(f, "Uninstall");
        // Uninstall stays disabled until every checkbox in the area panel is ticked.
        Assert.IsFalse(go.Enabled);
        foreach (Control c in ((Control)Field(f, "area")).Controls) if (c is CheckBox) ((CheckBox)c).Checked = true;
        go.PerformClick();
        Pump(() => !Directory.Exists(root));
        // Ends any leftover uninstall-run process for this root once the folder is gone.
        Process.Start("pkill", "-f \"uninstall-run " + root + "\"").WaitForExit();
        Assert.IsTrue(f.IsDisposed);
        Assert.IsFalse(Directory.Exists(root));
        // Only the root is removed; the desktop folder named by GARTELIX_DESKTOP survives.
        Assert.IsTrue(Directory.Exists(Path.Combine(dir, "desk")));
    }

    [Test] public void UninstallRunReportsMissingScriptThenRemovesRoot()
    {
        // The script is looked up in the test directory; it is absent on the first run and then
        // created empty, and finally deletes it so later tests do not see it.
        string root = Root(), script = Path.Combine(TestContext.CurrentContext.TestDirectory, "Install-GARTELIX.ps1");
        ToolForm f = Open("uninstall-run");
        Assert.AreEqual("GARTELIX MAKER could not be removed", Head(f));
        Assert.IsTrue(Directory.Exists(root));
        File.WriteAllText(script, "");
        try
        {
            f = Open("uninstall-run");
            Assert.AreEqual("GARTELIX MAKER has been removed", Head(f));
            Assert.IsFalse(Directory.Exists(root));
        }
        finally { File.Delete(script); }
    }

    /// <summary>
    /// Reads a private instance field by name; a wrong name makes GetField return null, so GetValue
    /// then throws NullReferenceException.
    /// </summary>
    static object Field(object o, string n) { return o.GetType().GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o); }
    /// <summary>
    /// Picks the private method by the runtime types of the arguments, so a null argument cannot be
    /// passed, and boxed ints match int parameters.
    /// </summary>
    static object Call(object o, string n, params object[] a) { return o.GetType().GetMethod(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Array.ConvertAll(a, x => x.GetType()), null).Invoke(o, a); }

    [Test] public void SetupArgsAndScriptLines()
    {
        // The prefixes --, / and - are all accepted, and so is the lower-case name; the unknown -x
        // is ignored.
        SetupForm f = new SetupForm(new[] { "--HttpPort", "80", "/httpsport", "9443", "-InstallDir", dir, "-NoAutoStart", "-x" });
        // HTTP port 80 is replaced by 8800 rather than kept.
        Assert.AreEqual(8800, Field(f, "port"));
        Assert.AreEqual(9443, Field(f, "securePort"));
        Assert.AreEqual(false, Field(f, "autoStart"));
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), Field(f, "installDir"));
        Call(f, "OnScriptLine", "@@RESULT|port=8811");
        Call(f, "OnScriptLine", "@@RESULT|port=8812");
        Call(f, "OnScriptLine", "@@RESULT|ip=");
        Call(f, "OnScriptLine", "@@FAIL|disk\\nfull");
        // First returns the earliest value for a key, so 8811 wins over 8812. An empty value (ip=)
        // falls back to the given default.
        Assert.AreEqual("8811", Call(f, "First", "port", "0"));
        Assert.AreEqual("1.2.3.4", Call(f, "First", "ip", "1.2.3.4"));
        // The literal backslash-n in a FAIL line becomes CRLF.
        Assert.AreEqual("disk\r\nfull", Field(f, "failMessage"));
        f.Dispose();
    }

    static void Set(object o, string n, object v) { o.GetType().GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(o, v); }
    /// <summary>
    /// Runs up to 600 rounds of DoEvents plus a 50 ms sleep, about 30 s in all. On timeout it
    /// returns silently, leaving the caller's asserts to fail.
    /// </summary>
    static void Pump(Func<bool> done) { for (int i = 0; i < 600 && !done(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); } }

    /// <summary>
    /// Walks nested containers depth-first, yielding a parent's buttons before those of later
    /// siblings.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Button> Buttons(Control c)
    {
        foreach (Control x in c.Controls) { if (x is Button) yield return (Button)x; foreach (Button b in Buttons(x)) yield return b; }
    }
    /// <summary>
    /// Returns the first button whose text matches exactly, or null.
    /// </summary>
    static Button Btn(Control c, string text) { foreach (Button b in Buttons(c)) if (b.Text == text) return b; return null; }

    // While `act` runs, presses each caption in turn in the modal window that shows it (a program
    // dialog or Mono's MessageBoxForm) and returns the message box texts seen.
    static string Answer(string answer, Action act) { return Answer(new[] { answer }, act); }
    static string Answer(string[] answers, Action act)
    {
        // Stays null when no message box appeared, which lets callers assert that none was shown.
        string seen = null;
        int k = 0;
        // A Windows Forms timer ticks on the UI thread, so it also fires inside the nested loop of
        // a modal dialog that act opens.
        var t = new Timer { Interval = 100 };
        t.Tick += delegate {
            foreach (Form f in Application.OpenForms)
                if (f.Modal && k < answers.Length && Btn(f, answers[k]) != null)
                {
                    // Only Mono's message box contributes text; program dialogs are clicked
                    // without adding to the result.
                    if (f.GetType().Name == "MessageBoxForm") seen += (string)Field(f, "msgbox_text");
                    // BeginInvoke defers the click until the tick handler returns. The return then
                    // limits each tick to one click, so dialogs opened by the click are answered
                    // on later ticks.
                    f.BeginInvoke((MethodInvoker)Btn(f, answers[k++]).PerformClick);
                    return;
                }
        };
        t.Start(); act(); t.Stop();
        return seen;
    }

    [Test] public void SetupValidateNamesTheFirstError()
    {
        SetupForm f = new SetupForm(new[] { "-InstallDir", dir });
        Func<string, string, string> check = (folder, http) => {
            ((TextBox)Field(f, "txtDir")).Text = folder; ((TextBox)Field(f, "txtPort")).Text = http;
            return Answer("OK", () => Assert.IsFalse((bool)Call(f, "Validate")));
        };
        // Each check sets both fields and returns the message box text; the asserts follow the
        // order in which Validate reports errors.
        StringAssert.StartsWith("Enter a full folder path", check("UNICBTC", "8800"));
        StringAssert.StartsWith("The install folder must end in UNICBTC", check(dir, "8800"));
        StringAssert.Contains("character", check("/a%b/UNICBTC", "8800"));
        StringAssert.StartsWith("Enter a Server Port", check("/x/UNICBTC", "70000"));
        StringAssert.StartsWith("Port 80 is reserved", check("/x/UNICBTC", "80"));
        // 8843 equals the secure port, which no argument set here.
        StringAssert.StartsWith("Server Port and Secure Port", check("/x/UNICBTC", "8843"));
        // A failed Validate leaves installDir as the constructor set it.
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), Field(f, "installDir"));
        ((TextBox)Field(f, "txtDir")).Text = "/x/UNICBTC"; ((TextBox)Field(f, "txtPort")).Text = "8801";
        Assert.IsTrue((bool)Call(f, "Validate"));
        Assert.AreEqual("/x/UNICBTC", Field(f, "installDir"));
        Assert.AreEqual(8801, Field(f, "port"));
        f.Dispose();
    }

    [Test] public void SetupFinishedPrefersFailLineThenErrorsThenExitCode()
    {
        SetupForm f = new SetupForm(new[] { "-InstallDir", dir });
        // Exit code 0 with no FAIL line shows the finish page.
        Call(f, "Finished", 0);
        Assert.AreSame(Field(f, "pFinish"), Field(f, "current"));
        Assert.AreEqual(0, f.ExitCode);
        Call(f, "Finished", 3);
        Assert.AreSame(Field(f, "pFail"), Field(f, "current"));
        // A nonzero script code becomes ExitCode 1, and the failure text names the script's own
        // code.
        Assert.AreEqual(1, f.ExitCode);
        StringAssert.StartsWith("The installation script stopped with exit code 3.", ((TextBox)Field(f, "failText")).Text);
        ((StringBuilder)Field(f, "errLines")).Append("stderr says no");
        Call(f, "Finished", 2);
        // Collected stderr text takes precedence over the exit-code message.
        StringAssert.StartsWith("stderr says no", ((TextBox)Field(f, "failText")).Text);
        Call(f, "OnScriptLine", "@@FAIL|PHP does not start");
        // A FAIL line wins even when the exit code is 0, and this particular message is turned
        // into an antivirus hint.
        Call(f, "Finished", 0);
        Assert.AreSame(Field(f, "pFail"), Field(f, "current"));
        StringAssert.StartsWith("An antivirus", ((TextBox)Field(f, "failText")).Text);
        f.Dispose();
    }

    [Test] public void SetupInstallsThenFailsOnUnwritableFolder()
    {
        SetupForm f = new SetupForm(new[] { "-InstallDir", dir, "-NoAutoStart" });
        f.Show();
        Set(f, "tempDir", Directory.CreateDirectory(Path.Combine(dir, "unpack")).FullName); // as an unpack that stopped partway leaves it
        Call(f, "StartInstall");
        // Closing during an install only shows a wait message; the form stays open.
        StringAssert.StartsWith("Please wait", Answer("OK", () => f.Close()));
        Pump(() => !(bool)Field(f, "installing"));
        Assert.IsFalse(f.IsDisposed);
        Assert.AreSame(Field(f, "pFinish"), Field(f, "current"));
        Assert.IsTrue(File.Exists(Path.Combine(dir, "UNICBTC", "tools", "MeltaTec.exe")));
        // A plain file named "file" makes <dir>/file/UNICBTC impossible to create.
        File.WriteAllText(Path.Combine(dir, "file"), "");
        Set(f, "installDir", Path.Combine(dir, "file", "UNICBTC"));
        Call(f, "StartInstall");
        Pump(() => !(bool)Field(f, "installing"));
        Assert.AreSame(Field(f, "pFail"), Field(f, "current"));
        StringAssert.Contains("could not be written", ((TextBox)Field(f, "failText")).Text);
        Assert.AreEqual(1, f.ExitCode);
        // Cancelling from the fail page closes the form without any message box text.
        Assert.IsNull(Answer("Yes", () => Call(f, "OnCancel")));
        Assert.IsTrue(f.IsDisposed);
    }

    [Test] public void SetupCancelAsksFirst()
    {
        SetupForm f = new SetupForm(new string[0]);
        f.Show();
        // The first cancel asks for confirmation; No keeps the form open.
        StringAssert.StartsWith("Cancel the installation", Answer("No", () => Call(f, "OnCancel")));
        Assert.IsFalse(f.IsDisposed);
        Answer("Yes", () => Call(f, "OnCancel"));
        Assert.IsTrue(f.IsDisposed);
    }
}
