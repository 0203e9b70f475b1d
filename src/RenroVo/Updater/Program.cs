/*
 * Installs a pending update of RenroVo.exe from four arguments: the running app's process id, the
 * executable path, the pending-update folder and a token. UpdateTrust checks the release.json
 * manifest, requires it to be newer than the current file version and checks the installer it
 * names. The updater then waits for the old process to exit and runs that installer silently and
 * elevated into the executable's folder. Finally it confirms the installed version. A global mutex
 * stops two updaters overlapping, and any failure is reported in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RenroVo.Updates;

namespace RenroVo.Updater
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Any other argument count exits silently, without a message.
            if (args.Length != 4) return;
            string executable = Path.GetFullPath(args[1]);
            string pending = Path.GetFullPath(args[2]);
            string readyFile = Path.Combine(pending, "ready-" + args[3]);
            // Format "N" accepts only 32 hex digits without hyphens, so the token cannot put path
            // separators into the ready file name.
            if (!Guid.TryParseExact(args[3], "N", out _) ||
                Path.GetFileName(executable) != "RenroVo.exe" || !File.Exists(executable)) return;
            bool restart = false;
            using (var sync = new Mutex(false, "Global\\Dalrarel.RenroVo.Update"))
            {
                bool locked = false;
                try
                {
                    // WaitOne(0) never blocks. An abandoned mutex means the previous holder ended
                    // without releasing it, so ownership is taken anyway.
                    try { locked = sync.WaitOne(0); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Ya hay otra actualización en curso.");
                    // The current version is read first so RequireUpgrade can refuse a release
                    // that is not newer.
                    var current = Version.Parse(FileVersionInfo.GetVersionInfo(executable).FileVersion);
                    var manifest = UpdateTrust.Verify(File.ReadAllBytes(Path.Combine(pending, "release.json")));
                    UpdateTrust.RequireUpgrade(manifest, current);
                    // The installer name comes from the manifest version, so only the file
                    // matching the checked manifest is run.
                    string pinned = Path.Combine(pending, "RenroVo-Setup-" + manifest.Version + ".exe");
                    UpdateTrust.VerifyFile(manifest, pinned);
                    using (var old = Process.GetProcessById(int.Parse(args[0])))
                    {
                        // The ready file is created only after every check above has passed.
                        File.WriteAllText(readyFile, "ready");
                        // Under Mono WaitForExit returns at once for a process this one did not
                        // start, so HasExited is polled for up to the same 120 s.
                        for (var limit = DateTime.UtcNow.AddSeconds(120); !old.HasExited && DateTime.UtcNow < limit;) Thread.Sleep(200);
                        if (!old.HasExited)
                            throw new IOException("El punto de venta sigue abierto. Se canceló la actualización.");
                    }
                    // Set once the old process has exited, so a later failure still reopens the
                    // existing executable.
                    restart = true;
                    var instances = Process.GetProcessesByName("RenroVo");
                    // Any running RenroVo process blocks the install, and the process handles are
                    // disposed even when this throws.
                    try { if (instances.Length != 0) throw new IOException("Hay otra ventana de Mi Carnicería abierta. No se instalará mientras esté en uso."); }
                    finally { foreach (var process in instances) process.Dispose(); }
                    // The app's single-instance mutex is taken and released at once. This only
                    // proves that no instance holds it and leaves it free for the restart.
                    using (var singleInstance = new Mutex(false, "Global\\Dalrarel.RenroVo.POS"))
                    {
                        bool acquired = false;
                        try { acquired = singleInstance.WaitOne(0); }
                        catch (AbandonedMutexException) { acquired = true; }
                        if (!acquired) throw new IOException("Otra sesión tiene abierto Mi Carnicería. Ciérrala antes de actualizar.");
                        singleInstance.ReleaseMutex();
                    }
                    // The open handle shares read only, which blocks writers while the file is
                    // rechecked and launched.
                    using (new FileStream(pinned, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        UpdateTrust.VerifyFile(manifest, pinned);
                        // runas asks for elevation, /DIR installs over the current folder, and the
                        // log goes to the pending folder.
                        var start = new ProcessStartInfo(pinned)
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            Arguments = "/SP- /SILENT /NORESTART /SUPPRESSMSGBOXES /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS " +
                                        "/DIR=\"" + Path.GetDirectoryName(executable) + "\" " +
                                        "/LOG=\"" + Path.Combine(pending, "instalacion.log") + "\""
                        };
                        using (var installer = Process.Start(start))
                        {
                            installer.WaitForExit();
                            if (installer.ExitCode != 0) throw new IOException("Windows no completó la instalación (código " + installer.ExitCode + ").");
                        }
                    }
                    // For example, manifest 2.4.0 with an installed 2.3.9 still fails here even
                    // though the installer returned 0.
                    var installed = Version.Parse(FileVersionInfo.GetVersionInfo(executable).FileVersion);
                    if (installed < new Version(manifest.Version)) throw new IOException("No se pudo confirmar la nueva versión instalada.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se completó la actualización.\n\n" + ex.Message +
                                    "\n\nEl respaldo previo se conserva. Si el sistema no abre, contacta a soporte; no restaures datos antiguos mientras haya ventas nuevas.",
                                    "Mi Carnicería — Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally { if (locked) sync.ReleaseMutex(); }
            }
            if (restart)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(executable)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(executable)
                    });
                }
                catch (Exception ex)
                {
                    // If the relaunch fails, the user is told to open the app manually.
                    MessageBox.Show("Abre Mi Carnicería desde su acceso directo.\n" + ex.Message);
                }
            }
        }
    }
}
