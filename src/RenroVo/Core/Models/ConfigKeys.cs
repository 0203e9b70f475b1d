/*
 * Gathers the string keys of the configuracion key/value table, so code that reads or writes a
 * setting can use one constant instead of repeating the string. Keys are grouped by a dotted
 * prefix: business data, scale, ticket, label, currency, tax, backup, UI, recovery and folio.
 * IConfiguracionRepository returns every value as a string, so numeric and on/off settings must be
 * parsed by the caller.
 */
namespace RenroVo.Core.Models
{
    /// <summary>
    /// Claves conocidas de la tabla "configuracion" (pares clave/valor).
    /// </summary>
    public static class ConfigKeys
    {
        public const string NegocioNombre = "negocio.nombre";
        public const string NegocioDireccion = "negocio.direccion";
        public const string NegocioTelefono = "negocio.telefono";
        public const string NegocioRfc = "negocio.rfc";
        public const string NegocioLogoPath = "negocio.logo_path";
        public const string NegocioSucursal = "negocio.sucursal";

        /// <summary>
        /// Scale settings used when reading barcodes: on/off, prefixes, type and divisor.
        /// </summary>
        public const string BalanzaActiva = "balanza.activa";
        public const string BalanzaPrefijos = "balanza.prefijos";
        public const string BalanzaTipo = "balanza.tipo";
        public const string BalanzaDivisor = "balanza.divisor";

        /// <summary>
        /// Serial-connection settings for the scale: mode, port, baud rate and a unit setting.
        /// </summary>
        public const string BalanzaModo = "balanza.modo";
        public const string BalanzaPuerto = "balanza.puerto";
        public const string BalanzaBaud = "balanza.baud";
        public const string BalanzaUnidadSerial = "balanza.unidad_serial";

        public const string TicketMensaje = "ticket.mensaje";
        public const string TicketAncho = "ticket.ancho";
        public const string TicketImpresora = "ticket.impresora";
        public const string TicketAbrirCajon = "ticket.abrir_cajon";

        public const string EtiquetaDiasCaducidad = "etiqueta.dias_caducidad";

        public const string Moneda = "moneda.simbolo";

        /// <summary>
        /// Tax settings: on/off, the rate, and whether the tax is included.
        /// </summary>
        public const string ImpuestoActivo = "impuesto.activo";
        public const string ImpuestoTasa = "impuesto.tasa";
        public const string ImpuestoIncluido = "impuesto.incluido";

        /// <summary>
        /// Backup settings: folder, automatic on/off, last backup and how many to keep.
        /// </summary>
        public const string RespaldoCarpeta = "respaldo.carpeta";
        public const string RespaldoAutomatico = "respaldo.automatico";
        public const string RespaldoUltimo = "respaldo.ultimo";
        public const string RespaldoConservar = "respaldo.conservar";

        public const string UiTema = "ui.tema";

        public const string UiHoraFormato = "ui.hora_formato";

        public const string RecuperacionSolicitud = "seguridad.recuperacion.solicitud";
        public const string RecuperacionConsumida = "seguridad.recuperacion.consumida";

        /// <summary>
        /// Folio prefix and running counter.
        /// </summary>
        public const string FolioPrefijo = "folio.prefijo";
        public const string FolioConsecutivo = "folio.consecutivo";
    }
}
