using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using Microsoft.Data.Sqlite;
using RenroVo.App;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;
using RenroVo.Data;
using RenroVo.Printing;
using RenroVo.Services;
using RenroVo.UI.Forms;

namespace RenroVo
{
    /// <summary>
    /// Arranque de RenroVo.exe: una sola instancia, primer uso, inicio de sesión y menú principal.
    /// </summary>
    internal static class Program
    {
        // El actualizador revisa este mutex para saber si el punto de venta sigue abierto.
        private const string MutexNombre = "Global\\Dalrarel.RenroVo.POS";
        /// <summary>
        /// Name of the file that a second launch writes its link into inside the data folder; the
        /// running copy's watcher reads it and deletes it.
        /// </summary>
        private const string ArchivoEnlace = "enlace-acceso.txt";

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var enlace = args.FirstOrDefault(a => a.StartsWith("renrovo://", StringComparison.OrdinalIgnoreCase));
            // With initiallyOwned true, nuevo comes back false when another process already
            // created the mutex. That path returns before the finally block, so ReleaseMutex runs
            // only when this process created the mutex.
            using (var mutex = new Mutex(true, MutexNombre, out bool nuevo))
            {
                // Mono no comparte los mutex con nombre entre procesos: el archivo con el id del
                // proceso abierto cubre ese caso.
                var pidArchivo = Path.Combine(AppPaths.DataDirectory, "renrovo.pid");
                // Either check is enough to treat this launch as a second copy. It then exits with
                // code 1 after passing on the link or showing a notice.
                if (!nuevo || OtraInstanciaAbierta(pidArchivo))
                {
                    // El enlace del correo se entrega al programa que ya está abierto.
                    if (enlace != null) File.WriteAllText(Path.Combine(AppPaths.DataDirectory, ArchivoEnlace), enlace);
                    else MessageBox.Show("Mi Carnicería ya está abierto en este equipo.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }
                // Records this process id so a later launch can detect it through
                // OtraInstanciaAbierta.
                File.WriteAllText(pidArchivo, Process.GetCurrentProcess().Id.ToString());
                // A --demo flag anywhere among the arguments turns on demo seeding.
                try { return Ejecutar(enlace, args.Contains("--demo")); }
                finally { try { File.Delete(pidArchivo); } catch { } mutex.ReleaseMutex(); }
            }
        }

        private static bool OtraInstanciaAbierta(string pidArchivo)
        {
            try
            {
                int id = int.Parse(File.ReadAllText(pidArchivo).Trim());
                // GetProcessById throws for an id with no process, and that lands in the catch. An
                // id equal to this process's own id never counts as another copy.
                using (var p = Process.GetProcessById(id)) return id != Process.GetCurrentProcess().Id && !p.HasExited;
            }
            catch { return false; }
        }

        internal static int Ejecutar(string enlace, bool demo)
        {
            // Win32NT gets the thermal printer; every other platform gets the CUPS printer.
            ITicketPrinter impresora = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? (ITicketPrinter)new ThermalTicketPrinter() : new CupsTicketPrinter();
            AppServices s;
            try { s = AppServices.Crear(impresora); }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo iniciar Mi Carnicería.\n\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed service setup exits with the same code 1 that a second launch uses.
                return 1;
            }
            // When no theme is stored, the theme falls back to "azul".
            UiTheme.AplicarTema(s.Config.Get(ConfigKeys.UiTema, "azul"));
            UiTheme.MonedaSimbolo = s.Config.MonedaSimbolo;
            // The launch link is offered once here. Links from later launches arrive through the
            // watcher set up on the next line, which is disposed at every exit from Ejecutar.
            OfrecerEnlace(enlace);
            using (VigilarEnlaces())
            {
                var primerUso = new FirstRunService(s.Factory);
                // The installation choice repeats until first use is marked complete. Cancelling
                // the choice ends the program with 0.
                while (primerUso.Pendiente)
                {
                    using (var eleccion = new InstallationChoiceForm())
                    {
                        if (eleccion.ShowDialog() != DialogResult.OK) return 0;
                        if (eleccion.Recover)
                        {
                            // Recuperar reemplaza la base recién creada y arranca de nuevo sobre la recuperada.
                            if (Recuperar(s)) return Ejecutar(null, demo);
                            // A cancelled or failed recovery returns to the installation choice.
                            continue;
                        }
                        if (eleccion.AddBranch)
                        {
                            // Sigue solo cuando la base quedó como sucursal del negocio.
                            using (var cuenta = new AccountCloudForm(s, null, null)) cuenta.ShowDialog();
                            // If the account form closes without binding the database to a branch,
                            // the choice is shown again.
                            if (s.Nube.State()?.Branch == null) continue;
                        }
                    }
                    primerUso.MarcarCompletado();
                }
                // This makes sure an administrator account exists before the first login.
                s.Auth.AsegurarUsuarioAdmin();
                if (demo) DemoSeeder.Sembrar(s);
                if (s.ErrorRespaldoAutomatico != null)
                    MessageBox.Show(s.ErrorRespaldoAutomatico, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Each pass is one session. Cancelling the login, or closing the menu without
                // asking to sign out, ends the program with 0. Signing out closes the session and
                // shows the login again.
                while (true)
                {
                    using (var login = new LoginForm(s))
                        if (login.ShowDialog() != DialogResult.OK) return 0;
                    using (var menu = new MainForm(s))
                    {
                        menu.ShowDialog();
                        if (!menu.CerrarSesionSolicitado) return 0;
                    }
                    s.Session.Cerrar();
                }
            }
        }

        /// <summary>
        /// Trae el último respaldo en la nube de una sucursal y lo instala en lugar de la base nueva,
        /// que todavía no tiene nada propio.
        /// </summary>
        private static bool Recuperar(AppServices s)
        {
            CloudReply dueno;
            using (var cuenta = new CloudBackupForm(s, null, null, false, true, "Recuperar la información de una sucursal"))
                if (cuenta.ShowDialog() != DialogResult.OK || (dueno = cuenta.VerifiedAccount) == null) return false;
            try
            {
                var sucursales = s.Nube.Branches(dueno);
                var nombre = PromptForm.Texto(null, "Recuperar información",
                    "Escribe la sucursal que vas a recuperar: " + string.Join(", ", sucursales.Select(b => b.Name)), sucursales.FirstOrDefault()?.Name, false);
                // The typed name is trimmed and matched without regard to case. An unknown name
                // returns false before anything is downloaded.
                var sucursal = sucursales.FirstOrDefault(b => string.Equals(b.Name, nombre?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (sucursal == null) return false;
                // La etapa queda junto a la carpeta de datos: InstallRestore la mueve en su lugar.
                var etapa = Path.Combine(Path.GetDirectoryName(AppPaths.DataDirectory), "recuperacion-" + Guid.NewGuid().ToString("N"));
                s.Nube.PrepareRestore(dueno, sucursal, etapa);
                // Clears pooled SQLite connections so that no pooled connection keeps the database
                // files open while they are deleted on the next line.
                SqliteConnection.ClearAllPools();
                // The pattern covers the database file and its SQLite side files, such as -wal and
                // -shm.
                foreach (var archivo in Directory.GetFiles(AppPaths.DataDirectory, "renrovo.db*")) File.Delete(archivo);
                BackupPackageService.InstallRestore(etapa, AppPaths.DataDirectory);
                // Records this process again as the running copy once the restored contents sit in
                // the data folder.
                File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "renrovo.pid"), Process.GetCurrentProcess().Id.ToString());
                return true;
            }
            catch (Exception ex)
            {
                // A failure while listing, downloading or installing shows a warning and returns
                // false, which sends the user back to the installation choice.
                MessageBox.Show("No se pudo recuperar la información.\n\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>renrovo://restablecer?solicitud=…&amp;codigo=… pasa al canal que lee la recuperación por correo.</summary>
        private static void OfrecerEnlace(string enlace)
        {
            if (string.IsNullOrEmpty(enlace)) return;
            var solicitud = Regex.Match(enlace, "[?&]solicitud=([^&]+)");
            // Each value runs up to the next & and is then unescaped. Both values are required.
            // For example, ?solicitud=AB%2BC&codigo=123 offers "AB+C" and "123".
            var codigo = Regex.Match(enlace, "[?&]codigo=([^&]+)");
            if (solicitud.Success && codigo.Success)
                AccessLinkChannel.Offer(Uri.UnescapeDataString(solicitud.Groups[1].Value), Uri.UnescapeDataString(codigo.Groups[1].Value));
        }

        /// <summary>Recoge los enlaces que otra instancia deja en la carpeta de datos.</summary>
        private static FileSystemWatcher VigilarEnlaces()
        {
            var vigia = new FileSystemWatcher(AppPaths.DataDirectory, ArchivoEnlace) { EnableRaisingEvents = true };
            FileSystemEventHandler leer = (o, e) =>
            {
                // One write can raise both Created and Changed. After the first run deletes the
                // file, the second read throws FileNotFoundException, an IOException, which is
                // ignored. A file that is still locked by the writer is skipped the same way.
                try { OfrecerEnlace(File.ReadAllText(e.FullPath).Trim()); File.Delete(e.FullPath); } catch (IOException) { }
            };
            vigia.Created += leer;
            vigia.Changed += leer;
            // The caller owns the watcher and disposes it.
            return vigia;
        }
    }
}
