/*
 * Validates a product code and encodes it as a Code 128 module pattern with ZXing, then works out
 * printable sizes for labels. The bar count from Encode feeds ModuleWidth, and PaperUnits converts
 * label measures for the printer.
 */
using System;
using ZXing;
using ZXing.OneD;

namespace RenroVo.Printing
{
    public static class ProductLabel
    {
        public const int QuietModules = 10;

        public static bool[] Encode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("El producto no tiene código de barras. Captúralo en Editar o desmarca Código de barras.");
            if (code.Length > 80)
                throw new ArgumentException("El código es demasiado largo para una etiqueta (máximo 80 caracteres).");
            foreach (char c in code)
                if (c < 32 || c > 126)
                    throw new ArgumentException("El código debe contener letras, números o símbolos ASCII imprimibles.");
            return new Code128Writer().encode(code);
        }

        public static float ModuleWidth(int bars, float widthMm, float dpi)
        {
            if (bars <= 0 || widthMm <= 0 || dpi <= 0)
                throw new ArgumentException("Medidas de impresión inválidas.");
            float pixel = 25.4f / dpi;
            // The width is split over the bars plus ten quiet modules on each side, then rounded
            // down to whole printer dots. With 200 bars, 100 mm and 203 dpi, a dot is about 0.125
            // mm and 100/220 is 0.4545 mm, which is 3 whole dots, so the module is 0.375 mm.
            float module = (float)Math.Floor((widthMm / (bars + 2 * QuietModules)) / pixel) * pixel;
            if (module < 0.25f)
                throw new ArgumentException("El código no cabe con barras legibles. Aumenta el ancho o reduce los márgenes.");
            return module;
        }

        public static int PaperUnits(decimal mm)
        {
            if (mm < QuietModules || mm > 500)
                throw new ArgumentException("La medida debe estar entre 10 y 500 mm y ser compatible con la impresora.");
            // Converts millimetres to hundredths of an inch: 80 mm gives 314.96, which rounds to
            // 315.
            return (int)Math.Round(mm / 25.4m * 100m);
        }
    }
}
