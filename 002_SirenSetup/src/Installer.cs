/*
 * Installs and removes the launcher for the current user. Install copies the launcher out of this
 * program's own resources, copies this program beside it as the uninstaller, writes .url shortcuts
 * and fills the Uninstall key under HKCU. Installed reads the same key, and Uninstall takes the
 * Start Menu folder from it before deleting files and then the key, so that key is the state
 * shared by install, the wizard and removal. Progress goes out through a callback as a percent and
 * a text line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace SirenSetup
{
    /// <summary>
    /// Installs the payload (the launcher, SirenFN.exe, embedded by the build) for the current user,
    /// records the install in the per-user Uninstall entry of the registry, and removes it again.
    /// </summary>
    static class Installer
    {
        /// <summary>
        /// Install and Uninstall build every file path from these names.
        /// </summary>
        const string AppName = "SIREN", ExeName = "SirenFN.exe", UninstallerName = "Uninstall.exe";
        /// <summary>
        /// Under HKCU, so writing it needs no administrator rights.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SIREN";
        // Shortcuts are written as .url files: Windows shows them as shortcuts, and no COM is needed.
        const string Shortcut = AppName + ".url", UninstallShortcut = "Uninstall " + AppName + ".url";

        static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>The recorded install's folder and version, or null when there is none.</summary>
        public static (string Dir, string Version)? Installed()
        {
            // A missing key or an empty InstallLocation counts as no install; a missing
            // DisplayVersion becomes "".
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                var dir = key?.GetValue("InstallLocation") as string;
                if (string.IsNullOrEmpty(dir)) return null;
                return (dir, key.GetValue("DisplayVersion") as string ?? "");
            }
        }

        /// <summary>
        /// The name must match the manifest resource name exactly, e.g. "SirenFN.exe"; a missing
        /// resource throws instead of returning null.
        /// </summary>
        public static Stream OpenResource(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new FileNotFoundException("Missing resource", name);

        /// <summary>
        /// Resolves to %LocalAppData%\Programs\SIREN; the Create option makes the base folder when
        /// it is absent.
        /// </summary>
        public static string DefaultDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Programs", AppName);

        /// <summary>The per-user Start Menu Programs folder.</summary>
        public static string ProgramsDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Microsoft", "Windows", "Start Menu", "Programs");

        static string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);

        /// <summary>
        /// The folder of the running setup or uninstaller.
        /// </summary>
        public static string SelfDir() => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static long PayloadSize()
        {
            using (var s = OpenResource(ExeName)) return s.Length;
        }

        /// <summary>
        /// Unpacks the payload into dir, puts the uninstaller beside it, creates the Start Menu
        /// shortcuts unless menuFolder is empty, and records the install. report gets a percent
        /// and a line, or null for the bar alone.
        /// </summary>
        public static void Install(string dir, string menuFolder, bool desktopShortcut, Action<int, string> report)
        {
            // Does nothing when dir exists; File.Create below then overwrites an earlier launcher.
            Directory.CreateDirectory(dir);
            report(0, "Output folder: " + dir);

            string exe = Path.Combine(dir, ExeName);
            report(0, "Extract: " + ExeName);
            using (var src = OpenResource(ExeName))
            using (var dst = File.Create(exe))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    done += n;
                    // Extraction spans 0 to 85 percent: 40 MB of an 80 MB payload reports 42.
                    // Multiplying the long before dividing keeps precision, and Max(1, ...) avoids
                    // a division by zero for an empty resource.
                    report((int)(done * 85 / Math.Max(1, src.Length)), null);
                }
            }

            string self = Assembly.GetExecutingAssembly().Location;
            string uninstaller = Path.Combine(dir, UninstallerName);
            // When this program already runs as dir\Uninstall.exe it is not copied onto itself;
            // paths are compared ignoring case.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninstaller, true);
            report(90, "Created uninstaller: " + uninstaller);

            // Stays empty when no menu folder is chosen, and that empty value in the registry
            // tells Uninstall there are no Start Menu shortcuts.
            string menuDir = "";
            if (menuFolder.Length > 0)
            {
                // The full path is kept, so Uninstall later gets an absolute folder.
                menuDir = Directory.CreateDirectory(Path.Combine(ProgramsDir, menuFolder)).FullName;
                WriteShortcut(Path.Combine(menuDir, Shortcut), exe, exe);
                report(94, "Create shortcut: " + Path.Combine(menuDir, Shortcut));
                // Points at the uninstaller but shows the launcher's icon.
                WriteShortcut(Path.Combine(menuDir, UninstallShortcut), uninstaller, exe);
                report(96, "Create shortcut: " + Path.Combine(menuDir, UninstallShortcut));
            }
            if (desktopShortcut) CreateDesktopShortcut(dir);

            // CreateSubKey opens an existing key too, so a reinstall overwrites the values.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", AppName);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("StartMenuFolder", menuDir);
                // In KB as a DWORD: an 81920000-byte launcher gives 80000.
                key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
                // With NoModify and NoRepair set, Windows' list of installed programs offers only
                // removal.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            report(100, "Registered " + AppName + " " + Version);
        }

        /// <summary>
        /// Removes what Install put in dir, the shortcuts and the registry entry. The user's
        /// settings (in %AppData%\SirenFN) are kept.
        /// </summary>
        public static void Uninstall(string dir, Action<int, string> report)
        {
            // Callers may pass null to skip progress reports.
            report = report ?? ((p, l) => { });
            string menuDir;
            // Read first, because the key is deleted at the end.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                menuDir = key?.GetValue("StartMenuFolder") as string ?? "";

            if (menuDir.Length > 0)
            {
                Delete(Path.Combine(menuDir, Shortcut), 10, report);
                Delete(Path.Combine(menuDir, UninstallShortcut), 20, report);
                // The menu folder goes only when empty, so anything else in it keeps it.
                if (Directory.Exists(menuDir) && Directory.GetFileSystemEntries(menuDir).Length == 0) Directory.Delete(menuDir);
            }
            // Removed whether or not Install made it; Delete skips missing files.
            Delete(Path.Combine(DesktopDir, Shortcut), 30, report);
            Delete(Path.Combine(dir, ExeName), 70, report);

            string uninstaller = Path.Combine(dir, UninstallerName);
            // When Uninstall.exe is the running process, deleting it throws IOException or
            // UnauthorizedAccessException, and that file and the folder are left to
            // DeleteAfterExit; other exceptions propagate.
            try
            {
                Delete(uninstaller, 90, report);
                // Removed only when empty, so files that are not Install's keep the folder.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
            }
            catch (IOException) { DeleteAfterExit(uninstaller, dir); }
            catch (UnauthorizedAccessException) { DeleteAfterExit(uninstaller, dir); }

            // false: an already missing key throws nothing.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            report(100, "Removed the registry entry");
        }

        public static void CreateDesktopShortcut(string dir)
        {
            string exe = Path.Combine(dir, ExeName);
            WriteShortcut(Path.Combine(Directory.CreateDirectory(DesktopDir).FullName, Shortcut), exe, exe);
        }

        static void WriteShortcut(string path, string target, string icon)
        {
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri +
                "\r\nIconFile=" + icon + "\r\nIconIndex=0\r\n");
        }

        /// <summary>
        /// A missing file is skipped without a report, so the percentages can jump.
        /// </summary>
        static void Delete(string path, int percent, Action<int, string> report)
        {
            if (!File.Exists(path)) return;
            File.Delete(path);
            report(percent, "Delete file: " + path);
        }

        /// <summary>The running uninstaller can't delete itself on Windows: a hidden command does it once this process has exited.</summary>
        static void DeleteAfterExit(string file, string dir)
        {
            // The 2-second timeout is what puts the delete after this process exits; rmdir without
            // /s removes the folder only when it is empty.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & del /f /q \"" + file + "\" & rmdir \"" + dir + "\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
    }
}
