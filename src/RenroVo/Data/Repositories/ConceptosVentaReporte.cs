/*
 * Builds, for each sale summary of a report, a multi-line text of its items using a single query
 * per call. The rows are grouped by sale id in memory and matched to the summaries by Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using RenroVo.Core.Dtos;

namespace RenroVo.Data.Repositories
{
    // Carga los conceptos de cada venta completada del periodo
    // y los adjunta al resumen de su venta.
    internal static class ConceptosVentaReporte
    {
        /// <summary>
        /// Receives each item row through the column aliases; the numeric columns are cast to REAL
        /// in SQL before mapping to decimal.
        /// </summary>
        private sealed class Fila
        {
            public int VentaId { get; set; }
            public string Descripcion { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Precio { get; set; }
            public decimal Importe { get; set; }
        }

        public static void Cargar(IDbConnection connection, DateTime desde, DateTime hasta,
            IList<VentaResumen> ventas)
        {
            // A null or empty list returns without touching the database.
            if (ventas == null || ventas.Count == 0)
            {
                return;
            }

            // Only sales in state 'completada' with fecha inside the inclusive range are read.
            // ORDER BY keeps each sale's items in id order, GroupBy keeps that order, and the
            // items are joined with newlines.
            Dictionary<int, string> porVenta = connection.Query<Fila>(
                    "SELECT d.venta_id AS VentaId, d.descripcion AS Descripcion, "
                    + "CAST(d.cantidad AS REAL) AS Cantidad, CAST(d.precio_unitario AS REAL) AS Precio, "
                    + "CAST(d.subtotal AS REAL) AS Importe FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id "
                    + "WHERE v.estado='completada' AND v.fecha BETWEEN @desde AND @hasta "
                    + "ORDER BY d.venta_id,d.id", new { desde, hasta })
                .GroupBy(x => x.VentaId)
                .ToDictionary(g => g.Key,
                    g => string.Join("\n", g.Select(Texto)));

            foreach (VentaResumen venta in ventas)
            {
                string conceptos;
                // A summary whose Id has no rows, for example a sale outside the range or not
                // completed, gets the fixed placeholder text.
                venta.Conceptos = porVenta.TryGetValue(venta.Id, out conceptos)
                    ? conceptos
                    : "Sin conceptos registrados";
            }
        }

        private static string Texto(Fila fila)
        {
            string descripcion = string.IsNullOrWhiteSpace(fila.Descripcion)
                ? "Concepto sin descripción registrada"
                : fila.Descripcion;
            // With a dot-decimal culture, Cantidad 2.5, "Café", Precio 30 and Importe 75 give "2.5
            // × Café · 30.00 = 75.00". The 0.### pattern drops trailing zeros up to three
            // decimals, and N2 adds group separators.
            return string.Format(CultureInfo.CurrentCulture, "{0:0.###} × {1} · {2:N2} = {3:N2}",
                fila.Cantidad, descripcion, fila.Precio, fila.Importe);
        }
    }
}
