/*
 * Installs a bundled application for the current user, either from a small window or, when run
 * with /quiet, with no window. Install extracts a zip stored as a manifest resource into a
 * uniquely named staging folder beside the target. It checks key files and runs the bundled Python
 * as a start-up test. It then swaps the staging folder into place, moving any existing install to
 * a backup, creates shortcuts and writes a note file. Named mutexes stop the install while certain
 * other processes are active. Any failure after extraction starts restores the folders before
 * rethrowing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Installer : Form {
    /// <summary>
    /// Staging folders are made by appending a suffix to this path, so they share its parent folder
    /// and the later Directory.Move calls stay on one volume.
    /// </summary>
    static readonly string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenverioSimulator");
    readonly Button install = new Button { Text = "Installer Urban Rotor", Dock = DockStyle.Bottom, Height = 48, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(54, 108, 71), ForeColor = Color.White };
    readonly Label status = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(93, 112, 100), Font = new Font("Segoe UI", 10), Padding = new Padding(0, 14, 0, 0) };
    readonly CheckBox launch = new CheckBox { Text = "Ouvrir le simulateur après l’installation", Checked = true, Dock = DockStyle.Bottom, Height = 43, ForeColor = Color.FromArgb(35, 51, 46) };
    /// <summary>
    /// running blocks closing the window while Install works on a pool thread; installed turns the
    /// button into a close button after success.
    /// </summary>
    bool running, installed;

    public Installer() {
        Text = "Installer Urban Rotor";
        ClientSize = new Size(610, 380);
        MinimumSize = Size;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 246, 242);
        Padding = new Padding(30);
        var title = new Label { Text = "URBAN ROTOR", Dock = DockStyle.Top, Height = 43, ForeColor = Color.FromArgb(35, 51, 46), Font = new Font("Segoe UI", 18, FontStyle.Bold) };
        var sub = new Label { Text = "Hors ligne · Client en ligne · Hébergement · Tous les postes", Dock = DockStyle.Top, Height = 48, ForeColor = Color.FromArgb(54, 108, 71), Font = new Font("Segoe UI", 10) };
        status.Text = "Une application avec son moteur de vol et ses bibliothèques.\n\nInstallation pour votre compte, sans outils de développement.\nVos réglages personnels sont conservés.\n\nDossier : " + target;
        Controls.Add(status); Controls.Add(launch); Controls.Add(install); Controls.Add(sub); Controls.Add(title);
        // Both controls are disabled before the await, so a second click cannot start a concurrent
        // install.
        install.Click += async (s, e) => {
            if (installed) { Close(); return; }
            running = true; install.Enabled = false; launch.Enabled = false;
            try {
                status.Text = "Installation des composants du simulateur…";
                // Task.Run keeps the window responsive. The await resumes on the UI thread, so the
                // labels can be set directly, and an exception from Install reaches the catch
                // below.
                await Task.Run(() => Install());
                status.Text = "Installation terminée.\n\nLe raccourci Urban Rotor est sur votre Bureau.\nAu démarrage, choisissez votre poste dans l’application.";
                installed = true; install.Text = "Fermer";
                if (launch.Checked) {
                    Process.Start(new ProcessStartInfo(Path.Combine(target, "Urban Rotor.exe")) { UseShellExecute = true });
                }
            } catch (Exception error) {
                status.Text = "L’installation n’a pas pu terminer.\n\n" + error.Message;
                install.Text = "Réessayer";
            } finally {
                running = false; install.Enabled = true; launch.Enabled = true;
            }
        };
        // Cancelling the close keeps the window alive until the worker finishes and the finally
        // block clears running.
        FormClosing += (s, e) => { if (running) e.Cancel = true; };
    }

    /// <summary>
    /// Creates a .lnk at file that points at executable by calling the WScript.Shell COM object
    /// through reflection rather than a compiled interop type. The working directory is the
    /// executable's folder, and the icon is the executable's first icon (",0").
    /// </summary>
    static void Shortcut(string file, string executable) {
        var shell = Type.GetTypeFromProgID("WScript.Shell");
        object shellObject = Activator.CreateInstance(shell);
        object shortcutObject = null;
        try {
            shortcutObject = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shellObject, new object[] { file });
            var shortcut = shortcutObject.GetType();
            shortcut.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcutObject, new object[] { executable });
            shortcut.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcutObject, new object[] { Path.GetDirectoryName(executable) });
            shortcut.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcutObject, new object[] { executable + ",0" });
            shortcut.InvokeMember("Description", BindingFlags.SetProperty, null, shortcutObject, new object[] { "Tous les postes du simulateur Urban Rotor" });
            shortcut.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcutObject, null);
        } finally {
            // Releasing in finally frees both COM objects even if a property set or Save throws.
            // shortcutObject is still null when CreateShortcut itself failed.
            if (shortcutObject != null) Marshal.FinalReleaseComObject(shortcutObject);
            Marshal.FinalReleaseComObject(shellObject);
        }
    }

    static void Install() {
        try {
            // OpenExisting succeeds only while some process keeps a mutex of this name open, and
            // then the install stops at once. When no such mutex exists, it throws
            // WaitHandleCannotBeOpenedException, which is swallowed so the install continues.
            using (Mutex.OpenExisting("Local\\UrbanRotorServer9"))
                throw new InvalidOperationException("Arrêtez le serveur Urban Rotor avant la mise à jour, puis relancez cet installateur. Vos réglages seront conservés.");
        } catch (WaitHandleCannotBeOpenedException) { }
        // WaitOne(0) fails immediately if another process owns this mutex. An abandoned mutex
        // counts as acquired because its owner has already exited.
        bool createdNew; using (var mutex = new Mutex(false, "Local\\FenverioSimulator9", out createdNew)) {
        bool own = false; try { own = mutex.WaitOne(0); } catch (AbandonedMutexException) { own = true; }
        if (!own) throw new Exception("Fermez la fenêtre Urban Rotor, puis relancez l’installation.");
        try {
            // The 32-hex-digit Guid suffix gives each run its own staging folder, so leftovers
            // from an interrupted run cannot collide.
            string stage = target + ".installing-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(stage);
                string previous = null; bool replaced = false;
                try {
                    using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenverioPayload")) {
                    if (payload == null) throw new Exception("Le paquet intégré est absent.");
                    using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
                        foreach (var entry in archive.Entries) {
                            // Each entry is resolved to an absolute path that must lie inside
                            // stage, so an entry like "../x" aborts the install. The trailing
                            // separator in the test stops a sibling folder whose name merely
                            // begins with the stage name.
                            string full = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                            if (!full.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Chemin de paquet incorrect.");
                            // A name ending in "/" is a directory entry. ExtractToFile without
                            // overwrite throws if two entries name the same file.
                            if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(full); continue; }
                            Directory.CreateDirectory(Path.GetDirectoryName(full));
                            entry.ExtractToFile(full);
                            // Comparing the size on disk with the entry's uncompressed Length
                            // detects a short write.
                            if (new FileInfo(full).Length != entry.Length) throw new InvalidDataException("Taille incohérente pour " + entry.FullName);
                        }
                    }
                }
                    // This check and the Python test below run before the existing install is
                    // touched, so their failures leave it as it was.
                    if (!File.Exists(Path.Combine(stage, "Urban Rotor.exe")) || !File.Exists(Path.Combine(stage, "resources", "engine", "bin", "arducopter.exe"))) throw new Exception("Le simulateur intégré est incomplet.");
                    var python = Path.Combine(stage, "resources", "python", "python.exe");
                    // -B stops Python from writing .pyc files into the staging tree. A nonzero
                    // exit code, or a run longer than 30000 ms, fails the install.
                    var check = new ProcessStartInfo(python, "-B -c \"import pathlib, urllib.parse, aiohttp, mujoco\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = stage };
                    using (var process = Process.Start(check)) {
                        if (!process.WaitForExit(30000)) { process.Kill(); throw new InvalidDataException("Le contrôle du moteur Python a expiré."); }
                        if (process.ExitCode != 0) throw new InvalidDataException("Le moteur Python du paquet n’a pas passé le contrôle de démarrage.");
                    }
                    // The old install is moved rather than deleted. Its backup name joins the
                    // local time as yyyyMMdd-HHmmss with six hex characters of a Guid, so two
                    // backups in the same second stay distinct.
                    if (Directory.Exists(target)) {
                        var storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenverioSimulator", "Previous");
                        Directory.CreateDirectory(storage);
                        previous = Path.Combine(storage, "Application-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                        Directory.Move(target, previous);
                    }
                    // replaced records that target now holds the new files, which tells the
                    // rollback to move them out before restoring the backup.
                    Directory.Move(stage, target); replaced = true;
                    var exe = Path.Combine(target, "Urban Rotor.exe"); var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    Shortcut(Path.Combine(desktop, "Urban Rotor.lnk"), exe);
                    var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Urban Rotor"); Directory.CreateDirectory(programs);
                    Shortcut(Path.Combine(programs, "Urban Rotor.lnk"), exe);
                    File.WriteAllText(Path.Combine(target, "installation.txt"), "Urban Rotor9\r\nInstallé pour ce compte : " + DateTime.Now.ToString("s") + "\r\nRéglages séparés dans LocalAppData/FenverioSimulator.\r\n");
                } catch {
                    // On failure after the swap, the new files go back to stage, which the finally
                    // block deletes, and then the backup returns only if target is free. Failures
                    // before the swap skip both moves.
                    if (replaced && Directory.Exists(target)) Directory.Move(target, stage);
                    if (previous != null && Directory.Exists(previous) && !Directory.Exists(target)) Directory.Move(previous, target);
                    throw;
                } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
        } finally { mutex.ReleaseMutex(); }
        }
    }

    [STAThread]
    static int Main(string[] args) {
        // /quiet runs the same Install without a window. It reports a failure's message on
        // standard error and returns exit code 1.
        if (args.Contains("/quiet")) {
            try { Install(); return 0; } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Installer());
        return 0;
    }
}
