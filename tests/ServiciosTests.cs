/*
 * Exercises the business services against a fresh setup from Ayudantes.Servicios in each test. The
 * tests cover sales with change and on credit, tax included or added, login lockout, user
 * validation, scale labels, cutting a primal into cuts, purchases, backups and license activation.
 * Each test builds its own products and users through the Ayudantes helpers and runs the service
 * call. It then reads state back through other services, such as stock through Productos or
 * balance through Cuentas, so the asserts check the stored effect and not only the return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenroVo.Core;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;
using RenroVo.Core.Models;
using RenroVo.Services;
using Xunit;

namespace RenroVo.Tests
{
    public class ServiciosTests
    {
        [Fact]
        public void VentaConEfectivoDeMasDevuelveElCambioYElCorteCuentaElEfectivoNeto()
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s, 500m);
            var p = Ayudantes.Producto(s, "101", 200m, 10m);

            decimal cambio;
            // A price of 200 × 1.5 gives a total of 300; paying 500 in cash leaves 200 of change,
            // returned through the out parameter.
            var venta = s.Ventas.RegistrarVenta(Ayudantes.Carrito(p, 1.5m), new List<PagoInput> { new PagoInput(MetodoPago.Efectivo, 500m) },
                0m, u.Id, s.Session.CajaActual.Id, null, null, out cambio);

            Assert.Equal(300m, venta.Total);
            Assert.Equal(200m, cambio);
            var resumen = s.Caja.CalcularResumen(s.Session.CajaActual.Id);
            // Cash counted for the shift is the 300 kept, not the 500 handed over; the expected
            // cash of 800 is that 300 plus the 500 given to Vendedor.
            Assert.Equal(300m, resumen.TotalEfectivo);
            Assert.Equal(800m, resumen.EfectivoEsperado);
            // Stock drops from 10 to 8.5 by the weight sold.
            Assert.Equal(8.5m, s.Productos.ObtenerPorId(p.Id).Existencia);
            // A sale of 200 paid with only 100 must throw instead of being recorded.
            Assert.Throws<InvalidOperationException>(() => s.Ventas.RegistrarVenta(Ayudantes.Carrito(p, 1m),
                new List<PagoInput> { new PagoInput(MetodoPago.Efectivo, 100m) }, 0m, u.Id, s.Session.CajaActual.Id, null, null, out cambio));
        }

        [Fact]
        public void ElImpuestoVaDentroDelTotalOSeSumaEncima()
        {
            var s = Ayudantes.Servicios();
            var p = Ayudantes.Producto(s, "102", 116m, 5m, "pieza");
            s.Config.Guardar("impuesto.activo", "1");
            s.Config.Guardar("impuesto.tasa", "0.16");
            s.Config.Guardar("impuesto.incluido", "1");
            // With tax included, the 116 already holds it: 116 / 1.16 = 100 base, so the tax is 16
            // and the total stays 116.
            var incluido = s.Ventas.CalcularTotales(Ayudantes.Carrito(p, 1m), 0m);
            Assert.Equal(116m, incluido.Total);
            Assert.Equal(16m, incluido.Impuesto);

            s.Config.Guardar("impuesto.incluido", "0");
            // With tax added on top and 16 passed as the second argument, Subtotal minus Descuento
            // must be 100, and 100 × 1.16 = 116 is the total.
            var encima = s.Ventas.CalcularTotales(Ayudantes.Carrito(p, 1m), 16m);
            Assert.Equal(100m, encima.Subtotal - encima.Descuento);
            Assert.Equal(116m, encima.Total);
            // An empty cart totals zero.
            Assert.Equal(0m, s.Ventas.CalcularTotales(new List<VentaLinea>(), 0m).Total);
        }

        [Fact]
        public void ElAccesoSeBloqueaTrasLosIntentosFallidosYAdminDebeCambiarSuContrasena()
        {
            var s = Ayudantes.Servicios();
            s.Auth.AsegurarUsuarioAdmin();
            // The default admin account can log in but is flagged to change its password.
            Assert.True(s.Auth.Login("admin", "admin123").RequiereCambioPassword);

            string error = null;
            // Each of the five wrong passwords returns null, and after the fifth one the error
            // reports the lockout.
            for (int i = 0; i < 5; i++) Assert.Null(s.Auth.Login("admin", "equivocada", out error));
            Assert.StartsWith("Acceso bloqueado temporalmente", error);
            // While the account is locked, even the correct password is refused with the same
            // error.
            Assert.Null(s.Auth.Login("admin", "admin123", out error));
            Assert.StartsWith("Acceso bloqueado temporalmente", error);
        }

        [Fact]
        public void UnUsuarioSinNombreSeRechaza()
        {
            var s = Ayudantes.Servicios();
            var ex = Assert.Throws<ArgumentException>(() =>
                s.Usuarios.Crear(new Usuario { Nombre = " ", NombreUsuario = "luis", RolId = 3 }, "Clave2024!", ""));
            Assert.Equal("El nombre es obligatorio.", ex.Message);
            // The rejected user must not be stored.
            Assert.Empty(s.Usuarios.Listar(true));
        }

        [Fact]
        public void LaEtiquetaDeBasculaSeLeeEnModoPesoYEnModoPrecio()
        {
            var s = Ayudantes.Servicios();
            var p = Ayudantes.Producto(s, "00123", 200m, 10m);
            s.Config.Guardar("balanza.activa", "1");
            s.Config.Guardar("balanza.divisor", "1000");
            var cfg = s.Productos.LeerBalanzaConfig();

            // In weight mode, a label built for 1.25 with divisor 1000 must decode to the product
            // with code 00123 and a quantity of 1.25.
            var codigo = EtiquetaBalanza.ConstruirCodigo("00123", 1.25m, cfg);
            var peso = s.Productos.InterpretarEscaneo(codigo);
            Assert.True(peso.EsBalanza);
            Assert.Equal(p.Id, peso.Producto.Id);
            Assert.Equal(1.25m, peso.Cantidad);

            s.Config.Guardar("balanza.tipo", "precio");
            s.Config.Guardar("balanza.divisor", "100");
            // In price mode, the label carries an amount of 150, and the quantity is that amount
            // over the product price: 150 / 200 = 0.75.
            var precio = s.Productos.InterpretarEscaneo(EtiquetaBalanza.ConstruirCodigo("00123", 150m, s.Productos.LeerBalanzaConfig()));
            Assert.Equal(0.75m, precio.Cantidad);

            decimal leido;
            // The scale reply holds 1250 in grams, which is read back as 1.25.
            Assert.True(BasculaWeightParser.TryExtraer("ST,GS,+0001250 g\r\n", "g", out leido));
            Assert.Equal(1.25m, leido);
            // An amount of 1000 under divisor 100 cannot be built into a label and throws.
            Assert.Throws<ArgumentException>(() => EtiquetaBalanza.ConstruirCodigo("00123", 1000m, s.Productos.LeerBalanzaConfig()));
        }

        [Fact]
        public void ElDespieceReparteElCostoDeLaPiezaEntreSusCortes()
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s);
            var pierna = Ayudantes.Producto(s, "201", 100m, 20m);
            var bistec = Ayudantes.Producto(s, "202", 300m, 0m);
            var molida = Ayudantes.Producto(s, "203", 100m, 0m);

            // Ten units of the primal, costing 1000 in total, yield 5 of one cut and 4 of another.
            var d = s.Despieces.Registrar(pierna.Id, 10m, 1000m, new List<DespieceSalida>
            {
                new DespieceSalida { ProductoId = bistec.Id, Cantidad = 5m },
                new DespieceSalida { ProductoId = molida.Id, Cantidad = 4m }
            }, null, u.Id);

            // Cost is shared by sale value: 5 × 300 = 1500 and 4 × 100 = 400, so the first cut
            // gets 1000 × 1500 / 1900 = 789.47, and the shares add back to 1000.
            Assert.Equal(1000m, d.Salidas.Sum(x => x.CostoAsignado));
            var b = d.Salidas.Single(x => x.ProductoId == bistec.Id);
            Assert.Equal(789.47m, b.CostoAsignado); // 1500 de 1900 en valor de venta
            // Waste is the input that the outputs do not account for: 10 − (5 + 4) = 1.
            Assert.Equal(1m, d.Merma);
            // The primal drops from 20 to 10, and the cut rises from 0 to 5.
            Assert.Equal(10m, s.Productos.ObtenerPorId(pierna.Id).Existencia);
            Assert.Equal(5m, s.Productos.ObtenerPorId(bistec.Id).Existencia);
        }

        [Fact]
        public void UnaVentaFiadaSubeElSaldoYUnAbonoLoBaja()
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s);
            var p = Ayudantes.Producto(s, "301", 100m, 10m, "pieza");
            int cliente = s.Clientes.Crear(new Cliente { Nombre = "Doña Rosa", LimiteCredito = 1000m });

            decimal cambio;
            // Three pieces at 100 go fully on credit, so the balance is 300 and 700 of the 1000
            // limit is left.
            s.Ventas.RegistrarVenta(Ayudantes.Carrito(p, 3m), new List<PagoInput> { new PagoInput(MetodoPago.Credito, 300m) },
                0m, u.Id, s.Session.CajaActual.Id, null, cliente, out cambio);
            Assert.Equal(300m, s.Cuentas.Saldo(cliente));
            Assert.Equal(700m, s.Cuentas.CreditoDisponible(cliente));

            // A payment of 120 lowers the balance to 180.
            s.Cuentas.RegistrarAbono(cliente, 120m, MetodoPago.Efectivo, u.Id, s.Session.CajaActual.Id, "abono");
            Assert.Equal(180m, s.Cuentas.Saldo(cliente));
            // Available credit is now 1000 − 180 = 820, so a 900 credit sale must throw.
            Assert.Throws<InvalidOperationException>(() => s.Ventas.RegistrarVenta(Ayudantes.Carrito(p, 7m),
                new List<PagoInput> { new PagoInput(MetodoPago.Credito, 900m) }, 0m, u.Id, s.Session.CajaActual.Id, null, cliente, out cambio));
        }

        [Fact]
        public void UnaCompraSubeLaExistenciaYActualizaElCosto()
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s);
            var p = Ayudantes.Producto(s, "401", 100m, 2m);
            // Buying 8 at 65 lifts stock from 2 to 10 and leaves 65 as the product cost.
            s.Compras.RegistrarCompra(null, new List<CompraLinea> { new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = 8m, CostoUnitario = 65m } }, null, true, u.Id);
            var leido = s.Productos.ObtenerPorId(p.Id);
            Assert.Equal(10m, leido.Existencia);
            Assert.Equal(65m, leido.Costo);
        }

        [Fact]
        public void UnRespaldoSeCreaSePodaYSeRestaura()
        {
            var s = Ayudantes.Servicios();
            var p = Ayudantes.Producto(s, "501", 100m, 2m);
            var carpeta = Ayudantes.CarpetaTemporal();
            for (int i = 0; i < 3; i++)
            {
                // The call keeps 2 backups while 3 are created, so pruning must drop one.
                var r = s.Backup.CrearRespaldoYPodar(carpeta, 2);
                // Dating each new file 10, 9 and 8 minutes back gives the files distinct, ordered
                // times even when they are created within the same instant.
                File.SetLastWriteTime(r, DateTime.Now.AddMinutes(i - 10));
            }
            var respaldos = s.Backup.ListarRespaldos(carpeta);
            Assert.Equal(2, respaldos.Count);

            // The product is removed after the backups are made, so a restore must bring it back
            // as active.
            s.Productos.Eliminar(p.Id);
            s.Backup.Restaurar(respaldos[0].FullName);
            Assert.True(s.Productos.ObtenerPorId(p.Id).Activo);
        }

        [Fact]
        public void UnaLlaveDeLicenciaQueNoEsDelFabricanteSeRechaza()
        {
            Ayudantes.UsarCarpetaDeDatos();
            var licencia = new LicenseService();
            string mensaje;
            // A key that was not issued for this product is refused with a message, the service
            // stays inactive, and a machine code is still available.
            Assert.False(licencia.Activar("ABCDE-FGHIJ-KLMNO", out mensaje));
            Assert.False(string.IsNullOrEmpty(mensaje));
            Assert.False(licencia.Activa);
            Assert.False(string.IsNullOrEmpty(licencia.CodigoMaquina));
        }
    }
}
