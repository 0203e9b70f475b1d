/*
 * Pushes a byte buffer to an installed Windows printer through the winspool spooler functions. It
 * opens the printer, starts a RAW document and a page, writes once, and then closes everything in
 * reverse order. Failures when opening the printer or starting the document are turned by
 * MensajeError into readable Spanish messages. The write result itself is returned as a bool.
 */
using System;
using System.Runtime.InteropServices;

namespace RenroVo.Printing
{
    /// <summary>
    /// Envía bytes directamente a una impresora instalada en Windows usando el
    /// spooler de Windows en modo RAW (sin que el driver interprete el contenido).
    /// Esto es lo que necesitan las impresoras térmicas de tickets.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Mirrors the level-1 document info structure that the ANSI StartDocPrinter expects. The
        /// three fields are marshalled as ANSI strings in this order, so the field order and layout
        /// must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// SetLastError is set on every import here so that Marshal.GetLastWin32Error can read the
        /// spooler error right after a failed call.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", ExactSpelling = true,
            CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", ExactSpelling = true,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", ExactSpelling = true,
            CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", ExactSpelling = true,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", ExactSpelling = true,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", ExactSpelling = true,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// Writes dwCount bytes from unmanaged memory and reports in dwWritten how many were
        /// accepted.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", ExactSpelling = true,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// Envía un buffer de bytes RAW a la impresora con el nombre indicado
        /// (igual al que aparece en Configuración → Impresoras de Windows).
        /// </summary>
        public static bool EnviarBytes(string nombreImpresora, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(nombreImpresora))
                throw new ArgumentException("No se especificó la impresora.", "nombreImpresora");
            // A null or empty buffer returns false before any printer handle is opened, so nothing
            // is sent.
            if (bytes == null || bytes.Length == 0)
                return false;

            IntPtr hPrinter;
            // The name is Unicode-normalized before it goes to the ANSI entry point. A failed open
            // throws with the message MensajeError builds for the Win32 error code.
            if (!OpenPrinter(nombreImpresora.Normalize(), out hPrinter, IntPtr.Zero))
            {
                int code = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(MensajeError(nombreImpresora, code));
            }

            // The managed array is copied into COM task memory because WritePrinter takes a raw
            // pointer. The block is freed in the outer finally, together with closing the printer
            // handle.
            IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);

                // A data type of RAW asks the spooler to pass the bytes through without driver
                // processing. pOutputFile stays null so the job goes to the printer rather than to
                // a file.
                var di = new DOCINFOA
                {
                    pDocName = "Ticket Mi Carnicería",
                    pDataType = "RAW"
                };

                if (!StartDocPrinter(hPrinter, 1, di))
                {
                    int code = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException(MensajeError(nombreImpresora, code));
                }

                // The nested finally blocks end the page and then the document, the reverse of the
                // order they were started. This runs even when the write throws, so the spooler is
                // not left with an open job.
                try
                {
                    if (!StartPagePrinter(hPrinter))
                        throw new InvalidOperationException("StartPagePrinter falló.");
                    try
                    {
                        int written;
                        // WritePrinter's success flag becomes the method's result, returned after
                        // the page and the document have been ended.
                        return WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out written);
                    }
                    finally
                    {
                        EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pUnmanagedBytes);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Convierte los códigos de error típicos del spooler de Windows en
        /// un mensaje accionable para el que no sabe nada de impresoras.
        /// </summary>
        private static string MensajeError(string impresora, int code)
        {
            // The three name-related codes share one message about the printer being used
            // elsewhere or renamed. Any code not listed falls back to the system's description
            // taken from Win32Exception.
            switch (code)
            {
                case 1796: // ERROR_INVALID_PRINTER_NAME
                case 1801: // ERROR_PRINTER_NAME_NOT_FOUND
                case 1905: // ERROR_UNKNOWN_PRINTER
                    return "La impresora '" + impresora + "' no está disponible en este momento.\n\n"
                         + "Suele deberse a una de estas causas:\n"
                         + "• Otra aplicación está usando la impresora (por ejemplo, un POS abierto en el navegador que se conectó a la impresora por USB). Ciérrela y vuelva a intentar.\n"
                         + "• La impresora se quitó o cambió de nombre en Windows.\n\n"
                         + "Qué hacer:\n"
                         + "1) Cierre cualquier otro programa que esté usando la impresora.\n"
                         + "2) Revise en Windows (Configuración → Impresoras) que siga instalada y en línea.\n"
                         + "3) Si cambió, vuelva a seleccionarla en Configuración → Impresora de tickets.";
                case 1722: // RPC_S_SERVER_UNAVAILABLE
                    return "El servicio de impresión de Windows (\"Cola de impresión\") no está disponible.\n\nReinícielo desde services.msc → \"Cola de impresión\" y vuelva a intentar.";
                default:
                    return "No se pudo usar la impresora '" + impresora + "'.\n\n" + new System.ComponentModel.Win32Exception(code).Message;
            }
        }
    }
}
