namespace RenroVo.Core.Enums
{
    /// <summary>
    /// Granel quantities are fractional kilos, which is why quantities are decimal throughout.
    /// </summary>
    public enum UnidadProducto
    {
        /// <summary>Por pieza (se vende por unidad). Ej.: lata de chorizo, salsa.</summary>
        Pieza = 0,

        /// <summary>A granel (se vende por kilo). Ej.: carne de res, pollo sin empacar.</summary>
        Granel = 1
    }
}
