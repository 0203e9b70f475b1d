/*
 * Catalog and settings records: products with cost, prices and stock; their categories;
 * promotional prices per product with optional date limits; suppliers; key-value settings; and
 * audit rows. Among these, only Producto derives a value (BajoStock), and every Activo or Activa
 * flag here defaults to true.
 */
using System;

namespace RenroVo.Core.Models
{
    public class Producto
    {
        public int Id { get; set; }
        public string CodigoBarras { get; set; }
        /// <summary>Clave / SKU interna.</summary>
        public string Clave { get; set; }
        public string Nombre { get; set; }
        public int? CategoriaId { get; set; }
        public string CategoriaNombre { get; set; }
        public decimal Costo { get; set; }
        public decimal PrecioVenta { get; set; }
        /// <summary>null = sin precio de mayoreo.</summary>
        public decimal? PrecioMayoreo { get; set; }
        /// <summary>
        /// Decimal, so products sold by weight can hold fractional kilos.
        /// </summary>
        public decimal Existencia { get; set; }
        public decimal StockMinimo { get; set; }
        /// <summary>"pieza" o "kg".</summary>
        public string Unidad { get; set; } = "pieza";
        public int DiasCaducidad { get; set; }
        public string ImagenPath { get; set; }
        /// <summary>
        /// Defaults to true, so a new Producto is active unless set otherwise.
        /// </summary>
        public bool Activo { get; set; } = true;
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaModificacion { get; set; }

        /// <summary>Mismo criterio que ListarBajoStock: en el mínimo o debajo.</summary>
        public bool BajoStock => Existencia <= StockMinimo;
    }

    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool Activo { get; set; } = true;
    }

    public class Promocion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal PrecioPromo { get; set; }
        public bool Activa { get; set; } = true;
        /// <summary>null = sin límite.</summary>
        public DateTime? Desde { get; set; }
        /// <summary>
        /// Nullable like Desde, so a promotion can have no end date stored.
        /// </summary>
        public DateTime? Hasta { get; set; }
    }

    public class Proveedor
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Contacto { get; set; }
        public string Telefono { get; set; }
        public string Direccion { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; } = true;
    }

    public class ConfiguracionItem
    {
        public string Clave { get; set; }
        /// <summary>
        /// Kept as text whatever the setting means, so each reader converts it to the type it
        /// needs.
        /// </summary>
        public string Valor { get; set; }
    }

    public class Auditoria
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so an audit entry can be written with no user.
        /// </summary>
        public int? UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Accion { get; set; }
        public string Entidad { get; set; }
        /// <summary>
        /// A string, so it can hold identifiers that are not integers.
        /// </summary>
        public string EntidadId { get; set; }
        public string Detalle { get; set; }
        public DateTime Fecha { get; set; }
    }
}
