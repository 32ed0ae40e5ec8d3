/*
 * Starts a desktop front end for a local web server. Main turns command-line switches into a mode
 * and derives the tools and root folders from the executable's location, or from an explicit root
 * for uninstall-run. It then either runs the server's PowerShell script without a window or opens
 * one window for the mode. A named mutex keeps one window per mode and root, and a named
 * auto-reset event lets a later launch ask that window to come forward. Helpers read server.ini
 * and server-status.txt from the tools folder, run the script with a timeout and probe the health
 * page, while Configure and OnNewWindow send non-local and portal addresses to the system browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Security.Principal;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MeltaTec
{
    internal static class App
    {
        public const string Title = "GARTELIX MAKER";
        public static string ToolsDir;
        public static string RootDir;
        public static string ServerScript;
        public static bool Debug = false;
        public static bool Quiet = false;
        public static string UninstallRoot;
        public static string Mode = "admin";
        /// <summary>
        /// Modes a switch may select directly; 'portal' maps to student, and 'uninstall-run' is
        /// handled separately because it also consumes the next argument as a root path.
        /// </summary>
        private static readonly string[] Modes = new string[] { "admin", "student", "browser", "server", "stop", "restart", "repair", "info", "settings", "uninstall" };

        public static CoreWebView2Environment Env;
        public static MainForm Window;
        /// <summary>
        /// The form the show event brings forward: the MainForm in admin mode, otherwise the form
        /// ToolForm.Create returns.
        /// </summary>
        public static Form Front;

        public static readonly Color Ink = Color.Black;

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [STAThread]
        static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Leading dashes and slashes are stripped and case is folded, so '--Debug',
                // '/debug' and 'DEBUG' all set Debug. Unknown words are ignored, and when several
                // modes appear the last one wins.
                string a = args[i].Trim().TrimStart('-', '/').ToLowerInvariant();
                if (a == "debug") Debug = true;
                else if (a == "quiet") Quiet = true;
                else if (a == "portal") Mode = "student";
                else if (a == "uninstall-run" && i + 1 < args.Length) { Mode = "uninstall-run"; UninstallRoot = args[++i]; }
                else if (Array.IndexOf(Modes, a) >= 0) Mode = a;
            }
            ToolsDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The executable sits in a subfolder of the root, so the root is its parent; for
            // example, C:\X\tools\app.exe gives RootDir C:\X.
            RootDir = Path.GetDirectoryName(ToolsDir);
            if (Mode == "uninstall-run")
            {
                // Surrounding quotes and a trailing backslash are removed, so a root given as
                // C:\X\ becomes C:\X before tools is appended.
                RootDir = UninstallRoot.Trim().Trim('"').TrimEnd('\\');
                ToolsDir = Path.Combine(RootDir, "tools");
            }
            ServerScript = Path.Combine(ToolsDir, "GARTELIX-Server.ps1");

            // An uninstall run skips the setup check and the old-file cleanup. Any other launch
            // exits with 0 while setup is running.
            if (Mode != "uninstall-run" && SetupRunning()) return 0;
            if (Mode != "uninstall-run") DeleteOldFiles();

            if (Mode == "server" && Quiet)
            {
                // Console-less server start.
                try { return RunServerScript("start", 240000); }
                catch { return 1; }
            }

            // One window per mode: a second launch asks the first to show itself.
            bool first;
            // The name combines the mode with a hash of the lower-cased root, so different modes
            // can run side by side and copies in different folders do not block each other.
            string id = "MELTATEC_" + Mode + "_" + RootDir.ToLowerInvariant().GetHashCode().ToString("x");
            // initiallyOwned is true, but only the call that creates the mutex owns it; 'first'
            // reports which case happened.
            Mutex gate = new Mutex(true, @"Local\" + id, out first);
            EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + id + "_show");
            if (!first)
            {
                // Because the event is auto-reset, each Set wakes the first instance's listener
                // thread once.
                show.Set();
                return 0;
            }

            // DPI awareness is requested only when the OS major version is 6 or later, and any
            // failure is ignored.
            try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread are shown in a message box instead of ending
            // the process.
            Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e)
            {
                MessageBox.Show(e.Exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            if (Mode == "admin")
            {
                Window = new MainForm();
                Front = Window;
            }
            else
            {
                Front = ToolForm.Create(Mode);
            }

            // This thread waits on the show event and marshals BringUp onto the UI thread. If
            // BeginInvoke throws, for example because Front has no window handle, the exception is
            // swallowed and the loop waits again.
            new Thread(delegate ()
            {
                while (true)
                {
                    show.WaitOne();
                    try { Front.BeginInvoke((MethodInvoker)delegate () { BringUp(Front); }); }
                    catch { }
                }
            }) { IsBackground = true }.Start();

            // Leave immediately when setup starts running.
            new Thread(delegate ()
            {
                // Polls once per second; Environment.Exit ends the process even while the UI
                // thread is inside Application.Run.
                while (true)
                {
                    Thread.Sleep(1000);
                    if (SetupRunning()) Environment.Exit(0);
                }
            }) { IsBackground = true }.Start();

            Application.Run(Front);
            // Keeps the mutex reachable until the window closes, so it is not collected while the
            // window is open.
            GC.KeepAlive(gate);
            return 0;
        }

        static void DeleteOldFiles()
        {
            try
            {
                // Deletes leftover *.old-* files in the tools folder; a file that can't be deleted
                // is skipped, and a missing folder is ignored.
                foreach (string p in Directory.GetFiles(ToolsDir, "*.old-*"))
                {
                    try { File.Delete(p); }
                    catch { }
                }
            }
            catch { }
        }

        static bool SetupRunning()
        {
            // The marker mutex is looked up in both the global and the session namespace.
            foreach (string pre in new string[] { @"Global\", @"Local\" })
            {
                try
                {
                    using (Mutex setup = Mutex.OpenExisting(pre + "MELTATEC_SETUP_RUNNING"))
                    {
                        // Opening succeeds only if the mutex exists, and the handle is released at
                        // once because only its existence matters.
                        return true;
                    }
                }
                catch (WaitHandleCannotBeOpenedException) { }
                catch (UnauthorizedAccessException)
                {
                    // Access denied still proves the mutex exists, so it counts as running.
                    return true;
                }
                catch { }
            }
            return false;
        }

        public static void BringUp(Form f)
        {
            // A minimized main window is restored maximized, and any other form is restored to
            // normal size.
            if (f.WindowState == FormWindowState.Minimized)
                f.WindowState = (f == Window) ? FormWindowState.Maximized : FormWindowState.Normal;
            f.Show();
            f.Activate();
            // Called after Activate to ask Windows to raise the window above other applications.
            SetForegroundWindow(f.Handle);
        }

        public static bool IsAdmin()
        {
            try
            {
                WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                // Any failure to query the identity counts as not elevated.
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        public static int RunRepairElevated()
        {
            if (IsAdmin()) return RunServerScript("repair", 300000);
            ProcessStartInfo si = new ProcessStartInfo(PowerShellExe(),
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ServerScript + "\" repair -Quiet");
            // The runas verb needs shell execution, which triggers the elevation prompt and leaves
            // no output to capture.
            si.UseShellExecute = true;
            si.Verb = "runas";
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.WorkingDirectory = ToolsDir;
            // Waits up to five minutes and returns -2 on timeout without killing the process. A
            // Win32Exception, such as a declined elevation prompt, gives -4.
            try
            {
                using (Process p = Process.Start(si))
                {
                    if (!p.WaitForExit(300000)) return -2;
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return -4; }
        }

        public static List<string[]> Addresses()
        {
            List<string[]> list = new List<string[]>();
            foreach (string ln in StatusText().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = ln.IndexOf("http://", StringComparison.OrdinalIgnoreCase);
                if (i < 0) continue;
                string label = ln.Substring(0, i).Trim().TrimEnd(':').Trim();
                list.Add(new string[] { label, ln.Substring(i).Trim() });
            }
            return list;
        }

        public static Icon AppIcon()
        {
            // Uses the icon embedded in the executable, or null if it cannot be read.
            try { return Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); }
            catch { return null; }
        }

        public static string PowerShellExe()
        {
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            // Falls back to the bare name, so the normal PATH search applies when the system copy
            // is missing.
            return File.Exists(ps) ? ps : "powershell.exe";
        }

        public static int RunServerScript(string action, int timeoutMs)
        {
            // The action is inserted unquoted after the script path and followed by -Quiet; action
            // start gives '-File "...ps1" start -Quiet'.
            ProcessStartInfo si = new ProcessStartInfo(PowerShellExe(),
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ServerScript + "\" " + action + " -Quiet");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.WorkingDirectory = ToolsDir;
            using (Process p = Process.Start(si))
            {
                // On timeout the script is killed and -2 is returned; otherwise its own exit code
                // is returned. Exceptions from Process.Start are not caught here.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); }
                    catch { }
                    return -2;
                }
                return p.ExitCode;
            }
        }

        public static string ReadIni(string name)
        {
            try
            {
                // Reads key=value lines; the first key that matches, ignoring case, wins, and both
                // sides are trimmed. A line starting with '=' is skipped. A missing file, a
                // missing key or a read error all give an empty string.
                string f = Path.Combine(ToolsDir, "server.ini");
                if (!File.Exists(f)) return "";
                foreach (string ln in File.ReadAllLines(f))
                {
                    int e = ln.IndexOf('=');
                    if (e > 0 && ln.Substring(0, e).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                        return ln.Substring(e + 1).Trim();
                }
            }
            catch { }
            return "";
        }

        public static string StatusText()
        {
            try
            {
                string f = Path.Combine(ToolsDir, "server-status.txt");
                if (!File.Exists(f)) return "";
                StringBuilder sb = new StringBuilder();
                foreach (string ln in File.ReadAllLines(f))
                    if (!ln.StartsWith("state=") && !ln.StartsWith("time=")) sb.AppendLine(ln);
                return sb.ToString().Trim();
            }
            catch { return ""; }
        }

        public static string Port()
        {
            string s = ReadIni("http_port");
            int p;
            // Non-numeric, zero or negative values fall back to 8800; for example, http_port=9000
            // gives 9000 and http_port=abc gives 8800.
            return int.TryParse(s, out p) && p > 0 ? p.ToString() : "8800";
        }

        public static string BaseUrl()
        {
            return "http://127.0.0.1:" + Port() + "/";
        }

        public static bool IsLocal(Uri u)
        {
            if (u == null) return false;
            // about:, data: and blob: addresses count as local, so they stay inside the WebView.
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            if (u.Scheme != "http" && u.Scheme != "https") return false;
            string h = u.Host.ToLowerInvariant();
            // Only loopback host names count as local; any other host is treated as external.
            return h == "127.0.0.1" || h == "localhost" || h == "[::1]" || h == "::1";
        }

        public static bool IsPortal(Uri u)
        {
            if (u == null || !IsLocal(u) || (u.Scheme != "http" && u.Scheme != "https")) return false;
            string path = u.AbsolutePath.ToLowerInvariant();
            // Compared after lower-casing: the site root, the index pages and the student and
            // staff areas. These are the addresses that Configure and OnNewWindow send to the
            // system browser.
            return path == "/" || path == "/index.php" || path == "/gartelix" || path == "/gartelix/" || path == "/gartelix/index.php" ||
                path.StartsWith("/gartelix/student/") || path == "/student" || path == "/student/" ||
                path == "/staff" || path == "/staff/" || path.StartsWith("/gartelix/staff/");
        }

        public static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            // Only http and https addresses are handed to the shell, so links with any other
            // scheme are dropped.
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
            string link = u.AbsoluteUri;
            // Opens the URL through the shell; if that throws, url.dll's FileProtocolHandler is
            // tried, and a second failure is ignored.
            try { Process.Start(link); }
            catch { try { Process.Start("rundll32.exe", "url.dll,FileProtocolHandler " + link); } catch { } }
        }

        public static int ActiveCandidates()
        {
            try
            {
                // Uses a 4-second timeout and no proxy, so the loopback request is not routed
                // through a system proxy.
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(BaseUrl() + "gartelix-health");
                r.Timeout = 4000;
                r.Proxy = null;
                using (WebResponse resp = r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string txt = sr.ReadToEnd();
                    int i = txt.IndexOf("active=");
                    if (i < 0) return -1;
                    // Takes the token after 'active='; for example, 'ok active=3 total=5' yields
                    // 3. A missing marker, a non-number or any request error gives -1.
                    string num = txt.Substring(i + 7).Trim().Split(' ')[0];
                    int n;
                    return int.TryParse(num, out n) ? n : -1;
                }
            }
            catch { return -1; }
        }

        public static string FindEdge()
        {
            try
            {
                // The App Paths value may be quoted, so quotes are trimmed before the existence
                // check. If that check fails, the standard install folders are tried in order.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
                {
                    if (k != null)
                    {
                        string p = k.GetValue("") as string;
                        if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"')))
                            return p.Trim('"');
                    }
                }
            }
            catch { }
            string[] roots = new string[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                string p = Path.Combine(r, @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        public static string DataFolder(string sub)
        {
            // Creates LocalApplicationData\MELTATEC\<sub> if needed, and returns the path even if
            // creation failed.
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATEC\\" + sub);
            try { Directory.CreateDirectory(f); }
            catch { }
            return f;
        }

        public static void Configure(CoreWebView2 core, Form owner)
        {
            // Developer tools follow the debug switch.
            core.Settings.AreDevToolsEnabled = Debug;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.AreDefaultContextMenusEnabled = true;
            try
            {
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
            }
            catch { }
            // The form title follows the page title, falling back to Title when the page has none.
            core.DocumentTitleChanged += delegate (object s, object e)
            {
                string t = core.DocumentTitle;
                owner.Text = string.IsNullOrEmpty(t) ? Title : t;
            };
            core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri u;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
                {
                    // Navigations to non-local or portal addresses are cancelled and opened in the
                    // system browser; addresses that don't parse are let through.
                    if (!IsLocal(u) || IsPortal(u))
                    {
                        e.Cancel = true;
                        OpenExternal(e.Uri);
                    }
                }
            };
            core.NewWindowRequested += OnNewWindow;
            // A page's window.close() closes any form except the main window.
            core.WindowCloseRequested += delegate (object s, object e)
            {
                if (owner != Window) owner.Close();
            };
        }

        /// <summary>
        /// The deferral keeps WebView2 waiting while the pop-up's WebView is created with the
        /// shared Env and returned as NewWindow.
        /// </summary>
        static async void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri u;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
            {
                if (!IsLocal(u) || IsPortal(u))
                {
                    e.Handled = true;
                    OpenExternal(e.Uri);
                    return;
                }
            }
            CoreWebView2Deferral d = e.GetDeferral();
            try
            {
                PopupForm f = new PopupForm();
                f.Show();
                await f.Web.EnsureCoreWebView2Async(Env);
                Configure(f.Web.CoreWebView2, f);
                e.NewWindow = f.Web.CoreWebView2;
                e.Handled = true;
            }
            catch (Exception ex)
            {
                // On failure, WebView2 falls back to its default handling, and details are shown
                // only in debug mode. The deferral is completed in every case.
                e.Handled = false;
                if (Debug) MessageBox.Show(ex.ToString(), Title);
            }
            finally { d.Complete(); }
        }
    }
}
