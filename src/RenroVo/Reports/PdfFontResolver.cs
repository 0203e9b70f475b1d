using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace RenroVo.Reports
{
    /// <summary>
    /// PDFsharp 6 no trae fuentes propias: a cualquier familia pedida (el reporte pide "Arial")
    /// le sirve un TTF del equipo. En Windows, Arial de %WINDIR%\Fonts; en Linux, DejaVu Sans
    /// (fonts-dejavu-core) o, si falta, el primer .ttf de /usr/share/fonts con negrita simulada.
    /// </summary>
    internal sealed class PdfFontResolver : IFontResolver
    {
        private static readonly object Candado = new object();
        private readonly string _normal, _negrita;

        /// <summary>Se instala una sola vez, antes del primer dibujo.</summary>
        public static void Registrar()
        {
            lock (Candado)
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new PdfFontResolver();
        }

        private PdfFontResolver()
        {
            string win = Environment.GetEnvironmentVariable("WINDIR");
            string fuentes = string.IsNullOrEmpty(win) ? null : Path.Combine(win, "Fonts");
            string dejavu = "/usr/share/fonts/truetype/dejavu/";
            _normal = Existente(fuentes == null ? null : Path.Combine(fuentes, "arial.ttf"), dejavu + "DejaVuSans.ttf");
            _negrita = Existente(fuentes == null ? null : Path.Combine(fuentes, "arialbd.ttf"), dejavu + "DejaVuSans-Bold.ttf");
            if (_normal == null && Directory.Exists("/usr/share/fonts"))
                _normal = Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            if (_normal == null) throw new InvalidOperationException("No se encontró una fuente TrueType en este equipo para generar el PDF.");
            // Sin archivo de negrita se usa la normal y PDFsharp simula la negrita; la cursiva siempre se simula.
            if (bold && _negrita != null) return new FontResolverInfo("negrita", false, italic);
            return new FontResolverInfo("normal", bold, italic);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName == "negrita" ? _negrita : _normal);
        }

        private static string Existente(params string[] rutas)
        {
            return rutas.FirstOrDefault(r => r != null && File.Exists(r));
        }
    }
}
