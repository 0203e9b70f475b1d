/*
 * Tests the SQLite layer directly on fresh databases: initialization reaches schema version 10 and
 * a second run changes nothing, a file with foreign tables is refused, a sale lowers stock, stores
 * its lines and payments and takes the next folio, and per-user overrides add to or take away from
 * role permissions. Esquema gives a database a fingerprint made of user_version, every schema SQL
 * text sorted by name, and the row counts of roles and permisos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using RenroVo.Core.Models;
using RenroVo.Data.Database;
using RenroVo.Data.Repositories;
using Xunit;

namespace RenroVo.Tests
{
    public class DatosTests
    {
        /// <summary>
        /// The two counts are joined with no separator (4 and 20 give "420"), which is enough
        /// because fingerprints are only compared with each other.
        /// </summary>
        private static string Esquema(SqliteConnectionFactory f)
        {
            using (var c = f.CreateOpenConnection())
                return c.ExecuteScalar<long>("PRAGMA user_version") + "|" +
                       string.Join("\n", c.Query<string>("SELECT sql FROM sqlite_master WHERE sql IS NOT NULL ORDER BY name")) + "|" +
                       c.ExecuteScalar<long>("SELECT COUNT(*) FROM roles") + c.ExecuteScalar<long>("SELECT COUNT(*) FROM permisos");
        }

        [Fact]
        public void UnaBaseNuevaQuedaEnLaVersion10YUnaSegundaCorridaNoCambiaNada()
        {
            string ruta;
            var f = Ayudantes.BaseNueva(out ruta);
            var antes = Esquema(f);
            Assert.StartsWith("10|", antes);
            // A second run must leave version, schema and seeded row counts as they were, so
            // seeding does not add roles or permissions twice.
            DbInitializer.Inicializar(f);
            Assert.Equal(antes, Esquema(f));
        }

        [Fact]
        public void UnArchivoConTablasAjenasSeRechaza()
        {
            var ruta = System.IO.Path.Combine(Ayudantes.CarpetaTemporal(), "otra.db");
            var f = new SqliteConnectionFactory(ruta);
            // A database holding only an unrelated facturas table.
            using (var c = f.CreateOpenConnection()) c.Execute("CREATE TABLE facturas (id INTEGER PRIMARY KEY)");
            var ex = Assert.Throws<InvalidOperationException>(() => DbInitializer.Inicializar(f));
            Assert.Equal("La base existente no pertenece a Mi Carnicería. Recupera únicamente el respaldo de este sistema.", ex.Message);
        }

        internal static int CrearUsuario(SqliteConnectionFactory f, string nombreUsuario, int rolId) =>
            new UsuarioRepository(f).Crear(new Usuario { Nombre = nombreUsuario, NombreUsuario = nombreUsuario, RolId = rolId, Activo = true, FechaCreacion = DateTime.Now });

        [Fact]
        public void UnaVentaBajaExistenciaGuardaLineasYPagosYTomaElSiguienteFolio()
        {
            string ruta;
            var f = Ayudantes.BaseNueva(out ruta);
            int usuario = CrearUsuario(f, "ana", 3);
            var productos = new ProductoRepository(f);
            int prod = productos.Crear(new Producto { Nombre = "Bistec", CodigoBarras = "750100", PrecioVenta = 200m, Costo = 120m, Existencia = 10m, Unidad = "kg" });
            int caja = new CajaRepository(f).AbrirCaja(usuario, 500m);
            var ventas = new VentaRepository(f);

            // Each sale is 1.5 kg at 200 for a subtotal of 300, paid with 300 in cash.
            Venta Vender() => ventas.Registrar(new Venta
            {
                UsuarioId = usuario, CajaSesionId = caja, Subtotal = 300m, Total = 300m,
                Detalles = { new DetalleVenta { ProductoId = prod, Descripcion = "Bistec", Cantidad = 1.5m, PrecioUnitario = 200m, CostoUnitario = 120m, Subtotal = 300m } },
                Pagos = { new PagoVenta { Metodo = "efectivo", Monto = 300m } }
            });
            var v1 = Vender();
            var v2 = Vender();

            // Two sales of 1.5 from a stock of 10 leave 10 − 3 = 7.
            Assert.Equal(7m, productos.ObtenerPorId(prod).Existencia);
            var leida = ventas.ObtenerPorId(v1.Id);
            Assert.Equal(1.5m, leida.Detalles.Single().Cantidad);
            Assert.Equal(300m, leida.Pagos.Single().Monto);
            Assert.Equal("efectivo", leida.Pagos.Single().Metodo);
            // Folios are compared by dropping the first character and reading the rest as a
            // number; the second sale must be exactly one higher.
            Assert.Equal(int.Parse(v1.Folio.Substring(1)) + 1, int.Parse(v2.Folio.Substring(1)));
        }

        [Fact]
        public void LosPermisosEfectivosSumanLoConcedidoYRestanLoNegado()
        {
            string ruta;
            var f = Ayudantes.BaseNueva(out ruta);
            var repo = new UsuarioRepository(f);
            int id = CrearUsuario(f, "jefe", 1);
            var permisos = repo.ListarPermisos();
            var negado = permisos.First(p => p.Clave == Permisos.CajaSalida);
            // Role 1 grants CajaSalida by itself.
            Assert.Contains(negado.Clave, repo.ObtenerPermisos(id));

            int cajero = CrearUsuario(f, "luis", 3);
            // Role 3 grants nothing, so any permission the cashier has must come from an override.
            Assert.Empty(repo.ObtenerPermisos(cajero));
            // An override of true grants the permission to the cashier, and false takes it away
            // from the administrator even though the role grants it.
            repo.EstablecerOverride(cajero, negado.Id, true);
            repo.EstablecerOverride(id, negado.Id, false);
            Assert.Equal(new[] { negado.Clave }, repo.ObtenerPermisos(cajero).ToArray());
            Assert.DoesNotContain(negado.Clave, repo.ObtenerPermisos(id));
            // The administrator keeps every permission but the denied one, so role 1 grants all of
            // them.
            Assert.Equal(permisos.Count - 1, repo.ObtenerPermisos(id).Count);

            // Null removes the override, and the role's grant is in force again.
            repo.EstablecerOverride(id, negado.Id, null);
            Assert.Contains(negado.Clave, repo.ObtenerPermisos(id));
            Assert.Equal("Administrador", repo.ObtenerPorId(id).RolNombre);
        }
    }
}
