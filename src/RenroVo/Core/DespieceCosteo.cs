using System;
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core
{
    /// <summary>
    /// Reparte el costo de la pieza entre sus cortes según su valor de venta (cantidad × precio):
    /// el hueso no carga con el costo del bistec. Si ningún corte tiene precio, se reparte por peso.
    /// </summary>
    public static class DespieceCosteo
    {
        public static void Repartir(IList<DespieceSalida> salidas, decimal costoOrigen)
        {
            if (salidas == null || salidas.Count == 0) return;
            var pesos = new decimal[salidas.Count];
            decimal total = 0m;
            for (int i = 0; i < salidas.Count; i++) { pesos[i] = salidas[i].Cantidad * salidas[i].PrecioVenta; total += pesos[i]; }
            if (total <= 0m)
            {
                total = 0m;
                for (int i = 0; i < salidas.Count; i++) { pesos[i] = salidas[i].Cantidad; total += pesos[i]; }
            }

            // Each share is rounded to cents; the cut with the largest share takes the remainder,
            // so the shares add up to the piece's cost exactly.
            int mayor = 0;
            decimal repartido = 0m;
            for (int i = 0; i < salidas.Count; i++)
            {
                salidas[i].CostoAsignado = total > 0m ? Math.Round(costoOrigen * pesos[i] / total, 2, MidpointRounding.AwayFromZero) : 0m;
                repartido += salidas[i].CostoAsignado;
                if (pesos[i] > pesos[mayor]) mayor = i;
            }
            if (total > 0m) salidas[mayor].CostoAsignado += costoOrigen - repartido;

            foreach (var s in salidas)
                s.CostoUnitario = s.Cantidad > 0m ? Math.Round(s.CostoAsignado / s.Cantidad, 2, MidpointRounding.AwayFromZero) : 0m;
        }
    }
}
