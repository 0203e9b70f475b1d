using System;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Orquesta generación y verificación de llaves.
    /// LLAVE = payload(v1:14|v2:22) + firma-ECDSA(64), Base32, agrupada de 5 con guiones.
    /// Longitud total esperada: v1 = 78 bytes, v2 = 86 bytes.
    /// </summary>
    public static class LicenseManager
    {
        // 64 + 14 = 78 bytes.
        private const int TamañoTotal = 64 + LicenseCodec.TamañoPayload;
        // 64 + 22 = 86 bytes.
        private const int TamañoTotalV2 = 64 + LicenseCodec.TamañoPayloadV2;

        /// <summary>Devuelve la LLAVE agrupada lista para que el cliente la ingrese.</summary>
        public static string GenerarLlave(LicenseData datos, byte[] privBlob)
        {
            byte[] payload = LicenseCodec.SerializarPayload(datos);
            // The signature covers exactly the payload bytes and follows them, so verification
            // splits the key by length.
            byte[] firma = LicenseCrypto.Firmar(payload, privBlob);
            byte[] combinado = new byte[payload.Length + firma.Length];
            Buffer.BlockCopy(payload, 0, combinado, 0, payload.Length);
            Buffer.BlockCopy(firma, 0, combinado, payload.Length, firma.Length);
            // Example for v1: 78 bytes give 125 characters, which is 25 groups and 149 characters
            // with the dashes. For v2: 86 bytes give 138 characters, which is 28 groups and 165
            // characters.
            return Base32.Agrupar(Base32.Encode(combinado), 5);
        }

        /// <summary>
        /// Verifica una LLAVE. Acepta v1 (78 bytes) y v2 (86 bytes).
        /// </summary>
        public static bool Verificar(string llave, out LicenseData datos, out string error)
        {
            datos = null;
            error = null;

            if (string.IsNullOrWhiteSpace(llave)) { error = "La llave está vacía."; return false; }

            byte[] combinado;
            // Decode normalizes first, so dashes, spaces, lower case and the 0/1 aliases are
            // accepted.
            try { combinado = Base32.Decode(llave); }
            catch (Exception ex) { error = "La llave tiene caracteres inválidos. " + ex.Message; return false; }

            // Aceptar v1 y v2 según la longitud total.
            int tamPayload;
            // The total length alone decides the split. The header byte is compared with it only
            // after the signature passes.
            if (combinado.Length == TamañoTotal) tamPayload = LicenseCodec.TamañoPayload;
            else if (combinado.Length == TamañoTotalV2) tamPayload = LicenseCodec.TamañoPayloadV2;
            else { error = "La llave tiene una longitud inválida."; return false; }

            var payload = new byte[tamPayload];
            var firma = new byte[LicenseCrypto.TamañoFirma];
            Buffer.BlockCopy(combinado, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(combinado, payload.Length, firma, 0, firma.Length);

            // The signature is checked before parsing, so unsigned bytes are never deserialized.
            if (!LicenseCrypto.Verificar(payload, firma))
            {
                error = "La llave no es válida (firma incorrecta).";
                return false;
            }

            try { datos = LicenseCodec.DeserializarPayload(payload); }
            catch (Exception ex)
            {
                error = "No se pudo leer la licencia. " + ex.Message;
                return false;
            }

            // La versión de la cabecera debe corresponder a la longitud de la llave.
            if (LicenseCodec.TamañoDeVersion(datos.Version) != tamPayload)
            {
                error = "La versión de la licencia no es compatible.";
                // Every failing return leaves datos null, even when the payload was parsed.
                datos = null;
                return false;
            }

            // Any other signed edition is rejected here. Expiry and the machine hashes are
            // returned in datos but are not compared in this method.
            if (datos.Edicion != 6)
            {
                error = "La licencia pertenece a una edición no compatible.";
                datos = null;
                return false;
            }
            return true;
        }
    }
}
