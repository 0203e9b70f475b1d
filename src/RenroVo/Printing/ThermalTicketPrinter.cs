/*
 * Prints receipts, labels, account statements and drawer pulses on a printer installed in Windows
 * by passing TicketBuilder or EscPos bytes to RawPrinterHelper. Every print path rejects a blank
 * name first. ValidarImpresora then confirms the name is still among the installed printers before
 * any spooler call. The preview methods just return TicketBuilder text.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;

namespace RenroVo.Printing
{
    public class ThermalTicketPrinter : ITicketPrinter
    {
        public void Imprimir(TicketData data, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada para el ticket.");

            // Validar que la impresora aún exista antes de mandarla — si no,
            // el usuario ve un error de Windows críptico que no le sirve de nada.
            ValidarImpresora(impresora);

            byte[] bytes = TicketBuilder.BuildBytes(data);
            RawPrinterHelper.EnviarBytes(impresora, bytes);
        }

        public string VistaPreviaTexto(TicketData data) => TicketBuilder.BuildPreview(data);

        public void ImprimirEtiqueta(EtiquetaData data, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada para las etiquetas.");
            ValidarImpresora(impresora);
            RawPrinterHelper.EnviarBytes(impresora, TicketBuilder.BuildEtiquetaBytes(data));
        }

        public string VistaPreviaEtiqueta(EtiquetaData data) => TicketBuilder.BuildEtiquetaPreview(data);

        public void ImprimirEstadoCuenta(EstadoCuenta estado, string negocio, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada.");
            ValidarImpresora(impresora);
            // Account statements are built with 80 passed as their width, the same value the
            // preview uses.
            RawPrinterHelper.EnviarBytes(impresora, TicketBuilder.BuildEstadoCuentaBytes(estado, negocio, 80));
        }

        public string VistaPreviaEstadoCuenta(EstadoCuenta estado, string negocio) =>
            TicketBuilder.BuildEstadoCuentaPreview(estado, negocio, 80);

        public IList<string> ListarImpresoras()
        {
            var lista = new List<string>();
            // Names come from the installed-printer list in PrinterSettings, the same source that
            // ValidarImpresora checks against.
            foreach (string nombre in PrinterSettings.InstalledPrinters)
                lista.Add(nombre);
            return lista;
        }

        /// <summary>
        /// Abre el cajón que está conectado a la impresora (pulso por ESC p al RJ11).
        /// </summary>
        public void AbrirCajon(string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada.");
            ValidarImpresora(impresora);
            var bytes = new List<byte>();
            // ESC @ initialization comes before the ESC p pulse, so the drawer command starts from
            // a reset printer state.
            bytes.AddRange(EscPos.Init());
            bytes.AddRange(EscPos.AbrirCajon());
            RawPrinterHelper.EnviarBytes(impresora, bytes.ToArray());
        }

        /// <summary>
        /// Compares the name ordinally and without regard to case against each installed printer,
        /// and returns at the first match. If nothing matches, it throws a message telling the user
        /// to select the printer again and to close any other program using it.
        /// </summary>
        private static void ValidarImpresora(string impresora)
        {
            foreach (string instalada in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(instalada, impresora, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            throw new InvalidOperationException(
                "La impresora '" + impresora + "' ya no está instalada en Windows.\n\n"
              + "Vaya a Configuración → Impresora de tickets y selecciónela de nuevo. "
              + "Si otra aplicación (por ejemplo, un POS abierto en el navegador) está usando la impresora, ciérrela primero.");
        }
    }
}
