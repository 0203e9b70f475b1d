/*
 * Defines the permission keys for sensitive actions as constants in a dotted area.action form such
 * as venta.cancelar. Permission checks can then use one constant rather than a repeated string.
 * The values are the same kind of key strings that IUsuarioRepository.ObtenerPermisos returns in
 * its set.
 */
namespace RenroVo.Core.Models
{
    /// <summary>
    /// Claves de los permisos de las acciones sensibles del sistema.
    /// </summary>
    public static class Permisos
    {
        /// <summary>
        /// Transfer permissions: view, return, send, receive and configure.
        /// </summary>
        public const string TraspasosVer = "traspasos.ver";
        public const string TraspasosDevolver = "traspasos.devolver";
        public const string TraspasosEnviar = "traspasos.enviar";
        public const string TraspasosRecibir = "traspasos.recibir";
        public const string TraspasosConfigurar = "traspasos.configurar";
        /// <summary>
        /// Sale permissions: cancelling a sale, applying a discount and selling on credit.
        /// </summary>
        public const string VentaCancelar = "venta.cancelar";
        public const string VentaDescuento = "venta.descuento";
        public const string VentaCredito = "venta.credito";
        public const string ProductosAdministrar = "productos.administrar";
        public const string ProductoEliminar = "producto.eliminar";
        public const string InventarioAjustar = "inventario.ajustar";

        public const string CajaSalida = "caja.salida";
        public const string CajaCorte = "caja.corte";
        public const string UsuariosAdministrar = "usuarios.administrar";

        public const string ConfiguracionEditar = "configuracion.editar";

        public const string ReportesVer = "reportes.ver";
        public const string RespaldoAdministrar = "respaldo.administrar";
        public const string ComprasAdministrar = "compras.administrar";
        public const string ProveedoresAdministrar = "proveedores.administrar";
    }
}
