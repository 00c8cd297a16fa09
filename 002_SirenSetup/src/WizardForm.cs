/*
 * Runs a Windows Forms wizard that either installs or uninstalls, stacking several full-size
 * panels on one form and showing one at a time. The constructor chooses the page list from the
 * uninstall flag and from whether Installer.Installed() finds an existing install. ShowPage swaps
 * visibility and recomputes the footer buttons from the current position. OnNext decides per page
 * whether to validate, start the background work, hand off to an uninstaller or close. RunWork
 * runs Installer on a worker task and posts progress back to the UI thread. The _working,
 * _workDone and _finished flags gate the footer buttons and the quit prompt in OnFormClosing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SirenSetup
{
    sealed class WizardForm : Form
    {
        /// <summary>
        /// Size of the page area; the footer strip sits below it, and the client area is ContentH +
        /// 46 pixels tall.
        /// </summary>
        const int W = 497, ContentH = 314;
        readonly bool _uninstall;
        readonly Image _sidebar, _finishArt;
        readonly Icon _icon;
        /// <summary>
        /// Field initializers run before the constructor body, so this is queried once, before any
        /// page is built; null selects the plain install page list and the default folder.
        /// </summary>
        readonly (string Dir, string Version)? _installed = Installer.Installed();

        /// <summary>
        /// _pages is indexed by _page; page builders also fill the control fields below as a side
        /// effect, so fields belonging to pages that were not built stay null.
        /// </summary>
        Panel[] _pages;
        int _page;
        /// <summary>
        /// _working blocks closing while work runs, _workDone enables Next on the progress page
        /// after success, and _finished suppresses the quit confirmation.
        /// </summary>
        bool _finished, _workDone, _working;

        // controls
        RadioButton _reinstall, _remove;
        TextBox _dir;
        Label _spaceRequired, _spaceAvailable;
        TextBox _menuFolder;
        ListBox _menuList;
        CheckBox _noShortcuts;
        Label _progressTitle, _progressSubtitle, _status;
        ProgressBar _bar;
        ListBox _details;
        Button _showDetails;
        Panel _progressPage;
        CheckBox _run, _desktop;
        readonly Button _back = new Button { Text = "< Back" };
        readonly Button _next = new Button { Text = "Next >" };
        readonly Button _cancel = new Button { Text = "Cancel" };

        public WizardForm(bool uninstall)
        {
            _uninstall = uninstall;
            _sidebar = LoadImage("sidebar.png");
            _finishArt = LoadImage("finish.png");
            // The icon is built from the resource stream, and the using block disposes that stream
            // once construction returns.
            using (var s = Installer.OpenResource("logo.ico")) _icon = new Icon(s);

            Text = "SIREN" + (uninstall ? " Uninstall" : " Setup");
            Icon = _icon;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(W, ContentH + 46);

            BuildFooter();
            // The progress page sits at index 1, 3 or 4 depending on mode, so the rest of the form
            // finds it by reference (_progressPage) rather than by index.
            if (uninstall) _pages = new Panel[] { ConfirmUninstallPage(), ProgressPage(), FinishPage() };
            else if (_installed != null) _pages = new Panel[] { WelcomePage(), MaintenancePage(), DirectoryPage(), StartMenuPage(), ProgressPage(), FinishPage() };
            else _pages = new Panel[] { WelcomePage(), DirectoryPage(), StartMenuPage(), ProgressPage(), FinishPage() };
            // Every page starts hidden; ShowPage(0) below reveals the first one and sets the
            // buttons.
            foreach (var p in _pages) { p.Visible = false; Controls.Add(p); }

            // From the first page this asks for index -1, which ShowPage ignores.
            _back.Click += (s, e) => ShowPage(_page - 1);
            _next.Click += (s, e) => OnNext();
            _cancel.Click += (s, e) => Close();
            // Enter presses Next (or Install/Uninstall/Finish) from any page.
            AcceptButton = _next;
            ShowPage(0);
        }

        static Image LoadImage(string name)
        {
            // Image.FromStream needs its stream kept open for the image's lifetime, so the image
            // is copied into a new Bitmap and both the image and the stream are disposed.
            using (var s = Installer.OpenResource(name))
            using (var img = Image.FromStream(s))
                return new Bitmap(img);
        }

        void BuildFooter()
        {
            Controls.Add(new Label { Text = "SIREN", ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(10, ContentH + 3) });
            Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(58, ContentH + 10), Size = new Size(W - 68, 2) });
            // Right-aligned 75-pixel buttons: Next ends at W-100, Cancel spans W-87 to W-12,
            // leaving a 12-pixel right margin.
            _back.SetBounds(W - 250, ContentH + 12, 75, 23);
            _next.SetBounds(W - 175, ContentH + 12, 75, 23);
            _cancel.SetBounds(W - 87, ContentH + 12, 75, 23);
            Controls.AddRange(new Control[] { _back, _next, _cancel });
        }

        // ===== page builders =====

        #region pages

        // sidebar layout: banner on the left, content on the right
        Panel SidebarPage(string title, string body, Image art, int bodyHeight)
        {
            // A 164-pixel art strip fills the left; text starts at x=176 with width W-187.
            // bodyHeight lets callers keep the body above later controls: the finish page uses 60,
            // so the body ends at y=128, before its checkboxes at y=140.
            var p = new Panel { Bounds = new Rectangle(0, 0, W, ContentH), BackColor = Color.White };
            p.Controls.Add(new PictureBox { Image = art, SizeMode = PictureBoxSizeMode.StretchImage, Bounds = new Rectangle(0, 0, 164, ContentH) });
            p.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Bounds = new Rectangle(176, 12, W - 187, 48) });
            p.Controls.Add(new Label { Text = body, Bounds = new Rectangle(176, 68, W - 187, bodyHeight) });
            return p;
        }

        // inner layout: title bar on top + gray area below
        Panel InnerPage(string title, string subtitle, out Label titleLabel, out Label subtitleLabel)
        {
            // A 58-pixel white header, then a 2-pixel etched line at y=58; content is placed from
            // about y=70 down.
            var p = new Panel { Bounds = new Rectangle(0, 0, W, ContentH) };
            var bar = new Panel { Bounds = new Rectangle(0, 0, W, 58), BackColor = Color.White };
            // The out parameters hand back the header labels so RunWork can retitle the progress
            // page when work finishes.
            titleLabel = new Label { Text = title, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Bounds = new Rectangle(20, 11, W - 40, 18) };
            subtitleLabel = new Label { Text = subtitle, Bounds = new Rectangle(32, 31, W - 52, 18), AutoEllipsis = true };
            bar.Controls.Add(titleLabel);
            bar.Controls.Add(subtitleLabel);
            p.Controls.Add(bar);
            p.Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Bounds = new Rectangle(0, 58, W, 2) });
            return p;
        }

        Panel InnerPage(string title, string subtitle)
        {
            Label t, s;
            return InnerPage(title, subtitle, out t, out s);
        }

        Panel WelcomePage()
        {
            return SidebarPage("Welcome to SIREN Setup",
                "Setup will guide you through the installation of SIREN.\n\n" +
                "It is recommended that you close all other applications before starting Setup. " +
                "This will make it possible to update relevant system files without having to reboot your computer.\n\n" +
                "Click Next to continue.",
                _sidebar, 230);
        }

        Panel MaintenancePage()
        {
            var p = InnerPage("Already Installed", "Choose the maintenance option to perform.");
            // A leading space is added only for a non-empty version, e.g. "1.2" gives "... 1.2 is
            // already installed"; otherwise the name is followed directly by " is already
            // installed".
            string version = !string.IsNullOrEmpty(_installed?.Version) ? " " + _installed?.Version : "";
            p.Controls.Add(new Label
            {
                Text = "SIREN" + version + " is already installed. Select the operation you want to perform and click Next to continue.",
                Bounds = new Rectangle(20, 74, W - 40, 36)
            });
            _reinstall = new RadioButton
            {
                Text = "Add/Reinstall components",
                Checked = true,
                Bounds = new Rectangle(60, 150, 300, 22)
            };
            _remove = new RadioButton
            {
                Text = "Uninstall SIREN",
                Bounds = new Rectangle(60, 182, 300, 22)
            };
            // Only _remove is hooked, but selecting either radio flips _remove.Checked, so this
            // fires both ways and re-shows the current page to switch Next between "&Next >" and
            // "&Uninstall".
            _remove.CheckedChanged += (s, e) => ShowPage(_page); // refresh the footer buttons
            p.Controls.AddRange(new Control[] { _reinstall, _remove });
            return p;
        }

        Panel DirectoryPage()
        {
            var p = InnerPage("Choose Install Location", "Choose the folder in which to install SIREN.");
            p.Controls.Add(new Label
            {
                Text = "Setup will install SIREN in the following folder. To install in a different folder, click Browse " +
                       "and select another folder. Click Next to continue.",
                Bounds = new Rectangle(20, 74, W - 40, 48)
            });

            var box = new GroupBox { Text = "Destination Folder", Bounds = new Rectangle(20, 170, W - 40, 58) };
            // An existing install's folder takes precedence over the default.
            _dir = new TextBox { Text = _installed?.Dir ?? Installer.DefaultDir(), Bounds = new Rectangle(14, 24, 336, 23) };
            var browse = new Button { Text = "Browse...", Bounds = new Rectangle(358, 23, 85, 25) };
            browse.Click += (s, e) =>
            {
                using (var fb = new FolderBrowserDialog
                {
                    Description = "Select the folder to install SIREN in:",
                    SelectedPath = _dir.Text
                })
                {
                    if (fb.ShowDialog(this) == DialogResult.OK)
                        _dir.Text = Path.Combine(fb.SelectedPath, "SIREN");
                }
            };
            // Every edit re-reads the free space of the drive the path points to.
            _dir.TextChanged += (s, e) => UpdateSpace();
            box.Controls.Add(_dir);
            box.Controls.Add(browse);
            p.Controls.Add(box);

            _spaceRequired = new Label { Bounds = new Rectangle(20, 250, W - 40, 18) };
            _spaceAvailable = new Label { Bounds = new Rectangle(20, 270, W - 40, 18) };
            p.Controls.AddRange(new Control[] { _spaceRequired, _spaceAvailable });
            // The initial Text was set before the handler was attached, so this call fills the
            // space labels for the first time.
            UpdateSpace();
            return p;
        }

        Panel StartMenuPage()
        {
            var p = InnerPage("Choose Start Menu Folder", "Choose a Start Menu folder for the SIREN shortcuts.");
            p.Controls.Add(new Label
            {
                Text = "Select the Start Menu folder in which you would like to create the program's shortcuts. You can " +
                       "also enter a name to create a new folder.",
                Bounds = new Rectangle(20, 70, W - 40, 34)
            });

            _menuFolder = new TextBox { Text = "SIREN", Bounds = new Rectangle(20, 108, W - 40, 23) };
            _menuList = new ListBox { Bounds = new Rectangle(20, 136, W - 40, 146), IntegralHeight = false };
            try
            {
                // Lists existing Start Menu subfolders sorted case-insensitively; any exception,
                // such as a missing folder, is swallowed and leaves the list empty.
                foreach (var d in Directory.GetDirectories(Installer.ProgramsDir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    _menuList.Items.Add(d);
            }
            catch { }
            _menuList.SelectedIndexChanged += (s, e) =>
            {
                // Selecting an entry copies its name into the text box; typing in the box does not
                // change the selection.
                if (_menuList.SelectedItem is string name) _menuFolder.Text = name;
            };
            _noShortcuts = new CheckBox { Text = "Do not create shortcuts", Bounds = new Rectangle(20, 288, 300, 22) };
            // Disables both folder inputs while checked; RunWork then passes an empty menu name.
            _noShortcuts.CheckedChanged += (s, e) => _menuFolder.Enabled = _menuList.Enabled = !_noShortcuts.Checked;

            p.Controls.AddRange(new Control[] { _menuFolder, _menuList, _noShortcuts });
            return p;
        }

        Panel ConfirmUninstallPage()
        {
            var p = InnerPage("Uninstall SIREN", "Remove SIREN from your computer.");
            p.Controls.Add(new Label
            {
                Text = "SIREN will be uninstalled from the following folder. Click Uninstall to start the uninstallation.\n\n" +
                       "Your settings and login are kept.",
                Bounds = new Rectangle(20, 74, W - 40, 64)
            });
            p.Controls.Add(new Label { Text = "Uninstalling from:", Bounds = new Rectangle(20, 150, 110, 20) });
            // Shows the same SelfDir value that RunWork passes to Installer.Uninstall in uninstall
            // mode.
            p.Controls.Add(new TextBox { Text = Installer.SelfDir(), ReadOnly = true, Bounds = new Rectangle(130, 147, W - 150, 23) });
            return p;
        }

        Panel ProgressPage()
        {
            // Kept in a field because ShowPage, OnNext and FinishPage ordering all rely on
            // identifying this panel by reference.
            _progressPage = _uninstall
                ? InnerPage("Uninstalling", "Please wait while SIREN is being uninstalled.", out _progressTitle, out _progressSubtitle)
                : InnerPage("Installing", "Please wait while SIREN is being installed.", out _progressTitle, out _progressSubtitle);

            // PathLabel shortens long file paths in the middle instead of wrapping them.
            _status = new PathLabel { Bounds = new Rectangle(20, 74, W - 40, 18) };
            _bar = new ProgressBar { Bounds = new Rectangle(20, 96, W - 40, 22), Maximum = 100 };
            _showDetails = new Button { Text = "Show details", Bounds = new Rectangle(20, 128, 100, 25) };
            // Occupies the same spot as the Show details button; its height ContentH - 138 = 176
            // ends it at y=304. The click below swaps the button for the list one way only.
            _details = new ListBox { Bounds = new Rectangle(20, 128, W - 40, ContentH - 138), IntegralHeight = false, HorizontalScrollbar = true, Visible = false };
            _showDetails.Click += (s, e) => { _showDetails.Visible = false; _details.Visible = true; };

            _progressPage.Controls.AddRange(new Control[] { _status, _bar, _showDetails, _details });
            return _progressPage;
        }

        Panel FinishPage()
        {
            var p = _uninstall
                ? SidebarPage("Completing SIREN Uninstall", "SIREN has been uninstalled from your computer.\n\nClick Finish to close this wizard.", _sidebar, 230)
                : SidebarPage("Completing SIREN Setup", "SIREN has been installed on your computer.\n\nClick Finish to close Setup.", _finishArt, 60);
            // The uninstall finish page has no checkboxes, so _run and _desktop stay null; OnNext
            // reads them with ?. for that reason.
            if (_uninstall) return p;

            _run = new CheckBox { Text = "Run SIREN", Checked = true, BackColor = Color.White, Bounds = new Rectangle(176, 140, 300, 24) };
            _desktop = new CheckBox { Text = "Create desktop shortcut", Checked = true, BackColor = Color.White, Bounds = new Rectangle(176, 168, 300, 24) };
            p.Controls.Add(_run);
            p.Controls.Add(_desktop);
            _run.BringToFront(); _desktop.BringToFront();
            return p;
        }

        #endregion

        /// <summary>
        /// False when no maintenance page was built, since _remove is then null.
        /// </summary>
        bool UninstallChosen => _remove != null && _remove.Checked;

        void ShowPage(int index)
        {
            // Out-of-range requests are ignored, which covers Back from the first page.
            if (index < 0 || index >= _pages.Length) return;
            _pages[_page].Visible = false;
            _page = index;
            _pages[_page].Visible = true;

            bool onProgress = _pages[_page] == _progressPage;
            bool onFinish = _page == _pages.Length - 1;
            bool nextIsProgress = (_page + 1 < _pages.Length) && _pages[_page + 1] == _progressPage;
            // True only on the maintenance page with "Uninstall" selected, where Next hands off to
            // the uninstaller instead of advancing.
            bool actionPage = _pages[_page].Controls.Contains(_remove) && UninstallChosen;

            _back.Enabled = _page > 0 && !onProgress && !onFinish;
            // Caption precedence is Finish, then the maintenance uninstall action, then
            // Install/Uninstall on the page just before progress; e.g. on the start-menu page of
            // an install, "&Install".
            _next.Text = onFinish ? "&Finish" : actionPage ? "&Uninstall" : nextIsProgress ? (_uninstall ? "&Uninstall" : "&Install") : "&Next >";
            // On the progress page Next stays disabled until RunWork sets _workDone; Back and
            // Cancel stay disabled there throughout.
            _next.Enabled = !onProgress || _workDone;
            _cancel.Enabled = !onProgress && !onFinish;
            _back.Visible = !onFinish;
            _next.Focus();
        }

        void OnNext()
        {
            if (_page == _pages.Length - 1) // Finish
            {
                _finished = true;
                if (!_uninstall)
                {
                    // A failed desktop shortcut is ignored silently, while a failed launch shows a
                    // warning; the form closes either way.
                    if (_desktop?.Checked == true)
                        try { Installer.CreateDesktopShortcut(_dir.Text); } catch { }
                    if (_run?.Checked == true)
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = Path.Combine(_dir.Text, "SirenFN.exe"),
                                UseShellExecute = true,
                                WorkingDirectory = _dir.Text
                            });
                        }
                        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
                Close();
                return;
            }

            // Maintenance uninstall: if an Uninstall.exe exists in the installed folder it is
            // started with /uninstall and this wizard closes without waiting; otherwise uninstall
            // runs in-process with no progress callback. The wizard closes even after an error.
            if (_pages[_page].Controls.Contains(_remove) && UninstallChosen)
            {
                string dir = _installed?.Dir ?? "";
                string stub = Path.Combine(dir, "Uninstall.exe");
                try
                {
                    if (File.Exists(stub))
                        Process.Start(new ProcessStartInfo(stub, "/uninstall") { UseShellExecute = true });
                    else
                    {
                        Installer.Uninstall(_installed?.Dir ?? "", null);
                        MessageBox.Show(this, "SIREN has been uninstalled.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                // Set before Close() so OnFormClosing skips the quit confirmation.
                _finished = true;
                Close();
                return;
            }

            // Next is only enabled here after successful work, so this always moves on to the
            // finish page.
            if (_pages[_page] == _progressPage) // work done: go on to the finish page
            {
                ShowPage(_page + 1);
                return;
            }
            // The last page was handled above, so _page + 1 is in range. Install mode validates
            // the folder before starting; the uninstall confirmation page goes straight to the
            // work.
            if (_pages[_page + 1] == _progressPage)
            {
                if (!_uninstall && !ValidateDir()) return;
                RunWork();
                return;
            }
            // leaving the install-location page: validate the directory
            if (_pages[_page].Contains(_dir) && !ValidateDir()) return;
            ShowPage(_page + 1);
        }

        bool ValidateDir()
        {
            string d = _dir.Text.Trim();
            try
            {
                // Empty or relative paths are rejected, and GetFullPath throws on malformed ones;
                // both land in the catch and show the warning.
                if (d.Length == 0 || !Path.IsPathRooted(d)) throw new ArgumentException();
                // Writes back the normalized path, e.g. C:\Apps\..\SIREN becomes C:\SIREN; this
                // fires TextChanged and refreshes the space labels.
                _dir.Text = Path.GetFullPath(d);
                return true;
            }
            catch
            {
                MessageBox.Show(this, "Please choose a valid install folder.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        async void RunWork()
        {
            // Set before switching pages so closing the form is blocked from the moment the
            // progress page appears.
            _working = true;
            ShowPage(_page + 1); // switch to progress page
            string dir = _uninstall ? Installer.SelfDir() : _dir.Text;
            // Short-circuits in uninstall mode, where _noShortcuts and _menuFolder were never
            // built and are null.
            string menu = _uninstall || _noShortcuts.Checked ? "" : _menuFolder.Text.Trim();
            // The installer calls this from the worker thread, so updates are posted with
            // BeginInvoke. The percentage is clamped, e.g. 130 becomes 100 and -5 becomes 0, and a
            // null line updates only the bar.
            Action<int, string> report = (int pct, string line) => BeginInvoke(new Action(() =>
            {
                _bar.Value = Math.Max(0, Math.Min(100, pct));
                // Scrolls the details list so the newest line stays visible.
                if (line != null) { _status.Text = line; _details.Items.Add(line); _details.TopIndex = _details.Items.Count - 1; }
            }));
            try
            {
                // async void: exceptions thrown inside Task.Run resurface at this await and reach
                // the catch below rather than escaping.
                await Task.Run(() =>
                {
                    if (_uninstall) Installer.Uninstall(dir, report);
                    else Installer.Install(dir, menu, false, report);
                });
                await Task.Delay(300);
                _working = false;
                _workDone = true;
                _progressTitle.Text = _uninstall ? "Uninstallation Complete" : "Installation Complete";
                _progressSubtitle.Text = _uninstall ? "Uninstall was completed successfully." : "Setup was completed successfully.";
                _status.Text = "Completed";
                // Re-showing the same page recomputes the buttons now that _workDone is true,
                // which enables Next.
                ShowPage(_page);
            }
            catch (Exception ex)
            {
                // On failure _workDone stays false, so Next stays disabled; only the relabeled
                // Cancel lets the user leave, and _finished skips the quit prompt.
                _working = false;
                report(_bar.Value, "Error: " + ex.Message);
                MessageBox.Show(this, (_uninstall ? "Uninstall" : "Installation") + " failed:\n\n" + ex.Message +
                    (ex is UnauthorizedAccessException ? "\n\nTry another folder, or close SIREN and Fortnite first." : ""),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                _finished = true;
                _cancel.Text = "Close";
                _cancel.Enabled = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While work runs, user closes, including the title-bar button, are cancelled
            // silently; other close reasons are not intercepted.
            if (_working && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            else if (!_finished && !_workDone && e.CloseReason == CloseReason.UserClosing)
            {
                string msg = _uninstall ? "Are you sure you want to quit SIREN Uninstall?" : "Are you sure you want to quit SIREN Setup?";
                if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        void UpdateSpace()
        {
            if (_spaceRequired == null) return;
            // Adds a fixed 2 MiB to the payload, e.g. a 50 MiB payload shows "52.0 MB".
            _spaceRequired.Text = "Space required: " + FormatSize(Installer.PayloadSize() + 2L * 1024 * 1024);
            try
            {
                // The drive is taken from the resolved path; an empty or malformed path throws and
                // shows "-".
                string root = Path.GetPathRoot(Path.GetFullPath(_dir.Text));
                var di = new DriveInfo(root);
                _spaceAvailable.Text = "Space available: " + FormatSize(di.AvailableFreeSpace);
            }
            catch { _spaceAvailable.Text = "Space available: -"; }
        }

        /// <summary>
        /// Uses binary units with one decimal in the current culture, e.g. 1,610,612,736 bytes
        /// gives "1.5 GB" and 5,242,880 gives "5.0 MB".
        /// </summary>
        static string FormatSize(long bytes) =>
            bytes >= 1024L * 1024 * 1024 ? string.Format("{0:0.0} GB", bytes / (1024.0 * 1024 * 1024))
                                         : string.Format("{0:0.0} MB", bytes / (1024.0 * 1024));

        sealed class PathLabel : Label
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                // NoPrefix shows '&' literally instead of as a mnemonic, and PathEllipsis trims
                // the middle of a long path so the file name stays visible.
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PathEllipsis);
            }
        }
    }
}
