using System;

namespace RenroVo.Core
{
    /// <summary>Unidades de venta: "pieza" se vende entera; "kg" se vende por peso.</summary>
    public static class Unidades
    {
        public static bool EsPorPeso(string unidad)
        {
            var u = (unidad ?? "").Trim().ToLowerInvariant();
            return u == "kg" || u == "g" || u == "granel";
        }

        /// <summary>La unidad de peso para un producto: conserva la suya si ya es de peso, si no "kg".</summary>
        public static string ParaPeso(string unidad) => EsPorPeso(unidad) ? unidad.Trim() : "kg";
    }
}
