using System.Collections.Generic;

namespace RenroVo.Services
{
    /// <summary>Resultado de importar productos desde un archivo CSV.</summary>
    public class ResultadoImport
    {
        public int Creados { get; set; }
        public int Actualizados { get; set; }
        public int Errores { get; set; }
        /// <summary>
        /// Holds at most 15 messages because ProductoService caps them, so Errores can exceed its
        /// count.
        /// </summary>
        public List<string> Mensajes { get; } = new List<string>();
    }
}
