/*
 * Drives the setup wizard by clicking its Next button and reading or setting its private fields
 * through reflection, and calls Installer directly for install and uninstall. Each test instance
 * gets its own temp root, and Dispose removes that folder and the per-user Uninstall key, so the
 * next test starts with no recorded install. Tests run one at a time, which matters because they
 * all share that registry key, the Start Menu and the desktop. Message boxes the wizard raises are
 * closed by a timer so a test doesn't wait on them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SirenSetup.Tests
{
    /// <summary>The wizard and the installer, in the HOME (and so the registry) that build.sh sets aside.</summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, named from a GUID in "N" form (32 hex digits, no
        /// dashes).
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "siren-setup-" + Guid.NewGuid().ToString("N"));

        public WizardTests()
        {
            // Gives the test thread a WinForms synchronization context, so continuations the form
            // posts run on this thread when Application.DoEvents pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            // false means a missing key throws nothing; a folder that can't be deleted is left
            // behind silently.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SIREN", false);
            try { Directory.Delete(_root, true); } catch { }
        }

        /// <summary>
        /// A field that no longer exists under this name makes GetField return null and the call
        /// throw.
        /// </summary>
        static T Field<T>(WizardForm f, string name) =>
            (T)typeof(WizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

        static void Next(WizardForm f)
        {
            // PerformClick runs the handler at once; DoEvents then handles messages it queued.
            Field<Button>(f, "_next").PerformClick();
            Application.DoEvents();
        }

        /// <summary>Closes the form without its quit question.</summary>
        static void Quit(WizardForm f)
        {
            typeof(WizardForm).GetField("_finished", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, true);
            f.Close();
            f.Dispose();
        }

        /// <summary>Runs act, closing each message box it shows; returns how many there were.</summary>
        static int ClosingMessageBoxes(Action act)
        {
            // Every tick closes all open forms other than the wizard and counts each one as a
            // message box.
            int closed = 0;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The Windows Forms timer ticks on this thread, so it only fires while act pumps
                // messages, for example inside a modal message box's loop.
                timer.Tick += (s, e) =>
                {
                    // ToList copies the set first, since closing a form changes OpenForms during
                    // the loop.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(x => !(x is WizardForm)).ToList())
                    {
                        box.Close();
                        closed++;
                    }
                };
                timer.Start();
                act();
            }
            // The using block has disposed the timer, so no tick runs after the count is taken.
            return closed;
        }

        static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        [Fact]
        public void Walks_through_the_install_by_its_buttons()
        {
            string dir = Path.Combine(_root, "SIREN");
            var f = new WizardForm(false);
            f.Show();
            Next(f);                                   // Welcome -> folder
            Field<TextBox>(f, "_dir").Text = dir;
            Next(f);                                   // -> Start Menu
            Assert.Equal("&Install", Field<Button>(f, "_next").Text);
            Next(f);                                   // -> Installing
            // The install runs in the background; polling _workDone with DoEvents for up to 60
            // seconds lets its progress updates run, and the assert below fails on timeout.
            var end = DateTime.UtcNow.AddSeconds(60);
            while (!Field<bool>(f, "_workDone") && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(Field<bool>(f, "_workDone"));
            Next(f);                                   // -> Finish
            // Unchecked so finishing doesn't start the installed launcher during the test.
            Field<CheckBox>(f, "_run").Checked = false;
            Next(f);                                   // Finish: desktop shortcut, close
            Assert.False(f.Visible);
            f.Dispose();

            // The extracted launcher must match the embedded resource's length exactly.
            Assert.Equal(Installer.PayloadSize(), new FileInfo(Path.Combine(dir, "SirenFN.exe")).Length);
            Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
            Assert.True(File.Exists(Path.Combine(Installer.ProgramsDir, "SIREN", "SIREN.url")));
            Assert.True(File.Exists(Path.Combine(Installer.ProgramsDir, "SIREN", "Uninstall SIREN.url")));
            // The desktop .url holds the exe as a file URI, the form WriteShortcut writes.
            Assert.Contains(new Uri(Path.Combine(dir, "SirenFN.exe")).AbsoluteUri, File.ReadAllText(Path.Combine(Desktop, "SIREN.url")));
            // The version is the setup assembly's version cut to three parts.
            Assert.Equal((dir, "1.0.34"), Installer.Installed());
            // The command must end with the quoted uninstaller path followed by the /uninstall
            // switch that Program looks for.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SIREN"))
                Assert.EndsWith("Uninstall.exe\" /uninstall", (string)key.GetValue("UninstallString"));
        }

        [Fact]
        public void Install_folder_must_be_a_full_path_and_is_normalised()
        {
            var f = new WizardForm(false);
            f.Show();
            Next(f);                                   // Welcome -> folder
            var dir = Field<TextBox>(f, "_dir");
            // An empty and a relative path must each raise exactly one message box and keep the
            // wizard on page 1.
            foreach (var bad in new[] { "", "relative" })
            {
                dir.Text = bad;
                Assert.Equal(1, ClosingMessageBoxes(() => Next(f)));
                Assert.Equal(1, Field<int>(f, "_page"));
            }

            // The "a\.." part is collapsed, so the box then holds _root\SIREN and the wizard moves
            // on to page 2.
            dir.Text = Path.Combine(_root, "a", "..", "SIREN");
            Next(f);
            Assert.Equal(2, Field<int>(f, "_page"));
            Assert.Equal(Path.Combine(_root, "SIREN"), dir.Text);
            Quit(f);
        }

        [Fact]
        public void An_existing_install_gets_the_maintenance_page_with_uninstall()
        {
            string dir = Path.Combine(_root, "SIREN");
            // An empty menu folder skips Start Menu shortcuts but still writes the registry entry
            // the wizard looks up.
            Installer.Install(dir, "", false, (p, l) => { });

            var f = new WizardForm(false);
            f.Show();
            Next(f);                                   // Welcome -> maintenance
            // DoEvents lets the radio button's change handler relabel the Next button before it is
            // checked.
            Field<RadioButton>(f, "_remove").Checked = true;
            Application.DoEvents();

            Assert.Equal("&Uninstall", Field<Button>(f, "_next").Text);
            // The folder box is filled from the recorded install location.
            Assert.Equal(dir, Field<TextBox>(f, "_dir").Text);
            Quit(f);
        }

        [Fact]
        public void Uninstall_removes_what_install_put_there_and_keeps_the_settings()
        {
            string dir = Path.Combine(_root, "SIREN");
            // A settings file in roaming AppData, which Uninstall must leave in place.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SirenFN", "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "{}");
            // A named Start Menu folder and a desktop shortcut are both created so that removing
            // them can be checked.
            Installer.Install(dir, "SIREN Test", true, (p, l) => { });
            Assert.True(File.Exists(Path.Combine(Desktop, "SIREN.url")));

            // A null report is replaced inside Uninstall by one that does nothing.
            Installer.Uninstall(dir, null);

            // The folder goes because both installed files are deleted and it is then empty; here
            // the uninstaller isn't the running process, so nothing is deferred.
            Assert.False(Directory.Exists(dir));
            Assert.False(Directory.Exists(Path.Combine(Installer.ProgramsDir, "SIREN Test")));
            Assert.False(File.Exists(Path.Combine(Desktop, "SIREN.url")));
            Assert.Null(Installer.Installed());
            Assert.True(File.Exists(settings));
        }
    }
}
