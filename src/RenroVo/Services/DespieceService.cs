/*
 * Validates and builds a cutting record: one origin product of a given quantity and cost turned
 * into several output cuts. Previsualizar and both Registrar overloads go through Construir, which
 * rejects bad input and copies each cut into a new Despiece. The preview then reloads each cut's
 * name and price from the product repository and spreads the cost with DespieceCosteo, saving
 * nothing; Registrar hands the built record to the despiece repository without that refresh.
 * Cancelar needs a non-blank reason, and Listar widens the date range to whole days.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>Caso de uso: despiece de reses y canales.
    /// El reparto del costo entre los cortes pasa por <see cref="DespieceCosteo"/>;
    /// este servicio valida y llama al repositorio.</summary>
    public class DespieceService
    {
        private readonly IDespieceRepository _despieces;
        private readonly IProductoRepository _productos;

        public DespieceService(IDespieceRepository despieces, IProductoRepository productos)
        {
            _despieces = despieces;
            _productos = productos;
        }

        /// <summary>Arma el despiece con los precios y el costo ya calculados,
        /// pero sin guardar nada. Sirve para la vista previa:
        /// ver cuánto saldría cada corte ANTES de confirmar.</summary>
        public Despiece Previsualizar(int productoOrigenId, decimal cantidadOrigen,
                                      decimal costoOrigen, IList<DespieceSalida> salidas)
        {
            // Nota and usuario stay null because a preview is never saved.
            var despiece = Construir(productoOrigenId, cantidadOrigen, costoOrigen, salidas, null, null);

            // Se refrescan nombre y precio de cada corte desde la base, para no mostrar un
            // precio viejo.
            foreach (var s in despiece.Salidas)
            {
                // Throws as soon as any cut's product is gone; the loop edits the copies made by
                // Construir, never the caller's lines.
                var producto = _productos.ObtenerPorId(s.ProductoId)
                    ?? throw new InvalidOperationException("Uno de los cortes ya no existe.");
                s.ProductoNombre = producto.Nombre;
                s.PrecioVenta = producto.PrecioVenta;
            }

            // Runs after the refresh, so the cuts it receives carry current names and prices.
            DespieceCosteo.Repartir(despiece.Salidas, despiece.CostoOrigen);
            return despiece;
        }

        /// <summary>
        /// Same as the full overload with no supplier.
        /// </summary>
        public Despiece Registrar(int productoOrigenId, decimal cantidadOrigen, decimal costoOrigen,
                                  IList<DespieceSalida> salidas, string? nota, int usuarioId)
            => Registrar(productoOrigenId, cantidadOrigen, costoOrigen, salidas, nota, usuarioId, null);

        public Despiece Registrar(int productoOrigenId, decimal cantidadOrigen, decimal costoOrigen,
                                  IList<DespieceSalida> salidas, string? nota, int usuarioId,
                                  int? proveedorId)
        {
            var despiece = Construir(productoOrigenId, cantidadOrigen, costoOrigen, salidas, nota, usuarioId);
            // Set here because Construir does not take a supplier.
            despiece.ProveedorId = proveedorId;
            return _despieces.Registrar(despiece);
        }

        public Despiece? ObtenerPorId(int id) => _despieces.ObtenerPorId(id);

        /// <summary>Anula un despiece. El motivo es obligatorio.</summary>
        public Despiece Cancelar(int despieceId, int usuarioId, string motivo)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException(
                    "Escriba por qué se cancela el despiece. Sin motivo, dentro de un mes "
                    + "nadie va a saber si fue un error de captura o carne que se echó a perder.");
            // Blank or whitespace-only reasons were rejected above; the stored reason is trimmed.
            return _despieces.Cancelar(despieceId, usuarioId, motivo.Trim());
        }

        /// <summary>
        /// Hasta becomes 23:59:59.9999999 of its own day and desde its midnight, so every record of
        /// both end days is included whatever time was passed.
        /// </summary>
        public List<Despiece> Listar(DateTime desde, DateTime hasta)
            => _despieces.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));

        /// <summary>Validaciones de negocio, con un mensaje claro para cada caso.</summary>
        private static Despiece Construir(int productoOrigenId, decimal cantidadOrigen, decimal costoOrigen,
                                          IList<DespieceSalida> salidas, string? nota, int? usuarioId)
        {
            // Checks run in order and the first failure throws, so the user sees one message at a
            // time.
            if (productoOrigenId <= 0)
                throw new ArgumentException("Elija la pieza que va a despiezar.");
            if (cantidadOrigen <= 0)
                throw new ArgumentException("La cantidad a despiezar debe ser mayor que cero.");
            if (costoOrigen <= 0)
                throw new ArgumentException("Capture lo que costó la pieza. Con costo cero, los "
                                            + "cortes quedarían sin costo y el margen de ganancia "
                                            + "dejaría de ser real.");
            if (salidas == null || salidas.Count == 0)
                throw new ArgumentException("Agregue al menos un corte de salida.");

            var despiece = new Despiece
            {
                ProductoOrigenId = productoOrigenId,
                CantidadOrigen = cantidadOrigen,
                CostoOrigen = costoOrigen,
                Nota = nota,
                UsuarioId = usuarioId,
            };

            // Tracks product IDs already seen: with two lines for product 7, the second one
            // throws.
            var vistos = new HashSet<int>();
            foreach (var s in salidas)
            {
                if (s.ProductoId <= 0)
                    throw new ArgumentException("Hay un corte sin producto seleccionado.");
                if (s.Cantidad <= 0)
                    throw new ArgumentException("Cada corte debe llevar una cantidad mayor que cero.");
                if (s.ProductoId == productoOrigenId)
                    throw new ArgumentException("Un corte no puede ser el mismo producto que la pieza de origen.");
                if (!vistos.Add(s.ProductoId))
                    throw new ArgumentException("El mismo corte aparece dos veces; júntelos en un solo renglón.");

                // Only ID, name, quantity and sale price are copied; anything else on the caller's
                // line is dropped.
                despiece.Salidas.Add(new DespieceSalida
                {
                    ProductoId = s.ProductoId,
                    ProductoNombre = s.ProductoNombre,
                    Cantidad = s.Cantidad,
                    PrecioVenta = s.PrecioVenta,
                });
            }

            // Checked after every cut is added; outputs equal to or below the origin pass, so a
            // 100 kg piece with cuts adding up to 100.5 kg is refused.
            if (despiece.CantidadSalida > despiece.CantidadOrigen)
                throw new ArgumentException(
                    $"Los cortes suman {despiece.CantidadSalida} y solo entraron {despiece.CantidadOrigen}. "
                    + "Revise las cantidades.");

            return despiece;
        }
    }
}
