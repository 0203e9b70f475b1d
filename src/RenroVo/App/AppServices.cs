/*
 * Builds the application's service graph over one SQLite connection factory, then runs the startup
 * work: it retires the default PIN, makes an automatic backup and starts the online mail, report,
 * cloud and transfer services. Crear is the only construction path. It creates the repositories,
 * passes them to the services, and creates the session before the online services that take it.
 * The online services are wired to each other through delegates after they are constructed. One
 * 30-second Windows Forms timer drives their background ticks and also the transfer ticks added
 * later, so IniciarTraspasos must run after IniciarServiciosCorreo has created the timer, Nube and
 * CuentaCompartida.
 */
using System;
using RenroVo.Core.Interfaces;
using RenroVo.Data;
using RenroVo.Data.Database;
using RenroVo.Data.Repositories;
using RenroVo.Services;

namespace RenroVo.App
{
    /// <summary>Contenedor de servicios y estado de sesión de la aplicación.</summary>
    public class AppServices
    {
        /// <summary>
        /// One factory instance is shared by every repository created in Crear and by the online
        /// services.
        /// </summary>
        public IDbConnectionFactory Factory { get; private set; }
        public AuthService Auth { get; private set; }
        public PasswordRecoveryService Recuperacion { get; private set; }
        public UsuarioService Usuarios { get; private set; }
        public ProductoService Productos { get; private set; }
        public CajaService Caja { get; private set; }
        public VentaService Ventas { get; private set; }
        public ConfiguracionService Config { get; private set; }
        public ReporteService Reportes { get; private set; }
        public ProveedorService Proveedores { get; private set; }
        public CompraService Compras { get; private set; }
        public DespieceService Despieces { get; private set; }
        public CuentaService Cuentas { get; private set; }
        public PendienteService Pendientes { get; private set; }
        public ClienteService Clientes { get; private set; }
        public PromocionService Promociones { get; private set; }
        public BackupService Backup { get; private set; }
        public MantenimientoService Mantenimiento { get; private set; }
        public AuditoriaService Auditoria { get; private set; }
        public ITicketPrinter Printer { get; private set; }

        /// <summary>
        /// Null after a run that succeeded or was skipped; holds a readable message when the last
        /// automatic backup threw.
        /// </summary>
        public string ErrorRespaldoAutomatico { get; private set; }
        public AppSession Session { get; private set; }

        /// <summary>
        /// The printer is checked first, so a missing argument fails before any file or database
        /// work. The data location is made writable and the schema is initialized before any
        /// repository is built, because every repository uses the same factory.
        /// </summary>
        public static AppServices Crear(ITicketPrinter impresora)
        {
            if (impresora == null) throw new ArgumentNullException("impresora");
            var s = new AppServices();
            AppPaths.AsegurarUbicacionEscribible();
            s.Factory = new SqliteConnectionFactory(AppPaths.DatabasePath);
            DbInitializer.Inicializar(s.Factory);

            var usuarios = new UsuarioRepository(s.Factory);
            var categorias = new CategoriaRepository(s.Factory);
            var productos = new ProductoRepository(s.Factory);
            var inventario = new InventarioRepository(s.Factory);
            var caja = new CajaRepository(s.Factory);
            var ventas = new VentaRepository(s.Factory);
            var config = new ConfiguracionRepository(s.Factory);
            var auditoria = new AuditoriaRepository(s.Factory);
            var proveedores = new ProveedorRepository(s.Factory);
            var compras = new CompraRepository(s.Factory);
            var despieces = new DespieceRepository(s.Factory);
            var pendientes = new PendienteRepository(s.Factory);
            var clientes = new ClienteRepository(s.Factory);
            var cuentas = new CuentaRepository(s.Factory);
            var promociones = new PromocionRepository(s.Factory);
            var mantenimiento = new MantenimientoRepository(s.Factory);

            s.Printer = impresora;
            // Config is created before the services that receive it.
            s.Config = new ConfiguracionService(config);
            s.Auth = new AuthService(usuarios);
            // Recovery receives the Auth instance built on the line above, so Auth must be created
            // first.
            s.Recuperacion = new PasswordRecoveryService(usuarios, s.Auth, s.Config);
            s.Usuarios = new UsuarioService(usuarios);
            s.Productos = new ProductoService(productos, categorias, inventario, s.Config);
            s.Caja = new CajaService(caja);
            s.Ventas = new VentaService(ventas, productos, s.Config, s.Printer, cuentas);
            s.Reportes = new ReporteService(ventas, s.Config);
            s.Proveedores = new ProveedorService(proveedores);
            s.Compras = new CompraService(compras);
            s.Despieces = new DespieceService(despieces, productos);
            s.Cuentas = new CuentaService(cuentas, clientes);
            s.Pendientes = new PendienteService(pendientes);
            s.Clientes = new ClienteService(clientes);
            s.Promociones = new PromocionService(promociones);
            s.Backup = new BackupService(AppPaths.DatabasePath);
            s.Mantenimiento = new MantenimientoService(mantenimiento);
            s.Auditoria = new AuditoriaService(auditoria);
            // Session must exist before IniciarServiciosCorreo, which passes it to several online
            // services.
            s.Session = new AppSession();

            s.Auth.RetirarPinPredeterminado();
            // A backup failure does not stop startup; it is recorded in ErrorRespaldoAutomatico
            // instead.
            s.EjecutarRespaldoAutomatico();
            // Null for every argument means the built-in client, machine code and key values are
            // used.
            s.IniciarServiciosCorreo(null, null, null, null);
            // Must follow IniciarServiciosCorreo, because it uses the timer, Nube and
            // CuentaCompartida created there.
            s.IniciarTraspasos();
            return s;
        }

        /// <summary>
        /// Can be called again later; each call clears the previous error first.
        /// </summary>
        public void EjecutarRespaldoAutomatico()
        {
            ErrorRespaldoAutomatico = null;
            try
            {
                // The checks run in order: a pending first-run setup, then the respaldo.automatico
                // setting (true when unset), then whether a backup is due for the last recorded
                // date.
                if (new FirstRunService(Factory).Pendiente) return;
                if (!Config.GetBool("respaldo.automatico", true)) return;
                if (!Backup.DebeRespaldarHoy(Config.Get("respaldo.ultimo", ""))) return;
                string destino = Config.RespaldoCarpeta;
                // Falls back to the default backups directory when no folder is configured.
                if (string.IsNullOrWhiteSpace(destino)) destino = AppPaths.DefaultBackupsDirectory;
                // Keeps 14 backups when respaldo.conservar is not set.
                int conservar = Config.GetInt("respaldo.conservar", 14);
                Backup.CrearRespaldoYPodar(destino, conservar);
                // The date is saved only after the backup succeeds, so a failed run leaves
                // respaldo.ultimo unchanged and the next call tries again.
                Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception excepcion)
            {
                // Any exception becomes a message here and does not reach the caller.
                ErrorRespaldoAutomatico = "No se pudo completar el respaldo automático. " + excepcion.Message;
            }
        }

        public EmailAccessService CorreoAcceso { get; private set; }
        public EmailReportService Informes { get; private set; }
        public CloudBackupService Nube { get; private set; }
        public AccountServicesService CuentaCompartida { get; private set; }
        public OwnerAccountSession CuentaNube { get; private set; }

        /// <summary>
        /// Each argument is replaced by a built-in default when it is null, and Crear passes null
        /// for all four.
        /// </summary>
        private void IniciarServiciosCorreo(EmailAccessClient client, string machine,
            string modulus, string exponent)
        {
            CorreoAcceso = new EmailAccessService(
                Factory, Auth, Session, Config,
                client ?? new EmailAccessClient(
                    CloudBackupService.CloudUrl("https://pos.example/carniceria-local-acceso/api/v1/")),
                machine ?? RenroVo.Licensing.MachineFingerprint.ObtenerCodigo(),
                modulus ??
                    "yJw0uHtCaPeH8/LLc7ibgKBGBt7LTcvo7GKfXW9Hkkj3V0zbo+UXGp5aL6Nc8eOk4T61xmQoW6CSfALOvhacg2DThltk4ib17GDmfT0K43fFjOsb6/MGMEF1m9Dh93vZV8psoRTOijHETsuBvwI8RKJsRtFGn/I5YBWwfXejA7BO3qq9a1sAX/fe63Yy3HgYmROoJJDHH97Wl1iCfZxadIuSw2pmQ1/55bwDGr8+6HzM4ATjE1PEVP4N/SI66BpEp79ij+SN+cN8r5dVUWCPGBBdRY+F16giejhttqulIc5qu+NQVcJaoCoaqA4gBtDOjqJUGyCYGVA4kFJhZ+zxjme41rdHoGsejSMT04GLTUYgF5fRwdQE87tdnBzG6GPOi6qNdcKJyAKOAWaFSzxHQhz9Gf5XkC8fUkYldpvw2wfS0nL47iPC+d9QsVo3RiowO8D+HF7KHhQDy9G8l0mVtYehGpwmtyLMJYCTBIGwjZW0mbqqAv9qb1yw8JmW79ux",
                exponent ?? "AQAB", "carniceria-access-20261112");
            // The report identity is tied to the database path, and its Retire method is handed to
            // the report service below.
            var reportKey = new ReportIdentity(AppPaths.DatabasePath);
            Informes = new EmailReportService(Factory, reportKey,
                new EmailReportClient(
                    CloudBackupService.CloudUrl("https://pos.example/carniceria-local-informes/api/v1/")),
                Session, RenroVo.Licensing.MachineFingerprint.ObtenerCodigo(),
                !EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            Nube = new CloudBackupService(Factory, AppPaths.DataDirectory,
                typeof(AppServices).Assembly.GetName().Version.ToString(3),
                EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            // Reads Nube.BoundAccount through a lambda, so the current bound account is fetched
            // each time it is needed.
            CuentaNube = new OwnerAccountSession(Session, () => Nube.BoundAccount);
            // These delegates connect reports and cloud backup in both directions, which is only
            // possible once both objects exist.
            Informes.EnsureCloudPrimary = () => Nube.EnsureReportPrimary();
            Informes.RetireIdentity = reportKey.Retire;
            Nube.ReportProof = (method, canonical) => Informes.CloudProof(method, canonical);
            Nube.AfterPrimaryReplacement = Informes.RetireForCloudTransfer;
            Informes.AfterVerified = () => Nube.EnsureReportPrimary();
            CuentaCompartida = new AccountServicesService(Factory, Session, Auth, Config,
                CorreoAcceso, Informes, Nube, null,
                (user, detail) => Auditoria.Registrar(user,
                    "autorizacion", null, null, detail));
            // When an account is verified, its owner and mask are remembered in the cloud account
            // session.
            CuentaCompartida.AccountVerified = (owner, mask) => CuentaNube.Remember(owner, mask);
            // A Windows Forms timer ticks on the UI thread every 30000 ms. Notifications are
            // flushed on that thread, while the report and cloud ticks go to the thread pool.
            onlineTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            onlineTimer.Tick += (_, __) =>
            {
                CorreoAcceso.FlushNotifications();
                System.Threading.Tasks.Task.Run(() => Informes.Tick(DateTime.Now));
                System.Threading.Tasks.Task.Run(() => Nube.Tick(false));
            };
            onlineTimer.Start();
            // Runs the same work once right away, so startup does not wait 30 seconds for the
            // first tick.
            CorreoAcceso.FlushNotifications();
            System.Threading.Tasks.Task.Run(() => Informes.Tick(DateTime.Now));
            System.Threading.Tasks.Task.Run(() => Nube.Tick(false));
        }

        public TransferService Traspasos { get; private set; }

        private void IniciarTraspasos()
        {
            // The connection callback runs each time a connection is needed. It returns null
            // whenever there is no cloud state or no branch, which leaves transfers without a
            // connection.
            Traspasos = new TransferService(Factory,
                new TransferClient(null,
                    CloudBackupService.CloudUrl("https://pos.example/carniceria-local-traspasos/api/v1/")),
                () =>
                {
                    var state = Nube.State();
                    if (state == null || state.Branch == null) return null;
                    // Copies the device token and the account, business, branch, database, device
                    // and generation values from the current cloud state.
                    return new TransferConnection
                    {
                        DeviceToken = state.DeviceToken,
                        Context = new Kodomo.Access.Transfers.TransferContext
                        {
                            AccountId = state.AccountId,
                            BusinessId = state.Branch.BusinessId,
                            BusinessName = state.Branch.Business,
                            BranchId = state.Branch.Id,
                            BranchName = state.Branch.Name,
                            DatabaseId = state.Branch.DatabaseId,
                            DeviceId = state.DeviceId,
                            Generation = state.Branch.Generation
                        }
                    };
                }, Nube.IsPrimary, Session);
            // Lets the shared account service enable transfers for an owner and authority through
            // the transfer service.
            CuentaCompartida.ConfigureTransfers((owner, authority) =>
                Traspasos.HabilitarDesdeCuentaAsync(owner, authority));
            // Adds the transfer tick to the existing timer, so onlineTimer must already exist. One
            // immediate tick follows.
            onlineTimer.Tick += (_, __) => System.Threading.Tasks.Task.Run(() => Traspasos.TickAsync());
            System.Threading.Tasks.Task.Run(() => Traspasos.TickAsync());
        }
        /// <summary>
        /// Shared by both initialization methods and created in IniciarServiciosCorreo.
        /// </summary>
        private System.Windows.Forms.Timer onlineTimer;
    }
}
