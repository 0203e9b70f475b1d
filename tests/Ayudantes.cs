using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using RenroVo.App;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;
using RenroVo.Data;
using RenroVo.Data.Database;
using RenroVo.Printing;
using Xunit;

// AppPaths guarda la carpeta de datos en un campo estático: las pruebas corren una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroVo.Tests
{
    /// <summary>Bases y carpetas temporales para las pruebas.</summary>
    internal static class Ayudantes
    {
        // Mono entrega las continuaciones async de todas las ventanas al hilo donde creó su contexto
        // de sincronización, una vez por proceso: las pruebas con ventanas corren todas en este hilo,
        // como el hilo principal del programa.
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> ColaDeVentanas = IniciarHiloDeVentanas();

        private static System.Collections.Concurrent.BlockingCollection<Action> IniciarHiloDeVentanas()
        {
            var cola = new System.Collections.Concurrent.BlockingCollection<Action>();
            var hilo = new System.Threading.Thread(() =>
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
                foreach (var accion in cola.GetConsumingEnumerable()) accion();
            }) { IsBackground = true };
            hilo.SetApartmentState(System.Threading.ApartmentState.STA);
            hilo.Start();
            return cola;
        }

        public static void EnHiloDeVentanas(Action cuerpo)
        {
            Exception error = null;
            using (var listo = new System.Threading.ManualResetEventSlim())
            {
                ColaDeVentanas.Add(() => { try { cuerpo(); } catch (Exception ex) { error = ex; } finally { listo.Set(); } });
                listo.Wait();
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static string CarpetaTemporal()
        {
            var dir = Path.Combine(Path.GetTempPath(), "renrovo-pruebas", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>La carpeta del proyecto (la que tiene stubs/), subiendo desde las pruebas compiladas.</summary>
        public static string Raiz()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Una base nueva ya inicializada, como la deja el arranque.</summary>
        public static SqliteConnectionFactory BaseNueva(out string ruta)
        {
            ruta = Path.Combine(CarpetaTemporal(), "renrovo.db");
            var factory = new SqliteConnectionFactory(ruta);
            DbInitializer.Inicializar(factory);
            return factory;
        }

        /// <summary>AppPaths decide la carpeta de datos una vez por proceso; cada prueba usa la suya.</summary>
        public static string UsarCarpetaDeDatos(string dir = null)
        {
            dir = dir ?? CarpetaTemporal();
            typeof(AppPaths).GetField("_dataDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, dir);
            return dir;
        }

        /// <summary>
        /// Los servicios como los arma el arranque, sobre una carpeta de datos nueva. Sin nube de
        /// prueba, las URL apuntan a un puerto cerrado de este equipo.
        /// </summary>
        public static AppServices Servicios(string dir = null)
        {
            if (Environment.GetEnvironmentVariable("RENROVO_CLOUD_URL") == null)
                Environment.SetEnvironmentVariable("RENROVO_CLOUD_URL", "http://127.0.0.1:9/");
            UsarCarpetaDeDatos(dir);
            return AppServices.Crear(new CupsTicketPrinter());
        }

        /// <summary>Admin con sesión iniciada y caja abierta, listo para vender.</summary>
        public static Usuario Vendedor(AppServices s, decimal fondo = 500m)
        {
            s.Auth.AsegurarUsuarioAdmin();
            var u = s.Auth.Login("admin", "admin123");
            s.Session.Iniciar(u, s.Auth.ObtenerPermisos(u.Id));
            s.Session.CajaActual = s.Caja.AbrirCaja(u.Id, fondo);
            return u;
        }

        /// <summary>Una línea de venta del producto a su precio.</summary>
        public static List<VentaLinea> Carrito(Producto p, decimal cantidad) => new List<VentaLinea>
        {
            new VentaLinea { ProductoId = p.Id, Nombre = p.Nombre, Unidad = p.Unidad, PrecioUnitario = p.PrecioVenta, PrecioNormal = p.PrecioVenta, Cantidad = cantidad }
        };

        /// <summary>Repite la condición hasta que se cumple (10 s a lo más), como quien espera el trabajo en segundo plano.</summary>
        public static async Task Hasta(Func<Task<bool>> condicion)
        {
            for (int i = 0; i < 100; i++) { if (await condicion()) return; System.Threading.Thread.Sleep(100); }
            throw new TimeoutException("La condición no se cumplió.");
        }

        public static Producto Producto(AppServices s, string clave, decimal precio, decimal existencia, string unidad = "kg")
        {
            var p = new Producto { Clave = clave, CodigoBarras = "75" + clave, Nombre = "Producto " + clave, PrecioVenta = precio, Costo = precio / 2, Existencia = existencia, Unidad = unidad };
            p.Id = s.Productos.Crear(p);
            return p;
        }
    }
}
