/*
 * Hosts the admin web app in a desktop window. MainForm lays a splash panel over a hidden WebView2
 * and runs the server script on a background thread once the form is first shown. The result comes
 * back through BeginInvoke and either opens the app URL in WebView2 or switches the splash to an
 * error state with retry, repair, logs and close buttons. If no WebView2 runtime is found, it
 * opens an Edge app window or the default browser and closes itself. After a successful start,
 * closing goes through CloseDialog, whose answer decides whether the stop script runs. PopupForm,
 * ToolHeader and BadgeView are separate window and painting pieces built on the ElnoZa.Ui helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using ElnoZa;

/// GARTELIX MAKER - admin host (v7).
/// Opens the app in a self-contained WebView2 window (no browser chrome),
/// with a themed loading screen while it works, calm error screens, and a
/// friendly close prompt.
namespace MeltaTec
{
    /// <summary>
    /// The splash panel and the WebView2 are both Fill-docked siblings, so which one is in front
    /// decides what the user sees.
    /// </summary>
    internal class MainForm : Form
    {
        
        /// <summary>
        /// Covers the WebView2 and is hidden only when the first navigation completes.
        /// </summary>
        private Panel splash;
        
        /// <summary>
        /// Not docked: Place() positions this auto-sized single-column stack by hand.
        /// </summary>
        private TableLayoutPanel center;
        
        /// <summary>
        /// Place() resizes this to a 3:2 box whose height follows the window height.
        /// </summary>
        private PictureBox art;
        
        /// <summary>
        /// Used both for progress messages and, in bold, for error titles.
        /// </summary>
        private Label status;
        
        /// <summary>
        /// Empty text here also hides the problem card.
        /// </summary>
        private Label detail;
        
        private ElnoZa.Card problem;
        
        private ElnoZa.LoaderBar bar;
        
        private FlowLayoutPanel buttons;
        
        /// <summary>
        /// Replaced by a new control when the browser process exits, so read the field each time
        /// rather than keeping a reference.
        /// </summary>
        private WebView2 web;
        
        /// <summary>
        /// Set once the start script returned 0; until then closing skips the close dialog.
        /// </summary>
        private bool started;
        
        /// <summary>
        /// True once the close is already decided (Close button, fallback window, dialog answered),
        /// so OnClosing does not prompt again.
        /// </summary>
        private bool closingAsked;
        
        private bool fullScreen;
        
        /// <summary>
        /// Window state and border saved on entering F11 full screen and restored on leaving it.
        /// </summary>
        private FormWindowState oldState;
        
        private FormBorderStyle oldBorder;
        
        /// <summary>
        /// Restored size is at most 1440x900 and never larger than the working area, but the window
        /// opens maximized. The WebView2 is added before the splash, and BringToFront puts the
        /// splash on top. The server start waits for Shown so the window handle exists before the
        /// worker thread calls BeginInvoke.
        /// </summary>
        public MainForm()
        {
            this.Text = "GARTELIX MAKER";
            // AppIcon can return null, in which case the default form icon stays.
            var ic = App.AppIcon();
            if ((ic != null))
            {
                this.Icon = ic;
            }
            this.BackColor = Color.White;
            var wa = Screen.PrimaryScreen.WorkingArea;
            this.Size = new Size(Math.Min(1440, wa.Width), Math.Min(900, wa.Height));
            this.MinimumSize = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.Font = ElnoZa.Ui.F(10F);
            this.web = new WebView2();
            this.web.Dock = DockStyle.Fill;
            this.web.Visible = false;
            // The control paints this colour until the page has rendered.
            this.web.DefaultBackgroundColor = Color.FromArgb(244, 246, 251);
            this.Controls.Add(this.web);
            this.BuildSplash();
            this.Controls.Add(this.splash);
            this.splash.BringToFront();
            this.Shown += delegate(object s, EventArgs e)
            {
                this.StartServer();
            };
            this.FormClosing += this.OnClosing;
        }
        
        /// <summary>
        /// F11 is handled at form level; returning true marks the key as consumed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData == Keys.F11))
            {
                this.ToggleFullScreen();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        
        // ---------- loading screen ----------
        private void BuildSplash()
        {
            // fill the client
            this.splash = new Panel();
            // Fill docking makes the panel hide the WebView2 completely while it is visible.
            this.splash.Dock = DockStyle.Fill;
            this.splash.BackColor = Color.White;
            // ---- content column, auto-sized and centred via Place() -----------
            this.center = new TableLayoutPanel();
            this.center.ColumnCount = 1;
            // The panel auto-sizes, so hiding the problem card or buttons shrinks it. That fires
            // SizeChanged and re-centres through Place().
            this.center.AutoSize = true;
            this.center.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.center.BackColor = Color.White;
            this.art = new PictureBox();
            this.art.SizeMode = PictureBoxSizeMode.Zoom;
            this.art.Image = ElnoZa.Ui.Res("splash.jpg");
            // Only a starting size; Place() recomputes it on every layout pass.
            this.art.Size = new Size(ElnoZa.Ui.Px(540), ElnoZa.Ui.Px(360));
            this.art.Anchor = AnchorStyles.None;
            this.art.Margin = new Padding(0, 0, 0, ElnoZa.Ui.Px(8));
            // A missing resource hides the picture instead of leaving an empty frame.
            this.art.Visible = (this.art.Image != null);
            Label brand = ElnoZa.Ui.Text("GARTELIX MAKER", 24F, FontStyle.Bold);
            brand.Anchor = AnchorStyles.None;
            this.status = ElnoZa.Ui.Text("Starting the GARTELIX server...", 12F, FontStyle.Regular);
            this.status.Anchor = AnchorStyles.None;
            this.status.Margin = new Padding(0, ElnoZa.Ui.Px(6), 0, ElnoZa.Ui.Px(16));
            this.bar = new ElnoZa.LoaderBar();
            this.bar.Indeterminate = true;
            this.bar.Size = new Size(ElnoZa.Ui.Px(420), ElnoZa.Ui.Px(8));
            this.bar.Anchor = AnchorStyles.None;
            this.bar.Margin = new Padding(0, 0, 0, ElnoZa.Ui.Px(10));
            this.problem = new ElnoZa.Card();
            this.problem.Fill = ElnoZa.Ui.BadSoft;
            this.problem.Border = Color.FromArgb(252, 165, 165);
            this.problem.Width = ElnoZa.Ui.Px(720);
            this.problem.Anchor = AnchorStyles.None;
            this.problem.Margin = new Padding(0, ElnoZa.Ui.Px(4), 0, 0);
            this.detail = ElnoZa.Ui.Para("", 10.5F, ElnoZa.Ui.Px(654));
            // The label starts at x=48 to clear the badge painted at x=16..36. Its wrap width of
            // 654 plus 48 leaves 18 of the card's 720 on the right.
            this.detail.Location = new Point(ElnoZa.Ui.Px(48), ElnoZa.Ui.Px(14));
            this.problem.Controls.Add(this.detail);
            this.problem.Paint += delegate(object s, PaintEventArgs e)
            {
                // The badge is painted rather than added as a control, so it redraws with the
                // card.
                ElnoZa.Ui.Badge(e.Graphics, new RectangleF(ElnoZa.Ui.Px(16), ElnoZa.Ui.Px(14), ElnoZa.Ui.Px(20), ElnoZa.Ui.Px(20)), "bad");
            };
            this.problem.Visible = false;
            this.buttons = new FlowLayoutPanel();
            this.buttons.AutoSize = true;
            this.buttons.Anchor = AnchorStyles.None;
            this.buttons.Margin = new Padding(0, ElnoZa.Ui.Px(16), 0, 0);
            this.buttons.BackColor = Color.White;
            this.buttons.Visible = false;
            // Retry runs the whole start sequence again, including the check that the script
            // exists.
            this.buttons.Controls.Add(MakeButton("Try again", true, delegate(object s, EventArgs e)
            {
                this.StartServer();
            }));
            this.buttons.Controls.Add(MakeButton("Repair server", false, delegate(object s, EventArgs e)
            {
                this.Repair();
            }));
            this.buttons.Controls.Add(MakeButton("Open logs folder", false, delegate(object s, EventArgs e)
            {
                // Opens the logs folder under the app root in the shell.
                App.OpenExternal(Path.Combine(App.RootDir, "logs"));
            }));
            this.buttons.Controls.Add(MakeButton("Close", false, delegate(object s, EventArgs e)
            {
                // Marks the close as decided so OnClosing does not show the close dialog for this
                // explicit close.
                this.closingAsked = true;
                this.Close();
            }));
            this.center.Controls.Add(this.art);
            this.center.Controls.Add(brand);
            this.center.Controls.Add(this.status);
            this.center.Controls.Add(this.bar);
            this.center.Controls.Add(this.problem);
            this.center.Controls.Add(this.buttons);
            this.splash.Controls.Add(this.center);
            // Re-centring on both events covers window resizes and content changes such as the
            // error card appearing.
            this.splash.Resize += delegate(object s, EventArgs e)
            {
                this.Place();
            };
            this.center.SizeChanged += delegate(object s, EventArgs e)
            {
                this.Place();
            };
        }
        
        // The artwork scales with the window height so the image fills most of
        // the height and the block centres properly.
        private void Place()
        {
            // The art height budget is the client height minus room for the other rows, with more
            // reserved when the error card shows. If Px returns its argument unchanged, a 900 px
            // client gives 650, clamped to 360 (art 540x360). A 500 px client with the card gives
            // 80, raised to the 140 minimum (art 210x140).
            Size cs = this.splash.ClientSize;
            int budget = (cs.Height - ElnoZa.Ui.Px(this.problem.Visible ? 420 : 250));
            int artH = Math.Max(ElnoZa.Ui.Px(140), Math.Min(ElnoZa.Ui.Px(360), budget));
            Size want = new Size(artH * 3 / 2, artH);
            // Assigning only on change avoids resizing center, which would re-enter Place()
            // through its SizeChanged handler.
            if ((this.art.Size != want))
            {
                this.art.Size = want;
            }
            // Math.Max pins the block to the top-left edge instead of a negative offset when the
            // client is smaller than the content.
            this.center.Left = Math.Max(0, ((this.splash.ClientSize.Width - this.center.Width) / 2));
            // The block sits 20 scaled pixels above the true vertical centre.
            this.center.Top = Math.Max(0, ((this.splash.ClientSize.Height - this.center.Height) / 2) - ElnoZa.Ui.Px(20));
        }
        
        private static ElnoZa.FlatButton MakeButton(string text, bool primary, EventHandler click)
        {
            // Every splash button gets the same spacing and its click handler here.
            ElnoZa.FlatButton b = new ElnoZa.FlatButton(text, primary);
            b.Margin = new Padding(ElnoZa.Ui.Px(6));
            b.Click += click;
            return b;
        }
        
        /// <summary>
        /// Busy state: normal-weight status, bar visible, error card and buttons hidden. The splash
        /// is raised over the WebView2 even if it had already been revealed.
        /// </summary>
        private void ShowProgress(string text)
        {
            this.status.Text = text;
            this.status.Font = ElnoZa.Ui.F(12F);
            this.bar.Visible = true;
            this.problem.Visible = false;
            this.buttons.Visible = false;
            this.splash.Visible = true;
            this.splash.BringToFront();
            this.Place();
        }
        
        /// <summary>
        /// Error state, using the same splash panel.
        /// </summary>
        private void ShowProblem(string title, string text)
        {
            this.status.Text = title;
            this.status.Font = ElnoZa.Ui.F(12.5F, FontStyle.Bold);
            this.bar.Visible = false;
            // Null or empty text gives an empty detail, which hides the card and leaves only the
            // title and buttons.
            this.detail.Text = (string.IsNullOrEmpty(text) ? "" : text.Trim());
            // Fit runs before detail.Height is read, so the card height uses the fitted label. The
            // extra 28 px is the 14 px top offset plus 14 below.
            ElnoZa.Ui.Fit(this.detail);
            this.problem.Height = (this.detail.Height + ElnoZa.Ui.Px(28));
            this.problem.Visible = (this.detail.Text != "");
            this.buttons.Visible = true;
            this.splash.Visible = true;
            this.splash.BringToFront();
            this.Place();
        }
        
        // The GARTELIX server can take a while to start. 0 = started.
        private void StartServer()
        {
            // The progress state is set first, so a missing script replaces it at once.
            this.ShowProgress("Starting the GARTELIX server...");
            // A missing script is reported on the UI thread and no worker thread starts.
            if (!File.Exists(App.ServerScript))
            {
                this.ShowProblem("The GARTELIX server script was not found.", (App.ServerScript + "\r\nRun the GARTELIX MAKER Setup again."));
                return;
            }
            // The script runs on a worker thread so the splash keeps painting. Every control
            // update goes back through BeginInvoke.
            new Thread(delegate()
            {
                int rc;
                try
                {
                    // 240000 ms is the 4 minutes named in the timeout message shown for rc -2.
                    rc = App.RunServerScript("start", 240000);
                }
                catch (Exception ex)
                {
                    // An exception here means the script host itself did not launch. The message
                    // is captured by the closure.
                    this.BeginInvoke(new MethodInvoker(delegate()
                    {
                        this.ShowProblem("Windows PowerShell could not be started.", ex.Message);
                    }));
                    return;
                }
                this.BeginInvoke(new MethodInvoker(delegate()
                {
                    if ((rc == 0))
                    {
                        // started is set before OpenApp, so any later close goes through the close
                        // dialog.
                        this.started = true;
                        this.OpenApp();
                        return;
                    }
                    // StatusText adds diagnostics. For rc -2 the timeout line is prefixed, so the
                    // text is never empty and the logs hint is not used. Other codes with empty
                    // status text show only the logs hint.
                    string info = App.StatusText();
                    if ((rc == -2))
                    {
                        info = ("The server did not finish starting within 4 minutes.\r\n" + info);
                    }
                    this.ShowProblem("The GARTELIX server could not be started.", (info == "" ? "See the logs folder for details." : info));
                }));
            })
            {
                // A background thread does not keep the application alive if the window closes
                // while the script runs.
                IsBackground = true
            }.Start();
        }
        
        private void Repair()
        {
            this.ShowProgress("Repairing the GARTELIX folders - Windows may ask for permission...");
            new Thread(delegate()
            {
                // rc starts at -1 and exceptions are swallowed. So a failed launch continues to
                // StartServer just like a finished repair; only -4 stops here.
                int rc = -1;
                try
                {
                    rc = App.RunRepairElevated();
                }
                catch
                {
                }
                if ((rc == -4))
                {
                    // declined the UAC prompt
                    this.BeginInvoke(new MethodInvoker(delegate()
                    {
                        this.ShowProblem("The repair was cancelled.", "Windows asks for administrator permission to repair the GARTELIX folders. Click \"Repair server\" again and choose Yes.");
                    }));
                    return;
                }
                // StartServer is marshalled to the UI thread because it updates controls before
                // starting its own thread.
                this.BeginInvoke(new MethodInvoker(this.StartServer));
            })
            {
                IsBackground = true
            }.Start();
        }
        
        // ---------- the app window ----------
        private string StartUrl()
        {
            // The path is appended directly, so the URL is only well formed if BaseUrl ends with a
            // slash.
            return (App.BaseUrl() + "gartelix/admin/");
        }

        /// <summary>
        /// async void running on the UI thread: the awaits resume there, so controls are touched
        /// directly afterwards. All failures are caught inside, because an async void method cannot
        /// pass exceptions to a caller.
        /// </summary>
        private async void OpenApp()
        {
            string url = StartUrl();
            this.ShowProgress("Opening the application...");
            // Detect the installed runtime explicitly.
            string rt = null;
            try
            {
                // A null or empty version, or an exception, both count as no usable runtime and
                // lead to the fallback window.
                rt = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch
            {
                rt = null;
            }
            if (string.IsNullOrEmpty(rt))
            {
                this.FallbackWindow(url);
                return;
            }
            try
            {
                // The environment is created once and shared through App.Env. Every WebView2 that
                // uses the same user-data folder must share compatible options, so it is reused
                // rather than rebuilt on each retry, until its browser process exits.
                if ((App.Env == null))
                {
                    // Put the WebView2 user data in the writable app-data folder.
                    CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
                    // Passing null as the first argument lets WebView2 use the installed runtime.
                    // User data goes to the folder App.DataFolder returns.
                    App.Env = await CoreWebView2Environment.CreateAsync(null, App.DataFolder("WebView2"), opts);
                }
                // Initialization and handler wiring run only for a control without a core. A retry
                // on the same control just navigates again and does not add handlers twice.
                if ((this.web.CoreWebView2 == null))
                {
                    await this.web.EnsureCoreWebView2Async(App.Env);
                    App.Configure(this.web.CoreWebView2, this);
                    this.web.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        // Only the first completed navigation swaps the splash for the browser.
                        // The event fires whether or not the navigation succeeded.
                        if (!this.web.Visible)
                        {
                            this.web.Visible = true;
                            this.splash.Visible = false;
                            this.web.Focus();
                        }
                    };
                    this.web.CoreWebView2.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
                    {
                        // Only a browser-process exit triggers the swap; other failure kinds are
                        // ignored here.
                        if ((e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited))
                        {
                            // The dead control and its environment cannot be used again, so a
                            // new hidden control takes its place. "Try again" runs StartServer
                            // again, which reopens the app in it after the script reports the
                            // server as started.
                            WebView2 dead = this.web;
                            // The new control is added hidden before the dead one is removed, and
                            // the splash shown below stays on top of it.
                            this.web = new WebView2();
                            this.web.Dock = DockStyle.Fill;
                            this.web.Visible = false;
                            this.web.DefaultBackgroundColor = dead.DefaultBackgroundColor;
                            this.Controls.Add(this.web);
                            this.Controls.Remove(dead);
                            // Clearing the shared environment makes the next OpenApp create a
                            // fresh one.
                            App.Env = null;
                            // Disposal is posted with BeginInvoke so it runs after the dead
                            // control's own event handler returns.
                            this.BeginInvoke(new MethodInvoker(dead.Dispose));
                            this.ShowProblem("The application window stopped working.", "Click \"Try again\" to reopen it.");
                        }
                    };
                }
                this.web.CoreWebView2.Navigate(url);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Covers a runtime that reported a version but still could not be created.
                this.FallbackWindow(url);
            }
            catch (Exception ex)
            {
                this.ShowProblem("The application window could not be opened.", ex.Message);
            }
        }
        
        private void FallbackWindow(string url)
        {
            // No WebView2 runtime: an Edge app window, else the default browser.
            var edge = App.FindEdge();
            // Edge runs in --app mode with its own user-data folder. If Edge is not found or
            // Process.Start throws, the URL goes to the system default handler.
            var opened = false;
            if ((edge != null))
            {
                try
                {
                    Process.Start(edge, ("--app=\"" + (url + ("\" --user-data-dir=\"" + (App.DataFolder("EdgeApp") + "\" --no-first-run --no-default-browser-check")))));
                    opened = true;
                }
                catch
                {
                    opened = false;
                }
            }
            if (!opened)
            {
                App.OpenExternal(url);
            }
            // The app now lives in another window, so this one closes without the dialog and
            // leaves the server running.
            this.closingAsked = true;
            this.Close();
        }
        
        private void ToggleFullScreen()
        {
            if (!this.fullScreen)
            {
                this.oldState = this.WindowState;
                this.oldBorder = this.FormBorderStyle;
                // Going through Normal and back to Maximized forces a fresh maximize with the
                // border removed, so the window covers the whole screen even if it was already
                // maximized.
                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Normal;
                this.WindowState = FormWindowState.Maximized;
                this.fullScreen = true;
            }
            else
            {
                // The border is restored before the state, the reverse of the order used on
                // entering.
                this.FormBorderStyle = this.oldBorder;
                this.WindowState = this.oldState;
                this.fullScreen = false;
            }
        }

        // ---------- close handling ----------
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // No prompt when the close is already decided, when the server never started, or
            // during Windows shutdown.
            if (this.closingAsked || !this.started || (e.CloseReason == CloseReason.WindowsShutDown))
            {
                return;
            }
            // The active candidate count drives the dialog's extra text and its stop warning.
            int active = App.ActiveCandidates();
            var dlg = new CloseDialog(active);
            DialogResult r = dlg.ShowDialog(this);
            dlg.Dispose();
            if ((r == DialogResult.Cancel))
            {
                // Cancel keeps the window open and leaves closingAsked false, so the next close
                // prompts again.
                e.Cancel = true;
                return;
            }
            // Yes = close this window, keep the server running
            // No  = close window and stop the server
            this.closingAsked = true;
            // The window is hidden before the stop script is called with a 60000 ms limit. Any
            // exception is ignored and the close continues.
            if ((r == DialogResult.No))
            {
                this.Hide();
                try
                {
                    App.RunServerScript("stop", 60000);
                }
                catch
                {
                }
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            // This disposes whichever control is current, including a replacement made after a
            // process failure. Teardown exceptions are swallowed so base disposal still runs.
            if ((disposing && (this.web != null)))
            {
                try
                {
                    this.web.Dispose();
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }
    }
    
    /// The friendly close prompt: Close & keep running / Close & stop server / Cancel.
    internal class CloseDialog : Form
    {
        
        /// <summary>
        /// active is used for the body text and is also captured by the Stop button's handler.
        /// </summary>
        public CloseDialog(int active)
        {
            this.Text = "Close GARTELIX MAKER";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Font = ElnoZa.Ui.F(10.5F);
            this.AutoSize = true;
            // GrowAndShrink sizes the dialog to its content. body's 520 px maximum width makes the
            // text wrap.
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(22);
            TableLayoutPanel col = new TableLayoutPanel();
            col.ColumnCount = 1;
            col.AutoSize = true;
            col.Dock = DockStyle.Fill;
            Label head = new Label();
            head.Text = "Close the administration window?";
            head.Font = ElnoZa.Ui.F(13F, FontStyle.Bold);
            head.ForeColor = App.Ink;
            head.AutoSize = true;
            head.Margin = new Padding(0, 0, 0, 8);
            Label body = new Label();
            string t = "The GARTELIX server can keep running in the background, so students can go on writing assessments on their computers. Open the application again from the desktop at any time.";
            // Examples: 1 adds "1 candidate is writing…" and 3 adds "3 candidates are writing…".
            // Zero adds nothing and also skips the stop confirmation.
            if ((active > 0))
            {
                t = (t + ("\r\n\r\n" + (active + ((active == 1 ? " candidate is" : " candidates are") + " writing a GARTELIX right now."))));
            }
            body.Text = t;
            body.MaximumSize = new Size(520, 0);
            body.AutoSize = true;
            body.ForeColor = App.Ink;
            body.Margin = new Padding(0, 0, 0, 18);
            FlowLayoutPanel row = new FlowLayoutPanel();
            // Right-to-left flow places the first button added, keep, at the right edge, with stop
            // and cancel to its left.
            row.FlowDirection = FlowDirection.RightToLeft;
            row.AutoSize = true;
            row.Dock = DockStyle.Fill;
            Button keep = Btn("Close - keep server running", DialogResult.Yes, true);
            Button stop = Btn("Close and stop server", DialogResult.No, false);
            Button cancel = Btn("Cancel", DialogResult.Cancel, false);
            row.Controls.Add(keep);
            row.Controls.Add(stop);
            row.Controls.Add(cancel);
            this.AcceptButton = keep;
            this.CancelButton = cancel;
            // The button sets the form's DialogResult before raising Click. Resetting it to None
            // here keeps the dialog open when the warning is not confirmed.
            stop.Click += delegate(object o, EventArgs e)
            {
                if ((active > 0))
                {
                    // Button2 as the default means pressing Enter answers No.
                    if ((MessageBox.Show(this, (active + ((active == 1 ? " candidate is" : " candidates are") + " writing a GARTELIX. Stopping the server interrupts them (their answers so far are saved).\r\n\r\nStop the server anyway?")), "GARTELIX MAKER", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes))
                    {
                        this.DialogResult = DialogResult.None;
                    }
                }
            };
            col.Controls.Add(head);
            col.Controls.Add(body);
            col.Controls.Add(row);
            this.Controls.Add(col);
        }
        
        /// <summary>
        /// Returns a FlatButton typed as Button. The left margin spaces the buttons in the
        /// right-to-left row.
        /// </summary>
        private static Button Btn(string text, DialogResult r, bool primary)
        {
            return new ElnoZa.FlatButton(text, primary) { DialogResult = r, Margin = new Padding(ElnoZa.Ui.Px(8), 0, 0, 0) };
        }
    }
    
    /// In-app popup window for the tools (opens as a proper window, not a tab).
    internal class PopupForm : Form
    {
        
        /// <summary>
        /// Public so callers can set up and navigate the control; the form only docks it.
        /// </summary>
        public WebView2 Web;
        
        public PopupForm()
        {
            this.Text = "GARTELIX MAKER";
            var ic = App.AppIcon();
            if ((ic != null))
            {
                this.Icon = ic;
            }
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Size is capped at 1100x820, with 80 px and 60 px of margin kept inside the working
            // area. A 1920x1040 area gives 1100x820; a 1024x728 area gives 944x668.
            this.Size = new Size(Math.Min(1100, (wa.Width - 80)), Math.Min(820, (wa.Height - 60)));
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Web = new WebView2();
            this.Web.Dock = DockStyle.Fill;
            this.Controls.Add(this.Web);
        }
        
        protected override void Dispose(bool disposing)
        {
            if ((disposing && (this.Web != null)))
            {
                try
                {
                    this.Web.Dispose();
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }
    }
    
    // Themed header for the tool dialogs: brand artwork, a GARTELIX MAKER chip and the tool subtitle.
    internal class ToolHeader : Control
    {
        
        /// <summary>
        /// Shared by every header; the first constructor loads it and it is kept for the life of
        /// the type.
        /// </summary>
        private static Image art;
        
        private string sub;
        
        public ToolHeader(string subtitle)
        {
            this.sub = subtitle;
            // Double-buffered user painting that redraws on resize, because the whole background
            // depends on the size.
            this.SetStyle((ControlStyles.UserPaint | (ControlStyles.ResizeRedraw | (ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer))), true);
            if ((ToolHeader.art == null))
            {
                ToolHeader.art = ElnoZa.Ui.Res("splash.jpg");
            }
        }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ElnoZa.Ui.Smooth(g);
            Rectangle r = this.ClientRectangle;
            // Without the artwork, a horizontal blue gradient with bubbles is drawn instead.
            if ((ToolHeader.art != null))
            {
                ElnoZa.Ui.Cover(g, ToolHeader.art, r, 0.42F);
            }
            else
            {
                using (var b = new LinearGradientBrush(r, Color.FromArgb(219, 234, 254), Color.FromArgb(147, 197, 253), LinearGradientMode.Horizontal))
                {
                    g.FillRectangle(b, r);
                }
                ElnoZa.Ui.Bubbles(g, r, Color.White);
            }
            // bottom divider
            using (var p = new Pen(ElnoZa.Ui.Line))
            {
                // y = Height-1 puts the divider on the last visible pixel row.
                g.DrawLine(p, 0, (this.Height - 1), this.Width, (this.Height - 1));
            }
            // white "GARTELIX MAKER" chip with the tool subtitle underneath
            var f1 = ElnoZa.Ui.F(11.5F, FontStyle.Bold);
            var f2 = ElnoZa.Ui.F(9.5F, FontStyle.Regular);
            Size s1 = TextRenderer.MeasureText("GARTELIX MAKER", f1);
            Size s2 = TextRenderer.MeasureText(this.sub, f2);
            int pad = ElnoZa.Ui.Px(18);
            // The chip fits the wider of the title and subtitle plus 30 px, with a fixed height of
            // 58. For example, texts 120 and 180 px wide give a 210 px chip at 100% scale.
            Rectangle chip = new Rectangle(pad, pad, (Math.Max(s1.Width, s2.Width) + ElnoZa.Ui.Px(30)), ElnoZa.Ui.Px(58));
            using (GraphicsPath gp = ElnoZa.Ui.Round(chip, ElnoZa.Ui.Px(12)))
            {
                using (var sh = new SolidBrush(Color.FromArgb(36, 0, 0, 40)))
                {
                    // The shadow is the same path filled 3 px lower in translucent dark. The
                    // transform is then reset so the nearly opaque white chip covers all but its
                    // lower edge.
                    g.TranslateTransform(0, ElnoZa.Ui.Px(3));
                    g.FillPath(sh, gp);
                    g.ResetTransform();
                }
                using (var w = new SolidBrush(Color.FromArgb(246, 255, 255, 255)))
                {
                    g.FillPath(w, gp);
                }
            }
            // NoPrefix draws an ampersand in the subtitle literally instead of as an access-key
            // underline.
            TextRenderer.DrawText(g, "GARTELIX MAKER", f1, new Point((chip.X + ElnoZa.Ui.Px(14)), (chip.Y + ElnoZa.Ui.Px(8))), ElnoZa.Ui.Ink, (TextFormatFlags.NoPrefix));
            TextRenderer.DrawText(g, this.sub, f2, new Point((chip.X + ElnoZa.Ui.Px(14)), (chip.Y + ElnoZa.Ui.Px(32))), ElnoZa.Ui.Ink, (TextFormatFlags.NoPrefix));
        }
    }
    
    // Round status badge (ok / bad / warn / other).
    internal class BadgeView : Control
    {
        
        /// <summary>
        /// Kinds other than ok, bad and warn use the accent colour for the circle.
        /// </summary>
        public string Kind = "ok";
        
        public BadgeView()
        {
            this.SetStyle((ControlStyles.UserPaint | (ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer)), true);
            this.Size = new Size(ElnoZa.Ui.Px(46), ElnoZa.Ui.Px(46));
        }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's back colour makes the corners outside the circle match the
            // parent, since this control paints everything itself.
            g.Clear((this.Parent == null ? Color.White : this.Parent.BackColor));
            ElnoZa.Ui.Smooth(g);
            Color soft = (this.Kind == "ok" ? ElnoZa.Ui.OkSoft : (this.Kind == "bad" ? ElnoZa.Ui.BadSoft : (this.Kind == "warn" ? ElnoZa.Ui.WarnSoft : ElnoZa.Ui.AccentSoft)));
            using (var b = new SolidBrush(soft))
            {
                g.FillEllipse(b, 0, 0, (this.Width - 1), (this.Height - 1));
            }
            // The inner badge is inset 18% per side. At the default 46 px the pad is 8.28, giving
            // a badge about 28.4 px square.
            float pad = (this.Width * 0.18F);
            ElnoZa.Ui.Badge(g, new RectangleF(pad, pad, (this.Width - (2F * pad) - 1F), (this.Height - (2F * pad) - 1F)), this.Kind);
        }
    }
}
