namespace RenroVo.Printing
{
    /// <summary>
    /// Comandos ESC/POS para impresoras térmicas de tickets.
    /// </summary>
    public static class EscPos
    {
        public const byte ESC = 0x1B;
        public const byte GS = 0x1D;
        public const byte LF = 0x0A;

        public static byte[] Init() => new byte[] { ESC, 0x40 };
        public static byte[] FontA() => new byte[] { ESC, 0x4D, 0x00 };
        public static byte[] CodePage858() => new byte[] { ESC, 0x74, 0x13 };
        public static byte[] Align(byte n) => new byte[] { ESC, 0x61, n };
        public static byte[] Bold(bool on) => new byte[] { ESC, 0x45, (byte)(on ? 1 : 0) };
        public static byte[] Size(byte n) => new byte[] { GS, 0x21, n };
        public static byte[] Feed(byte n) => new byte[] { ESC, 0x64, n };
        /// <summary>
        /// Function B cut: feeds to the cutting position plus n units before cutting. With n = 0
        /// there is no extra feed.
        /// </summary>
        public static byte[] Cut() => new byte[] { GS, 0x56, 0x42, 0x00 };

        /// <summary>Pulso al cajón conectado al pin 2 del conector RJ11 (cajón estándar).</summary>
        public static byte[] AbrirCajon() => new byte[] { ESC, 0x70, 0x00, 25, 250 };

        /// <summary>Alto del código de barras en puntos (GS h).</summary>
        public static byte[] AltoCodigo(byte puntos) => new byte[] { GS, 0x68, puntos };

        /// <summary>Ancho del módulo del código de barras (GS w, 2..6).</summary>
        public static byte[] AnchoCodigo(byte n) => new byte[] { GS, 0x77, n };

        /// <summary>Posición del texto legible (GS H: 0 ninguno, 2 abajo).</summary>
        public static byte[] TextoCodigo(byte n) => new byte[] { GS, 0x48, n };

        /// <summary>EAN-13: se envían los primeros 12 dígitos; la impresora calcula el dígito
        /// de control. Se aceptan códigos de 12 o más dígitos.</summary>
        public static byte[] CodigoBarrasEan13(string codigo)
        {
            // Null becomes empty so it fails the length check with a clear message instead of a
            // NullReferenceException.
            if (codigo == null) codigo = "";
            if (codigo.Length < 12)
                throw new System.ArgumentException("Un EAN-13 necesita al menos 12 dígitos.");

            // Every character is checked, including those past the twelfth, even though only the
            // first 12 are sent.
            foreach (char c in codigo)
                if (c < '0' || c > '9')
                    throw new System.ArgumentException("Un EAN-13 solo admite dígitos.");

            // 4 command bytes + 12 digits. A 13th digit, if present, is dropped and the printer
            // computes its own check digit.
            var bytes = new byte[4 + 12];
            bytes[0] = GS;            // GS k 67 (EAN-13) n d1...dn
            bytes[1] = 0x6B;
            bytes[2] = 0x43;          // 67 = EAN-13
            bytes[3] = 12;            // n = 12
            for (int i = 0; i < 12; i++)
                bytes[4 + i] = (byte)codigo[i];
            return bytes;
        }
    }
}
