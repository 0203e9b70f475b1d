using System;
using System.Collections.Generic;
using System.Text;
using RenroVo.Core.Dtos;

namespace RenroVo.Printing
{
    /// <summary>
    /// Construye el ticket en bytes ESC/POS a partir de <see cref="TicketData"/>.
    /// 58mm → 32 columnas, 80mm → 48 columnas (Fuente A).
    /// </summary>
    public static class TicketBuilder
    {
        /// <summary>
        /// Any width other than 58, including 0, gives 48 columns.
        /// </summary>
        private static int Ancho(TicketData d) { return d.AnchoMm == 58 ? 32 : 48; }

        /// <summary>CP858 (con el euro). Cae a CP850 si esa página no existe en el sistema.</summary>
        private static Encoding ObtenerEncoding()
        {
            try { return Encoding.GetEncoding(858); }
            catch { return Encoding.GetEncoding(850); }
        }

        /// <summary>Importe con el símbolo de moneda del ticket (por defecto &quot;$&quot;) y dos decimales.</summary>
        private static string Dinero(TicketData d, decimal valor)
        {
            // N2 uses the current culture's group and decimal separators. Example: 1234.5 gives
            // "$1,234.50" under es-MX.
            return (d.MonedaSimbolo ?? "$") + valor.ToString("N2");
        }

        /// <summary>"0.5" queda "0.5" y "1.000" queda "1" — evita el .00 de decimal en el ticket.</summary>
        private static string Cantidad(decimal c)
        {
            // Whole values print with no decimals, and others print up to three decimals, rounded.
            // Example: 2.500 gives "2.5", and 0.12345 gives "0.123". The long cast throws
            // OverflowException beyond the long range.
            return c == Math.Truncate(c) ? ((long)c).ToString() : c.ToString("0.###");
        }

        /// <summary>Dos columnas: izquierda y derecha pegada al borde; recorta la izquierda si no cabe.</summary>
        private static string DosColumnas(string izq, string der, int ancho)
        {
            if (izq == null) izq = "";
            if (der == null) der = "";
            int maxIzq = ancho - der.Length;
            // Leaves room for at least one space. Example: width 32 and right "$1,234.56" (9) give
            // maxIzq 23, so the left is cut to 22. If the right text takes 31 columns or more, the
            // left is not cut and the line runs past the width.
            if (izq.Length > maxIzq - 1 && maxIzq - 1 > 0) izq = izq.Substring(0, maxIzq - 1);
            int espacios = ancho - izq.Length - der.Length;
            // This keeps one space between the columns even when they overflow.
            if (espacios < 1) espacios = 1;
            return izq + new string(' ', espacios) + der;
        }

        /// <summary>Centra el texto en el ancho dado.</summary>
        private static string Centrar(string texto, int ancho)
        {
            if (texto == null) texto = "";
            // Text longer than the width is cut, not wrapped. No padding is added on the right.
            if (texto.Length >= ancho) return texto.Substring(0, ancho);
            int izq = (ancho - texto.Length) / 2;
            return new string(' ', izq) + texto;
        }

        /// <summary>Parte un texto largo en líneas de máximo <paramref name="ancho"/>, cortando en espacios.</summary>
        private static IEnumerable<string> Envolver(string texto, int ancho)
        {
            // A width under 1 yields no lines at all.
            if (ancho < 1) yield break;
            foreach (string linea in (texto ?? "").Replace("\r", "").Split('\n'))
            {
                string restante = linea.Trim();
                // Blank input lines are kept as empty output lines.
                if (restante.Length == 0) { yield return ""; continue; }
                while (restante.Length > ancho)
                {
                    // The search starts at index ancho, so a space just past the limit still
                    // yields a piece of exactly ancho characters. Leading spaces were already
                    // trimmed, so corte is 0 or less only when there is no space, and then the
                    // word is cut hard at ancho.
                    int corte = restante.LastIndexOf(' ', ancho);
                    if (corte <= 0) corte = ancho;
                    yield return restante.Substring(0, corte).TrimEnd();
                    restante = restante.Substring(corte).TrimStart();
                }
                yield return restante;
            }
        }

        /// <summary>Agrega a la lista el texto partido en líneas del ancho dado.</summary>
        private static void AgregarEnvuelto(List<string> lineas, string texto, int ancho)
        {
            foreach (string l in Envolver(texto, ancho)) lineas.Add(l);
        }

        /// <summary>
        /// Líneas de detalle ya formateadas y recortadas al ancho. Se reusan
        /// para la impresión en bytes y para la vista previa, así ambas
        /// salen exactamente iguales.
        /// </summary>
        private static List<string> CuerpoLineas(TicketData d)
        {
            int ancho = Ancho(d);
            var lines = new List<string>();

            lines.Add(new string('-', ancho));
            AgregarEnvuelto(lines, $"Folio: {d.Folio}", ancho);
            lines.Add($"Fecha: {d.Fecha:dd/MM/yyyy HH:mm}");
            if (!string.IsNullOrWhiteSpace(d.Cajero)) AgregarEnvuelto(lines, $"Cajero: {d.Cajero}", ancho);
            if (!string.IsNullOrWhiteSpace(d.ClienteNombre)) AgregarEnvuelto(lines, $"Cliente: {d.ClienteNombre}", ancho);
            lines.Add(new string('-', ancho));

            foreach (var l in d.Lineas)
            {
                AgregarEnvuelto(lines, l.Nombre, ancho);
                string detalle = $"  {Cantidad(l.Cantidad)} x {Dinero(d, l.PrecioUnitario)}";
                lines.Add(DosColumnas(detalle, Dinero(d, l.Importe), ancho));
            }
            lines.Add(new string('-', ancho));

            lines.Add(DosColumnas("Subtotal:", Dinero(d, d.Subtotal), ancho));
            // The discount is shown with a leading minus sign. Zero or negative values are
            // omitted.
            if (d.Descuento > 0) lines.Add(DosColumnas("Descuento:", "-" + Dinero(d, d.Descuento), ancho));
            if (d.Impuesto > 0) lines.Add(DosColumnas("Impuesto:", Dinero(d, d.Impuesto), ancho));
            lines.Add(DosColumnas("TOTAL:", Dinero(d, d.Total), ancho));
            lines.Add(new string('-', ancho));

            foreach (var p in d.Pagos)
                lines.Add(DosColumnas($"{Capitalizar(p.Metodo)}:", Dinero(d, p.Monto), ancho));
            if (d.Recibido > 0) lines.Add(DosColumnas("Recibido:", Dinero(d, d.Recibido), ancho));
            if (d.Cambio > 0) lines.Add(DosColumnas("Cambio:", Dinero(d, d.Cambio), ancho));

            // Parte fiada + saldo total. Si la venta no fue a crédito, no se imprimen.
            if (d.Fiado > 0)
            {
                // The credit block and the customer's total balance appear only when part of this
                // sale went on credit.
                lines.Add(new string('=', ancho));
                lines.Add(Centrar("*** FIADO " + Dinero(d, d.Fiado) + " ***", ancho));
                lines.Add(DosColumnas("Debe en total:", Dinero(d, d.SaldoCliente), ancho));
                lines.Add(new string('=', ancho));
            }
            return lines;
        }

        private static string Capitalizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Only the first character is upper-cased, using the current culture. Null or empty
            // input is returned unchanged.
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>Arma el ticket completo como bytes listo para enviar a la térmica.</summary>
        public static byte[] BuildBytes(TicketData d)
        {
            int ancho = Ancho(d);
            // The encoding used for text bytes must match the code page selected on the printer
            // below. Otherwise accented letters print wrong.
            Encoding enc = ObtenerEncoding();
            var buf = new List<byte>();
            void Cmd(byte[] b) { buf.AddRange(b); }
            // Each text call ends the line with a bare LF, with no CR.
            void Texto(string s) { buf.AddRange(enc.GetBytes(s)); buf.Add(EscPos.LF); }

            Cmd(EscPos.Init());
            Cmd(EscPos.FontA());
            Cmd(EscPos.CodePage858());

            // Encabezado (negocio). Alineación ESC/POS: 0=izq, 1=centro, 2=der.
            Cmd(EscPos.Align(1));
            // The length check runs before decoding, so an oversized string is never decoded.
            if (!string.IsNullOrEmpty(d.LogoRaster) && d.LogoRaster.Length <= 24000)
            {
                // Verificamos que sea un bitmap GS v 0 válido antes de mandarlo,
                // para que un raster mal generado no contamine la impresora.
                try
                {
                    byte[] raster = Convert.FromBase64String(d.LogoRaster);
                    // A GS v 0 raster starts with 1D 76 30 00, then width in bytes and height in
                    // dots, each as two little-endian bytes. Example: 30 00 64 00 means 48 bytes
                    // by 100 dots, so the total length must be 8 + 48*100 = 4808.
                    if (raster.Length >= 8 && raster[0] == EscPos.GS && raster[1] == 0x76 && raster[2] == 0x30 && raster[3] == 0x00)
                    {
                        int anchoBytes = raster[4] + raster[5] * 256;
                        int altoPuntos = raster[6] + raster[7] * 256;
                        // The width cap is 48 bytes (384 dots) on 58mm and 72 bytes (576 dots)
                        // otherwise. The largest accepted raster is 8 + 72*240 = 17288 bytes,
                        // which fits within the 18000 bytes that 24000 Base64 characters can
                        // decode to.
                        if (anchoBytes > 0 && anchoBytes <= (d.AnchoMm == 58 ? 48 : 72) && altoPuntos > 0 && altoPuntos <= 240
                            && raster.Length == 8 + anchoBytes * altoPuntos)
                        {
                            Cmd(raster);
                            Texto(""); // una línea en blanco entre el logo y el nombre
                        }
                    }
                }
                catch (FormatException) { /* Base64 corrupto: se ignora el logo */ }
            }
            Cmd(EscPos.Bold(true));
            Cmd(EscPos.Size(0x11));
            // Size 0x11 makes each character take two columns, so the name wraps at half the width
            // (16 or 24). Max keeps the width at 1 or more.
            foreach (var l in Envolver(d.NegocioNombre, Math.Max(1, ancho / 2))) Texto(l);
            Cmd(EscPos.Size(0x00));
            Cmd(EscPos.Bold(false));
            if (!string.IsNullOrWhiteSpace(d.Sucursal)) foreach (var l in Envolver("Sucursal: " + d.Sucursal, ancho)) Texto(l);
            if (!string.IsNullOrWhiteSpace(d.Direccion)) foreach (var l in Envolver(d.Direccion, ancho)) Texto(l);
            if (!string.IsNullOrWhiteSpace(d.Telefono)) foreach (var l in Envolver("Tel: " + d.Telefono, ancho)) Texto(l);
            if (!string.IsNullOrWhiteSpace(d.Rfc)) foreach (var l in Envolver("RFC: " + d.Rfc, ancho)) Texto(l);
            // Body lines are already padded to the width, so they are sent left-aligned.
            Cmd(EscPos.Align(0));

            // These are the same lines the preview shows, so the printed body and the on-screen
            // body match character for character.
            foreach (var l in CuerpoLineas(d)) Texto(l);

            if (!string.IsNullOrWhiteSpace(d.Mensaje))
            {
                Cmd(EscPos.Align(1));
                Texto("");
                foreach (var l in Envolver(d.Mensaje, ancho)) Texto(l);
            }

            Cmd(EscPos.Feed(3));
            Cmd(EscPos.Cut());
            if (d.AbrirCajon) Cmd(EscPos.AbrirCajon());

            return buf.ToArray();
        }

        /// <summary>Texto plano del ticket para la vista previa en pantalla (alineaciones y comas exactas).</summary>
        public static string BuildPreview(TicketData d)
        {
            int ancho = Ancho(d);
            var sb = new StringBuilder();
            foreach (var l in Envolver(d.NegocioNombre, ancho)) sb.AppendLine(Centrar(l, ancho));
            if (!string.IsNullOrWhiteSpace(d.Sucursal)) foreach (var l in Envolver("Sucursal: " + d.Sucursal, ancho)) sb.AppendLine(Centrar(l, ancho));
            if (!string.IsNullOrWhiteSpace(d.Direccion)) foreach (var l in Envolver(d.Direccion, ancho)) sb.AppendLine(Centrar(l, ancho));
            if (!string.IsNullOrWhiteSpace(d.Telefono)) foreach (var l in Envolver("Tel: " + d.Telefono, ancho)) sb.AppendLine(Centrar(l, ancho));
            if (!string.IsNullOrWhiteSpace(d.Rfc)) foreach (var l in Envolver("RFC: " + d.Rfc, ancho)) sb.AppendLine(Centrar(l, ancho));
            foreach (var l in CuerpoLineas(d)) sb.AppendLine(l);
            if (!string.IsNullOrWhiteSpace(d.Mensaje))
            {
                sb.AppendLine();
                foreach (var l in Envolver(d.Mensaje, ancho)) sb.AppendLine(Centrar(l, ancho));
            }
            return sb.ToString();
        }

        // ---------- Etiqueta de empacado / peso ----------
        // Mismo ancho de rollo que el ticket (58mm=32 cols, 80mm=48 cols) pero
        // un layout distinto: nombre del producto, peso y precio por unidad,
        // fechas de empaque y caducidad, código de barras EAN-13 y una
        // leyenda corta tipo "consume pronto".

        private static int AnchoEtiqueta(EtiquetaData e) { return e.AnchoMm == 58 ? 32 : 48; }

        private static string DineroEtiqueta(EtiquetaData e, decimal valor)
        {
            return (e.MonedaSimbolo ?? "$") + valor.ToString("N2");
        }

        private static List<string> EtiquetaLineas(EtiquetaData e)
        {
            int ancho = AnchoEtiqueta(e);
            var lines = new List<string>();

            AgregarEnvuelto(lines, e.Producto, ancho);
            lines.Add(new string('-', ancho));
            // Weight and price both fall back to "kg" when no unit is given.
            lines.Add(DosColumnas("Peso:", Cantidad(e.Peso) + " " + (e.Unidad ?? "kg"), ancho));
            lines.Add(DosColumnas("Precio:", DineroEtiqueta(e, e.PrecioUnitario) + " / " + (e.Unidad ?? "kg"), ancho));
            lines.Add(new string('-', ancho));
            lines.Add(DosColumnas("IMPORTE:", DineroEtiqueta(e, e.Importe), ancho));

            // The separator appears only when at least one date exists.
            if (e.FechaEmpaque.HasValue || e.FechaCaducidad.HasValue)
            {
                lines.Add(new string('-', ancho));
                if (e.FechaEmpaque.HasValue) lines.Add(DosColumnas("Empacado:", e.FechaEmpaque.Value.ToString("dd/MM/yyyy"), ancho));
                if (e.FechaCaducidad.HasValue) lines.Add(DosColumnas("Consumir antes de:", e.FechaCaducidad.Value.ToString("dd/MM/yyyy"), ancho));
            }
            return lines;
        }

        /// <summary>Arma la etiqueta completa como bytes ESC/POS listos para la térmica.</summary>
        public static byte[] BuildEtiquetaBytes(EtiquetaData e)
        {
            int ancho = AnchoEtiqueta(e);
            Encoding enc = ObtenerEncoding();
            var buf = new List<byte>();
            void Cmd(byte[] b) { buf.AddRange(b); }
            void Texto(string s) { buf.AddRange(enc.GetBytes(s)); buf.Add(EscPos.LF); }

            Cmd(EscPos.Init());
            Cmd(EscPos.FontA());
            Cmd(EscPos.CodePage858());
            Cmd(EscPos.Align(1));
            if (!string.IsNullOrWhiteSpace(e.NegocioNombre))
                foreach (var l in Envolver(e.NegocioNombre, ancho)) Texto(l);
            Cmd(EscPos.Align(0));

            foreach (var l in EtiquetaLineas(e)) Texto(l);

            if (!string.IsNullOrWhiteSpace(e.CodigoBarras))
            {
                // Código de barras EAN-13 centrado, antes de la fecha de impresión.
                Cmd(EscPos.Align(1));
                Texto("");
                // Barcode height, module width and readable-text position are set before the
                // barcode command because they apply to the barcode printed next.
                Cmd(EscPos.AltoCodigo(80));
                Cmd(EscPos.AnchoCodigo(2));
                Cmd(EscPos.TextoCodigo(2));
                Cmd(EscPos.CodigoBarrasEan13(e.CodigoBarras));
                // The barcode is not text, so a bare LF ends its line. The blank Texto before it
                // separates the barcode from the lines above.
                buf.Add(EscPos.LF);
            }

            Cmd(EscPos.Align(1));
            Texto(e.Fecha.ToString("dd/MM/yyyy HH:mm"));
            if (!string.IsNullOrWhiteSpace(e.Leyenda))
                foreach (var l in Envolver(e.Leyenda, ancho)) Texto(l);

            Cmd(EscPos.Feed(2));
            Cmd(EscPos.Cut());
            return buf.ToArray();
        }

        /// <summary>Texto plano de la etiqueta para la vista previa de impresión.</summary>
        public static string BuildEtiquetaPreview(EtiquetaData e)
        {
            int ancho = AnchoEtiqueta(e);
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(e.NegocioNombre))
                foreach (var l in Envolver(e.NegocioNombre, ancho)) sb.AppendLine(Centrar(l, ancho));
            foreach (var l in EtiquetaLineas(e)) sb.AppendLine(l);

            if (!string.IsNullOrWhiteSpace(e.CodigoBarras))
            {
                sb.AppendLine();
                // This is a fixed pattern and does not encode the digits.
                sb.AppendLine(Centrar("||| || |||| | ||| || |||", ancho)); // código de barras representativo
                sb.AppendLine(Centrar(e.CodigoBarras, ancho));
            }

            sb.AppendLine(Centrar(e.Fecha.ToString("dd/MM/yyyy HH:mm"), ancho));
            if (!string.IsNullOrWhiteSpace(e.Leyenda))
                foreach (var l in Envolver(e.Leyenda, ancho)) sb.AppendLine(Centrar(l, ancho));
            return sb.ToString();
        }

        // ---------- Estado de cuenta ----------

        private static int AnchoEstado(int anchoMm) { return anchoMm == 58 ? 32 : 48; }

        private static List<string> EstadoLineas(EstadoCuenta e, int ancho)
        {
            var lines = new List<string>();
            lines.Add(Centrar("ESTADO DE CUENTA", ancho));
            lines.Add(new string('-', ancho));
            AgregarEnvuelto(lines, "Cliente: " + e.ClienteNombre, ancho);
            if (!string.IsNullOrWhiteSpace(e.Telefono)) AgregarEnvuelto(lines, "Tel: " + e.Telefono, ancho);
            // The date is the current clock time in 12-hour format with the culture's AM/PM
            // marker. Bytes and preview built at different moments can show different times.
            lines.Add("Fecha: " + System.DateTime.Now.ToString("dd/MM/yyyy h:mm tt"));
            lines.Add(new string('-', ancho));

            // The running balance starts at zero and adds each movement's Efecto in list order, so
            // the movements must arrive in chronological order. The sign shown comes from Tipo,
            // while the amount comes from Monto.
            decimal corrido = 0m;
            foreach (var m in e.Movimientos)
            {
                corrido += m.Efecto;
                bool cargo = string.Equals(m.Tipo, "cargo", System.StringComparison.Ordinal);
                string etiqueta = cargo
                    ? (string.IsNullOrEmpty(m.Folio) ? "Fiado" : "Fiado " + m.Folio)
                    : (string.Equals(m.Tipo, "cancelacion", System.StringComparison.Ordinal)
                        ? "Cancelacion"
                        : "Pago" + (string.IsNullOrEmpty(m.Metodo) ? "" : " " + m.Metodo));
                lines.Add(m.Fecha.ToString("dd/MM/yy") + " " + etiqueta);
                lines.Add(DosColumnas("   " + (cargo ? "+" : "-") + m.Monto.ToString("N2"),
                    "saldo " + corrido.ToString("N2"), ancho));
            }
            lines.Add(new string('=', ancho));
            // The currency symbol is fixed here, and the movement lines carry no symbol.
            lines.Add(DosColumnas("DEBE", "$" + e.Saldo.ToString("N2"), ancho));
            // The limit line appears only when a positive credit limit is set.
            if (e.LimiteCredito > 0)
                lines.Add(DosColumnas("Limite " + e.LimiteCredito.ToString("N2"),
                    "le queda " + e.CreditoDisponible.ToString("N2"), ancho));
            return lines;
        }

        /// <summary>Arma el estado de cuenta en bytes ESC/POS listos para la térmica.</summary>
        public static byte[] BuildEstadoCuentaBytes(EstadoCuenta e, string negocio, int anchoMm)
        {
            int ancho = AnchoEstado(anchoMm);
            Encoding enc = ObtenerEncoding();
            var buf = new List<byte>();
            void Cmd(byte[] b) { buf.AddRange(b); }
            void Texto(string s) { buf.AddRange(enc.GetBytes(s)); buf.Add(EscPos.LF); }

            Cmd(EscPos.Init());
            // The reset restores the printer's default table, so the CP858 text needs its table.
            Cmd(EscPos.CodePage858());
            Cmd(EscPos.Align(1));
            if (!string.IsNullOrWhiteSpace(negocio))
                foreach (var l in Envolver(negocio, ancho)) Texto(l);
            Cmd(EscPos.Align(0));
            foreach (var l in EstadoLineas(e, ancho)) Texto(l);
            Cmd(EscPos.Feed(3));
            Cmd(EscPos.Cut());
            return buf.ToArray();
        }

        /// <summary>Texto plano del estado de cuenta para la vista previa.</summary>
        public static string BuildEstadoCuentaPreview(EstadoCuenta e, string negocio, int anchoMm)
        {
            int ancho = AnchoEstado(anchoMm);
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(negocio))
                foreach (var l in Envolver(negocio, ancho)) sb.AppendLine(Centrar(l, ancho));
            foreach (var l in EstadoLineas(e, ancho)) sb.AppendLine(l);
            return sb.ToString();
        }
    }
}
