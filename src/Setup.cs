using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Minimal installer GUI: a small window appears, the user clicks Install, and
// the embedded app.zip is extracted in this same process while a progress bar
// shows how far it got. Passing /S runs the same install without a window.
public class Setup : Form
{
    ProgressBar bar;
    Label status;
    Thread worker;
    string target;
    string appPrograms;

    [STAThread]
    public static int Main(string[] args)
    {
        // The match is exact and case-sensitive: "/s" starts the window.
        bool silent = Array.IndexOf(args, "/S") >= 0;
        if (silent) return RunSilent(args);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Setup());
        return 0;
    }

    bool shortcutsFailed = false;

    public Setup()
    {
        Text = "Avenger Pro Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 150);

        status = new Label();
        status.Text = "Ready.";
        status.SetBounds(16, 20, 428, 22);

        bar = new ProgressBar();
        bar.SetBounds(16, 54, 428, 22);

        var btn = new Button();
        btn.Text = "Install";
        btn.SetBounds(340, 96, 104, 30);
        btn.Click += delegate {
            // Disabling the button keeps a second click from starting a second install thread.
            btn.Enabled = false;
            worker = new Thread(RunGui);
            // A background thread does not keep the process alive once the window closes.
            worker.IsBackground = true;
            worker.Start();
        };

        Controls.Add(status);
        Controls.Add(bar);
        Controls.Add(btn);
    }

    void SetText(string s)
    {
        // Controls may only be touched on the UI thread; BeginInvoke queues the update without
        // blocking the worker.
        if (InvokeRequired) BeginInvoke(new Action<string>(SetText), s);
        else status.Text = s;
    }

    void SetProgress(int pct)
    {
        if (InvokeRequired) BeginInvoke(new Action<int>(SetProgress), pct);
        else bar.Value = Math.Min(100, Math.Max(0, pct));
    }

    // -- shared install body ----------------------------------------------------

    // Extracts every entry of an already-opened zip into targetDir, preserving
    // the directory tree. Each file is staged with a .tmp name first and only
    // swapped into place once it is fully written. A failed attempt is retried
    // (up to 10 times) after killing the app, the likely owner of a lock.
    static void ExtractPayload(ZipArchive zip, string targetDir, Action<int, int> onProgress)
    {
        int total = zip.Entries.Count;
        int done = 0;
        foreach (var entry in zip.Entries)
        {
            // Zip directory entries end with '/'. Their folders are created from the file paths
            // below.
            if (entry.FullName.EndsWith("/")) continue; // folder marker

            // Zip names always use '/'. This turns them into a path under targetDir.
            string dest = Path.Combine(targetDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(dest);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            for (int attempt = 0; attempt < 10; attempt++)
            {
                string tmp = dest + ".tmp";
                try
                {
                    // Clears a .tmp left behind by an earlier failed run. Failure is ignored
                    // because FileMode.Create truncates it anyway.
                    if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }

                    // WriteThrough plus Flush(true) pushes the bytes to disk before the rename, so
                    // dest is never a partly written file.
                    using (var src = entry.Open())
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                    {
                        src.CopyTo(fs);
                        fs.Flush(true);
                    }

                    // Swap the finished file into place. If the old one is still
                    // locked, kill the app and try again once.
                    if (File.Exists(dest))
                    {
                        try { File.Delete(dest); }
                        catch { KillApp(); Thread.Sleep(400); File.Delete(dest); }
                    }
                    // File.Move fails when dest exists, which is why the old file is deleted just
                    // before.
                    File.Move(tmp, dest);
                    break;
                }
                catch (Exception)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    // After the tenth failure the exception propagates and the whole install
                    // aborts. Silent mode then returns 1 and the window shows the error.
                    if (attempt == 9) throw;
                    KillApp();
                    Thread.Sleep(500);
                }
            }

            done++;
            if (onProgress != null) onProgress(done, total);
        }
    }

    // Creates the Desktop / Start Menu shortcuts, writes an uninstall script and
    // registers the app in the user's Add/Remove Programs list. Failures are
    // logged, never thrown; shortcutsOk reports whether the shortcuts were made.
    static void PostInstall(string targetDir, string appProgramsDir, out bool shortcutsOk)
    {
        // Without icon.ico the exe's own icon is used.
        string exe = Path.Combine(targetDir, "Avenger Pro.exe");
        string ico = File.Exists(Path.Combine(targetDir, "icon.ico"))
            ? Path.Combine(targetDir, "icon.ico") : exe;

        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Avenger Pro.lnk");
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Avenger Pro.lnk");

        shortcutsOk = true;
        try
        {
            // The Start Menu Programs folder may not exist yet for this user.
            Directory.CreateDirectory(Path.GetDirectoryName(startMenu));
            MakeShortcut(desktop, exe, targetDir, ico, "Avenger Pro");
            MakeShortcut(startMenu, exe, targetDir, ico, "Avenger Pro");
            Log("shortcuts ok: " + desktop);
        }
        catch (Exception ex)
        {
            // Set if either shortcut fails, so the desktop one may exist even then.
            shortcutsOk = false;
            Log("shortcut creation failed: " + ex.Message);
        }

        // The script sits in the programs root, outside targetDir, so its rmdir of the install
        // folder does not remove the script while it runs.
        string uninst = Path.Combine(appProgramsDir, "AvengerPro-uninstall.bat");
        try
        {
            File.WriteAllLines(uninst, new[] {
                "@echo off",
                "taskkill /IM \"Avenger Pro.exe\" /F >nul 2>&1",
                "timeout /t 2 /nobreak >nul",
                "rmdir /S /Q \"" + targetDir + "\"",
                "del /Q \""+desktop+"\" 2>nul",
                "del /Q \""+startMenu+"\" 2>nul",
                "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AvengerPro\" /f >nul 2>&1",
                "(goto) 2>nul & del \"%~f0\""
            });
            Log("uninstaller written: " + uninst);
        }
        catch (Exception ex) { Log("uninstaller write failed: " + ex.Message); }

        try
        {
            var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AvengerPro");
            if (rk != null)
            {
                rk.SetValue("DisplayName", "Avenger Pro");
                rk.SetValue("DisplayIcon", exe);
                rk.SetValue("DisplayVersion", "1.1.9");
                rk.SetValue("Publisher", "Avenger Pro");
                // Quoted because the path may contain spaces.
                rk.SetValue("UninstallString", "\"" + uninst + "\"");
                rk.SetValue("QuietUninstallString", "\"" + uninst + "\" /S");
                rk.SetValue("InstallLocation", targetDir);
                // SetValue with an int stores a DWORD. These two hide Repair and Modify in the
                // uninstall list.
                rk.SetValue("NoRepair", 1);
                rk.SetValue("NoModify", 1);
                rk.Close();
            }
        }
        catch { /* registry entry is cosmetic; never fail an otherwise-good install over it */ }
    }

    // Finds a directory this process can actually create. Several candidates
    // are tried in order until one of them can be created and resolves to a
    // rooted, existing path.
    static string ProgramsRoot()
    {
        string local = "";
        try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        catch { }
        string sysDrive = Environment.GetEnvironmentVariable("SystemDrive");
        if (string.IsNullOrEmpty(sysDrive)) sysDrive = "C:";
        string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");

        string[] candidates = {
            string.IsNullOrEmpty(local) ? null : Path.Combine(local, "Programs"),
            string.IsNullOrEmpty(userProfile) ? null : Path.Combine(userProfile, "AppData", "Local", "Programs"),
            Path.Combine(sysDrive + "\\", "Users", "Public", "AvengerProPrograms"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Programs")
        };
        foreach (var c in candidates)
        {
            if (string.IsNullOrEmpty(c)) continue;
            try
            {
                var di = Directory.CreateDirectory(c);
                // Only a rooted path that really exists is accepted. Otherwise the next candidate
                // is tried.
                if (di != null && Path.IsPathRooted(di.FullName) && Directory.Exists(di.FullName))
                    return di.FullName;
            }
            catch { }
        }
        // Last resort: relative to the current directory.
        return Path.GetFullPath("Programs");
    }

    // Sets a working directory that definitely exists, trying several
    // candidates in order and keeping the first one that can be created and
    // entered.
    static void SafeCurrentDir()
    {
        string local = "", roaming = "";
        try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } catch { }
        try { roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } catch { }
        string sysDrive = Environment.GetEnvironmentVariable("SystemDrive");
        if (string.IsNullOrEmpty(sysDrive)) sysDrive = "C:";
        string[] candidates = {
            Path.GetTempPath(),
            string.IsNullOrEmpty(local) ? null : Path.Combine(local, "AvengerProSetup"),
            string.IsNullOrEmpty(roaming) ? null : Path.Combine(roaming, "AvengerProSetup"),
            Path.Combine(sysDrive + "\\", "AvengerProSetup"),
            AppDomain.CurrentDomain.BaseDirectory
        };
        foreach (var c in candidates)
        {
            if (string.IsNullOrEmpty(c)) continue;
            try
            {
                Directory.CreateDirectory(c);
                // Setting the directory throws when it cannot be entered, which moves on to the
                // next candidate. If every candidate fails, the working directory stays as it was.
                Environment.CurrentDirectory = c;
                return;
            }
            catch { }
        }
    }

    static int RunSilent(string[] args)
    {
        try
        {
            SafeCurrentDir();
            string appPrograms = ProgramsRoot();
            string target = InstallTarget(appPrograms);
            Log("silent setup start; target=" + target);
            KillApp();
            // taskkill returning does not mean the process's file handles are already closed.
            Thread.Sleep(600); // give taskkill a moment before we touch the files
            // With /CLEARDATA, wipe the app's user data folder but keep the
            // license files that live in it.
            if (Array.IndexOf(args, "/CLEARDATA") >= 0)
            {
                try {
                    string userData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Avenger Pro");
                    if (Directory.Exists(userData)) {
                        foreach (var entry in Directory.GetFileSystemEntries(userData)) {
                            string nm = Path.GetFileName(entry);
                            // Only top-level entries are checked, case-insensitively. A license
                            // file inside a subfolder is deleted with that folder.
                            if (nm.Equals("toxic-license.json",  StringComparison.OrdinalIgnoreCase) ||
                                nm.Equals("avenger-license.json", StringComparison.OrdinalIgnoreCase) ||
                                nm.Equals("ocean-license.json",    StringComparison.OrdinalIgnoreCase)) continue;
                            // Each entry is deleted on its own, so one locked file does not stop
                            // the rest of the wipe.
                            try { if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); } catch { }
                        }
                    }
                    Log("CLEARDATA: userData wiped (license kept)");
                } catch (Exception ex) { Log("CLEARDATA failed: " + ex.Message); }
            }
            // Already existing is fine; CreateDirectory does nothing then.
            Directory.CreateDirectory(target);

            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
            {
                // GetManifestResourceStream returns null when no resource is named "app.zip".
                if (payload == null) throw new Exception("payload missing from installer");
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                    ExtractPayload(zip, target, null);
            }

            bool shortcutsOk;
            PostInstall(target, appPrograms, out shortcutsOk);
            Log("silent install complete successfully");
            return 0;
        }
        catch (Exception ex)
        {
            Log("SILENT SETUP ERROR: " + ex.ToString());
            return 1;
        }
    }

    void RunGui()
    {
        try
        {
            // Move to a working directory that is known to exist before
            // anything else runs.
            SafeCurrentDir();

            appPrograms = ProgramsRoot();
            target = InstallTarget(appPrograms);
            Log("gui setup start; target=" + target);
            SetText("Installing Avenger Pro ...");

            // Close a running copy before replacing the app folder.
            KillApp();
            Thread.Sleep(500);

            // Same optional data wipe as silent mode (explicit /CLEARDATA only).
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "/CLEARDATA") >= 0)
            {
                try {
                    string userData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Avenger Pro");
                    if (Directory.Exists(userData)) {
                        foreach (var entry in Directory.GetFileSystemEntries(userData)) {
                            string nm = Path.GetFileName(entry);
                            if (nm.Equals("toxic-license.json",  StringComparison.OrdinalIgnoreCase) ||
                                nm.Equals("avenger-license.json", StringComparison.OrdinalIgnoreCase) ||
                                nm.Equals("ocean-license.json",    StringComparison.OrdinalIgnoreCase)) continue;
                            try { if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); } catch { }
                        }
                    }
                } catch { }
            }
            Directory.CreateDirectory(target);

            SetText("Extracting files ...");
            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
            {
                if (payload == null) throw new Exception("payload missing from installer");
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                    ExtractPayload(zip, target, (done, total) => {
                        // Only called after a real file is written, so done and total are both at
                        // least 1. The cast truncates: 1 of 3 gives 33, 12 of 12 gives 100.
                        int pct = (int)(done * 100d / total);
                        SetProgress(pct);
                    });
            }

            SetText("Finalizing shortcuts ...");
            bool shortcutsOk;
            PostInstall(target, appPrograms, out shortcutsOk);
            shortcutsFailed = !shortcutsOk;

            Log("gui install complete");
            SetText("Done.");
            string exe = Path.Combine(target, "Avenger Pro.exe");
            string note = shortcutsFailed
                ? "Avenger Pro installed, but a shortcut could not be created. Start it from:\n" + exe
                : "Avenger Pro installed successfully.";
            // Invoke waits for the UI thread, so the dialog is owned by the form and Close runs on
            // the thread that owns it.
            Invoke(new Action(delegate {
                DialogResult choice = MessageBox.Show(this, note + "\n\nStart Avenger Pro now?",
                    "Avenger Pro Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (choice == DialogResult.Yes) {
                    // Launch the app directly, starting in its install folder.
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        WorkingDirectory = target,
                        UseShellExecute = true
                    });
                }
                // Runs whichever button was chosen.
                Close();
            }));
        }
        catch (Exception ex)
        {
            Log("SETUP ERROR: " + ex.ToString());
            SetText("FAILED: " + ex.Message);
            Invoke(new Action(delegate {
                MessageBox.Show(this, "Installation failed:\r\n" + ex.Message,
                    "Avenger Pro Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }));
        }
    }

    // Resolves the install target path from the command line. A /DIR=<folder>
    // (or /D=<folder>) argument pins the target; without one the standard
    // per-user Programs directory is used.
    static string InstallTarget(string appPrograms)
    {
        const string FolderName = "AvengerPro";
        foreach (var a in Environment.GetCommandLineArgs())
        {
            // Case-insensitive + allow /D= too.
            string s = a.TrimStart('-', '/');
            // Skips arguments without '=' and ones whose key would be empty.
            int eq = s.IndexOf('=');
            if (eq <= 0) continue;
            string key = s.Substring(0, eq).ToUpperInvariant();
            if (key != "DIR" && key != "D") continue;
            // Quotes are removed first, then surrounding spaces.
            string raw = s.Substring(eq + 1).Trim('"').Trim();
            // Values of two characters or fewer are ignored and the scan goes on to later
            // arguments.
            if (raw.Length > 2)
            {
                raw = raw.TrimEnd('\\', '/');
                // A value already ending in the app folder is used as-is.
                if (string.Equals(Path.GetFileName(raw), FolderName, StringComparison.OrdinalIgnoreCase))
                    return raw;
                return Path.Combine(raw, FolderName);
            }
        }
        return Path.Combine(appPrograms, FolderName);
    }

    // Creates a real .lnk shortcut via WScript.Shell COM (late-bound, so no
    // reference to a separate .dll/.tlb is needed).
    static void MakeShortcut(string lnk, string exe, string workDir, string icon, string desc)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell");
        // GetTypeFromProgID returns null when the ProgID is not registered.
        if (t == null) throw new Exception("WScript.Shell is not registered");
        object shell = Activator.CreateInstance(t);
        try
        {
            var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var type = sc.GetType();
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            // ",0" selects the first icon resource in the file.
            type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon + ",0" });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { desc });
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        finally
        {
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); } catch { }
        }
    }

    static void KillApp()
    {
        // /F forces termination and /T also ends child processes. Each name is tried separately
        // and errors are ignored.
        string[] names = { "Avenger Pro.exe", "Avenger Pro.exe", "AvengerPro.exe", "TOXIC.exe" };
        foreach (var n in names)
        {
            try
            {
                var psi = new ProcessStartInfo("taskkill.exe", "/F /T /IM \"" + n + "\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                // Each taskkill is waited on for at most 3 s, so the four names cost at most about
                // 12 s.
                using (var p = Process.Start(psi))
                    p.WaitForExit(3000);
            }
            catch { }
        }
    }

    // Appends a timestamped line to the install log in the Programs folder.
    static void Log(string msg)
    {
        // ProgramsRoot runs again on every call, so each log line may create that folder, and the
        // log lands in the same root the install used unless /DIR moved the target. Logging
        // failures are swallowed so they never break the install.
        try { File.AppendAllText(Path.Combine(ProgramsRoot(), "AvengerPro-install.log"), DateTime.Now.ToString("s") + "  " + msg + Environment.NewLine); }
        catch { }
    }
}
