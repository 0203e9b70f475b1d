using System;
using System.IO;
using RenroVo.Data;
using RenroVo.Licensing;

namespace RenroVo.Services
{
    /// <summary>
    /// Activación de la licencia de este equipo. La llave la firma el fabricante a partir del
    /// código del equipo; aquí solo se comprueba y, si es buena, se guarda en licencia.key junto
    /// a los datos. La llave guardada se vuelve a comprobar completa cada vez que se consulta.
    /// </summary>
    public class LicenseService
    {
        private static string RutaLlave => Path.Combine(AppPaths.DataDirectory, "licencia.key");

        /// <summary>Código que el cliente envía para pedir su llave.</summary>
        public string CodigoMaquina => MachineFingerprint.ObtenerCodigo();

        public bool Activa => Comprobar(LeerGuardada(), out _, out _);

        /// <summary>Texto para el usuario sobre la licencia de este equipo.</summary>
        public string EstadoActual
        {
            get
            {
                var llave = LeerGuardada();
                if (llave == null) return "Este equipo no tiene licencia activada.";
                return Comprobar(llave, out var datos, out var error) ? Vigencia(datos) : error;
            }
        }

        /// <summary>Comprueba la llave y, si es válida para este equipo, la guarda.</summary>
        public bool Activar(string llave, out string mensaje)
        {
            if (!Comprobar(llave, out var datos, out mensaje)) return false;
            try { File.WriteAllText(RutaLlave, llave.Trim()); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                mensaje = "La llave es válida, pero no se pudo guardar: " + ex.Message;
                return false;
            }
            mensaje = "Licencia activada. " + Vigencia(datos);
            return true;
        }

        private static string Vigencia(LicenseData datos)
            => datos.EsPerpetua ? "Licencia activa (perpetua)."
                : "Licencia activa hasta el " + datos.FechaExpiracion.Value.ToString("dd/MM/yyyy") + ".";

        private static string LeerGuardada()
        {
            try { return File.Exists(RutaLlave) ? File.ReadAllText(RutaLlave) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Firma del fabricante (LicenseManager), luego lo que LicenseManager deja al llamador:
        /// las huellas de este equipo y la fecha de expiración.
        /// </summary>
        private static bool Comprobar(string llave, out LicenseData datos, out string error)
        {
            if (!LicenseManager.Verificar(llave, out datos, out error)) return false;
            try
            {
                if (!Iguales(datos.MachineHash, MachineFingerprint.ObtenerHash()))
                {
                    error = "La llave pertenece a otro equipo. Envíe el código de este equipo para recibir su llave.";
                    return false;
                }
                if (datos.Version >= 2 && !Iguales(datos.MachineHashHardware, MachineFingerprint.ObtenerHashHardware()))
                {
                    error = "La llave pertenece a otro equipo (el hardware no coincide). Envíe el código de este equipo para recibir su llave.";
                    return false;
                }
            }
            catch (InvalidOperationException ex)
            {
                error = ex.Message;
                return false;
            }
            // The expiry day itself still counts as valid.
            if (datos.FechaExpiracion.HasValue && DateTime.Today > datos.FechaExpiracion.Value.Date)
            {
                error = "La licencia venció el " + datos.FechaExpiracion.Value.ToString("dd/MM/yyyy") + ".";
                return false;
            }
            return true;
        }

        private static bool Iguales(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
