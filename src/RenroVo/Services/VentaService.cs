using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Core.Dtos
{
    /// <summary>Un pago capturado en el cobro (un método y su monto).</summary>
    public class PagoInput
    {
        public MetodoPago Metodo { get; set; }
        public decimal Monto { get; set; }

        public PagoInput(MetodoPago metodo, decimal monto)
        {
            Metodo = metodo;
            Monto = monto;
        }
    }
}

namespace RenroVo.Services
{
    /// <summary>Caso de uso: cobrar, imprimir y devolver ventas.</summary>
    public class VentaService
    {
        private readonly IVentaRepository _ventas;
        private readonly IProductoRepository _productos;
        private readonly ConfiguracionService _config;
        private readonly ITicketPrinter _printer;
        private readonly ICuentaRepository _cuentas;

        public VentaService(IVentaRepository ventas, IProductoRepository productos, ConfiguracionService config,
            ITicketPrinter printer, ICuentaRepository cuentas)
        {
            _ventas = ventas;
            _productos = productos;
            _config = config;
            _printer = printer;
            _cuentas = cuentas;
        }

        /// <summary>
        /// Subtotal = suma de las líneas (ya con su descuento); el descuento general se resta una
        /// vez. Con impuesto incluido el total no cambia y el impuesto es la parte que va dentro;
        /// si no va incluido, se suma encima.
        /// </summary>
        public TotalesVenta CalcularTotales(IEnumerable<VentaLinea> lineas, decimal descuentoGeneral)
        {
            var t = new TotalesVenta();
            if (lineas != null)
                foreach (var l in lineas) t.Subtotal += l.Importe;
            t.Descuento = Math.Min(Math.Max(descuentoGeneral, 0m), t.Subtotal);
            var baseImponible = t.Subtotal - t.Descuento;
            t.Total = baseImponible;
            var tasa = _config.ImpuestoTasa;
            if (_config.ImpuestoActivo && tasa > 0)
            {
                if (_config.ImpuestoIncluido)
                    t.Impuesto = Math.Round(baseImponible - baseImponible / (1m + tasa), 2, MidpointRounding.AwayFromZero);
                else
                {
                    t.Impuesto = Math.Round(baseImponible * tasa, 2, MidpointRounding.AwayFromZero);
                    t.Total = baseImponible + t.Impuesto;
                }
            }
            return t;
        }

        /// <summary>
        /// Registra la venta. El cambio sale solo del efectivo, y el efectivo se guarda ya sin el
        /// cambio (lo que de verdad se queda en la caja).
        /// </summary>
        public Venta RegistrarVenta(List<VentaLinea> carrito, List<PagoInput> pagos, decimal descuentoGeneral,
            int usuarioId, int cajaId, int? pendienteId, int? clienteId, out decimal cambio)
        {
            var totales = CalcularTotales(carrito, descuentoGeneral);
            decimal pagado = 0m, efectivo = 0m;
            foreach (var p in pagos ?? new List<PagoInput>())
            {
                pagado += p.Monto;
                if (p.Metodo == MetodoPago.Efectivo) efectivo += p.Monto;
            }
            if (pagado + 0.0001m < totales.Total)
                throw new InvalidOperationException("El pago es menor al total.");
            cambio = Math.Max(0m, pagado - totales.Total);
            if (cambio > efectivo)
                throw new InvalidOperationException("Los pagos con tarjeta, transferencia o fiado no pueden superar el total.");

            var venta = new Venta
            {
                UsuarioId = usuarioId,
                CajaSesionId = cajaId,
                Subtotal = totales.Subtotal,
                Descuento = totales.Descuento,
                Impuesto = totales.Impuesto,
                Total = totales.Total,
                ClienteId = clienteId,
                PendienteId = pendienteId
            };
            foreach (var l in carrito)
            {
                // The cost is the product's current one, kept with the line for the profit reports.
                var producto = l.ProductoId > 0 ? _productos.ObtenerPorId(l.ProductoId) : null;
                venta.Detalles.Add(new DetalleVenta
                {
                    ProductoId = l.ProductoId,
                    Descripcion = l.Nombre,
                    Cantidad = l.Cantidad,
                    PrecioUnitario = l.PrecioUnitario,
                    CostoUnitario = producto != null ? producto.Costo : 0m,
                    Descuento = l.Descuento,
                    Subtotal = l.Importe
                });
            }
            // Cash goes first and as one entry, net of the change. The enum names lower-cased are
            // the stored methods: tarjeta, transferencia, credito.
            if (efectivo - cambio > 0)
                venta.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = efectivo - cambio });
            foreach (var p in pagos ?? new List<PagoInput>())
                if (p.Metodo != MetodoPago.Efectivo && p.Monto > 0)
                    venta.Pagos.Add(new PagoVenta { Metodo = p.Metodo.ToString().ToLowerInvariant(), Monto = p.Monto });

            return _ventas.Registrar(venta);
        }

        /// <summary>Arma el ticket de una venta con los datos del negocio y de la configuración.</summary>
        public TicketData ConstruirTicket(Venta venta, string cajero, decimal efectivo, decimal cambio)
        {
            var t = new TicketData
            {
                NegocioNombre = _config.NegocioNombre,
                Sucursal = _config.Get(ConfigKeys.NegocioSucursal),
                Direccion = _config.Get(ConfigKeys.NegocioDireccion),
                Telefono = _config.Get(ConfigKeys.NegocioTelefono),
                Rfc = _config.Get(ConfigKeys.NegocioRfc),
                Mensaje = _config.Get(ConfigKeys.TicketMensaje),
                MonedaSimbolo = _config.MonedaSimbolo,
                AnchoMm = _config.TicketAncho,
                Folio = venta.Folio,
                Fecha = venta.Fecha,
                Cajero = cajero,
                ClienteNombre = venta.ClienteNombre,
                Subtotal = venta.Subtotal,
                Descuento = venta.Descuento,
                Impuesto = venta.Impuesto,
                Total = venta.Total,
                Recibido = efectivo,
                Cambio = cambio,
                AbrirCajon = _config.AbrirCajon && efectivo > 0
            };
            foreach (var d in venta.Detalles)
                t.Lineas.Add(new TicketLinea { Nombre = d.Descripcion, Cantidad = d.Cantidad, PrecioUnitario = d.PrecioUnitario, Importe = d.Subtotal });
            foreach (var p in venta.Pagos)
            {
                t.Pagos.Add(new TicketPago { Metodo = p.Metodo, Monto = p.Monto });
                if (string.Equals(p.Metodo, "credito", StringComparison.OrdinalIgnoreCase)) t.Fiado += p.Monto;
            }
            // The balance is read after the sale, so it already includes this credit.
            if (t.Fiado > 0 && venta.ClienteId.HasValue)
                t.SaldoCliente = _cuentas.Saldo(venta.ClienteId.Value);

            // Logo as BusinessLogoEditor stores it: PNG for the preview, a raster per paper width.
            t.LogoPng = _config.Get("ticket.logo_png");
            t.LogoRaster = _config.Get(t.AnchoMm == 58 ? "ticket.logo_raster58" : "ticket.logo_raster80");
            return t;
        }

        public void ImprimirTicket(TicketData ticket) => _printer.Imprimir(ticket, _config.TicketImpresora);

        public string VistaPreviaTicket(TicketData ticket) => _printer.VistaPreviaTexto(ticket);

        /// <summary>Tickets de los días completos entre desde y hasta.</summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
            => _ventas.ListarTickets(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));

        public Venta ObtenerPorId(int id) => _ventas.ObtenerPorId(id);

        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrar, int? cajaId)
            => _ventas.Cancelar(ventaId, usuarioId, motivo, reintegrar, cajaId);
    }
}
