using System;
using System.Security.Cryptography;
using System.Text;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Recuperación de la contraseña del administrador con autorización del proveedor.
    ///
    /// SOLICITUD = marca 'R'(1), fecha UTC(4 u32 en segundos desde 2020-01-01), hash del equipo(8),
    ///             reto aleatorio(8), usuario (UTF-8, el resto), en Base32 agrupado de 5.
    /// AUTORIZACIÓN = solicitud + firma-ECDSA(64) del proveedor sobre los bytes de la solicitud,
    ///             en Base32, igual que una LLAVE de licencia. Se verifica con LicenseCrypto.
    /// </summary>
    public static class PasswordRecoveryManager
    {
        // La marca difiere de las versiones de licencia (1 y 2): una firma de licencia no sirve aquí.
        private const byte Marca = (byte)'R';
        private const int TamañoReto = 8;
        private const int TamañoFijo = 1 + 4 + MachineFingerprint.TamañoHash + TamañoReto;
        private static readonly DateTime Epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>La autorización vale 24 horas desde que se creó la solicitud.</summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromHours(24);

        public static string CrearSolicitud(string usuario, byte[] machineHash, DateTime utc)
        {
            if (string.IsNullOrWhiteSpace(usuario)) throw new ArgumentException("El usuario es obligatorio.");
            if (machineHash == null || machineHash.Length != MachineFingerprint.TamañoHash) throw new ArgumentException("MachineHash inválido.");
            double seg = Math.Floor((utc - Epoch).TotalSeconds);
            if (seg < 0 || seg > uint.MaxValue) throw new ArgumentOutOfRangeException("utc", "La fecha está fuera del rango permitido.");

            byte[] nombre = Encoding.UTF8.GetBytes(usuario);
            byte[] b = new byte[TamañoFijo + nombre.Length];
            b[0] = Marca;
            uint s = (uint)seg;
            for (int i = 0; i < 4; i++) b[1 + i] = (byte)(s >> (8 * i));
            Array.Copy(machineHash, 0, b, 5, 8);
            byte[] reto = new byte[TamañoReto];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(reto);
            Array.Copy(reto, 0, b, 13, TamañoReto);
            Array.Copy(nombre, 0, b, TamañoFijo, nombre.Length);
            return Base32.Agrupar(Base32.Encode(b), 5);
        }

        public static bool VerificarAutorizacion(string autorizacion, string solicitudGuardada, byte[] machineHash, DateTime utc,
            out PasswordRecoveryRequest solicitud, out string error)
        {
            solicitud = null;
            error = null;
            if (string.IsNullOrWhiteSpace(autorizacion)) { error = "La autorización está vacía."; return false; }

            byte[] combinado;
            try { combinado = Base32.Decode(autorizacion); }
            catch (Exception ex) { error = "La autorización tiene caracteres inválidos. " + ex.Message; return false; }
            if (combinado.Length <= TamañoFijo + LicenseCrypto.TamañoFirma) { error = "La autorización tiene una longitud inválida."; return false; }

            var payload = new byte[combinado.Length - LicenseCrypto.TamañoFirma];
            var firma = new byte[LicenseCrypto.TamañoFirma];
            Buffer.BlockCopy(combinado, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(combinado, payload.Length, firma, 0, firma.Length);

            // La firma se comprueba antes de leer nada, como en las llaves de licencia.
            if (!LicenseCrypto.Verificar(payload, firma)) { error = "La autorización no es válida (firma incorrecta)."; return false; }

            byte[] guardada;
            try { guardada = Base32.Decode(solicitudGuardada ?? ""); }
            catch { error = "La solicitud guardada no es válida. Genere una nueva."; return false; }
            if (!Iguales(payload, guardada)) { error = "La autorización no corresponde a la solicitud actual."; return false; }

            var leida = Leer(payload);
            if (leida == null) { error = "La autorización no es de recuperación de contraseña."; return false; }
            if (machineHash == null || !Iguales(leida.MachineHash, machineHash)) { error = "La autorización pertenece a otro equipo."; return false; }
            if (utc - leida.FechaUtc > Vigencia) { error = "La autorización expiró. Genere una nueva solicitud."; return false; }

            solicitud = leida;
            return true;
        }

        /// <summary>Huella (SHA-256 en hex) de la autorización, para no aceptarla dos veces.</summary>
        public static string HuellaAutorizacion(string autorizacion)
        {
            // Se normaliza antes, así guiones, espacios o minúsculas dan la misma huella.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Base32.Normalizar(autorizacion ?? "")))).Replace("-", "");
        }

        private static PasswordRecoveryRequest Leer(byte[] b)
        {
            if (b.Length <= TamañoFijo || b[0] != Marca) return null;
            uint s = (uint)(b[1] | (b[2] << 8) | (b[3] << 16) | (b[4] << 24));
            var r = new PasswordRecoveryRequest
            {
                FechaUtc = Epoch.AddSeconds(s),
                MachineHash = new byte[MachineFingerprint.TamañoHash],
                Reto = new byte[TamañoReto]
            };
            Array.Copy(b, 5, r.MachineHash, 0, r.MachineHash.Length);
            Array.Copy(b, 13, r.Reto, 0, TamañoReto);
            r.Usuario = Encoding.UTF8.GetString(b, TamañoFijo, b.Length - TamañoFijo);
            return r;
        }

        private static bool Iguales(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int dif = 0;
            for (int i = 0; i < a.Length; i++) dif |= a[i] ^ b[i];
            return dif == 0;
        }
    }
}
