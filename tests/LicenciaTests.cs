/*
 * Feeds LicenseManager.Verificar and PasswordRecoveryManager.VerificarAutorizacion inputs that
 * lack a valid manufacturer signature, and checks that each one is refused with an error text. The
 * license cases step from blank input, through bad characters and bad length, to a well-formed
 * payload whose signature fails.
 */
using System;
using System.Linq;
using RenroVo.Licensing;
using Xunit;

namespace RenroVo.Tests
{
    public class LicenciaTests
    {
        [Fact]
        public void LlavesQueElFabricanteNoFirmoSeRechazan()
        {
            LicenseData datos; string error;
            // Whitespace only counts as an empty key.
            Assert.False(LicenseManager.Verificar("  ", out datos, out error));
            Assert.Equal("La llave está vacía.", error);

            Assert.False(LicenseManager.Verificar("ABC!?", out datos, out error));
            Assert.StartsWith("La llave tiene caracteres inválidos.", error);

            // The text is valid Base32, but a 20-byte key is refused with the length error.
            Assert.False(LicenseManager.Verificar(Base32.Encode(new byte[20]), out datos, out error));
            Assert.Equal("La llave tiene una longitud inválida.", error);

            // Un payload v1 bien formado seguido de una firma que no es del fabricante.
            var sinFirma = Enumerable.Repeat((byte)7, 78).ToArray();
            sinFirma[0] = 1; sinFirma[1] = 6;
            // Agrupar splits the text into groups of five, as a user would type it; the grouped
            // form still decodes, so the signature check is what fails.
            Assert.False(LicenseManager.Verificar(Base32.Agrupar(Base32.Encode(sinFirma), 5), out datos, out error));
            Assert.Equal("La llave no es válida (firma incorrecta).", error);
            // On failure the out data is left null.
            Assert.Null(datos);
        }

        [Fact]
        public void AutorizacionDeRecuperacionSinFirmaDelFabricanteSeRechaza()
        {
            var hash = MachineFingerprint.ObtenerHash();
            var solicitud = PasswordRecoveryManager.CrearSolicitud("admin", hash, DateTime.UtcNow);
            Assert.False(string.IsNullOrWhiteSpace(solicitud));

            PasswordRecoveryRequest req; string error;
            // La solicitud misma no es una autorización: no lleva la firma del fabricante.
            Assert.False(PasswordRecoveryManager.VerificarAutorizacion(solicitud, solicitud, hash, DateTime.UtcNow, out req, out error));
            Assert.False(string.IsNullOrEmpty(error));
            // Arbitrary encoded bytes are refused as well, again with an error text.
            Assert.False(PasswordRecoveryManager.VerificarAutorizacion(Base32.Encode(new byte[120]), solicitud, hash, DateTime.UtcNow, out req, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
