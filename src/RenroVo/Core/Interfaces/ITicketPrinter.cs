using System.Collections.Generic;
using RenroVo.Core.Dtos;

namespace RenroVo.Core.Interfaces
{
    public interface ITicketPrinter
    {
        /// <summary>Envía el ticket a la impresora indicada.</summary>
        void Imprimir(TicketData data, string impresora);

        /// <summary>Devuelve una representación de texto para vista previa, sin imprimir.</summary>
        string VistaPreviaTexto(TicketData data);

        /// <summary>Imprime una etiqueta.</summary>
        void ImprimirEtiqueta(EtiquetaData data, string impresora);

        /// <summary>
        /// The preview methods return text and never print.
        /// </summary>
        string VistaPreviaEtiqueta(EtiquetaData data);

        void ImprimirEstadoCuenta(EstadoCuenta estado, string negocio, string impresora);
        string VistaPreviaEstadoCuenta(EstadoCuenta estado, string negocio);

        /// <summary>
        /// The names returned are what the impresora parameters expect.
        /// </summary>
        IList<string> ListarImpresoras();
        /// <summary>
        /// Opens the drawer without printing a ticket.
        /// </summary>
        void AbrirCajon(string impresora);
    }
}
