/*
 * Checks the form input for cloud backup account actions before any request is sent, and defines
 * the exception that carries an HTTP status from the cloud. Validate accepts only register, login
 * or reset, normalizes the email, and applies the password and confirmation rules. On the first
 * failure it throws ArgumentException with a user-facing message.
 */
using System;
using System.Net.Mail;

namespace RenroVo.Services
{
    public static class CloudAccountValidation
    {
        /// <summary>
        /// Returns the trimmed, lower-cased email. The parsed address must equal the input, which
        /// rejects text MailAddress would accept with extras, such as a display name in angle
        /// brackets. Confirmation is compared only for register and reset.
        /// </summary>
        public static string Validate(string action, string email, string password, string confirmation)
        {
            if (action != "register" && action != "login" && action != "reset")
                throw new ArgumentException("Elige crear una cuenta, iniciar sesión o recuperar tu contraseña.");
            email = (email ?? "").Trim().ToLowerInvariant();
            if (email.Length == 0) throw new ArgumentException("Escribe el correo de tu cuenta de respaldos.");
            try
            {
                var parsed = new MailAddress(email);
                if (email.Length > 254 || parsed.Address != email || email.IndexOfAny(new[] {'\r','\n','\t',' '}) >= 0) throw new FormatException();
            }
            catch (FormatException)
            {
                throw new ArgumentException("Escribe un correo válido al que tengas acceso.");
            }
            if (string.IsNullOrWhiteSpace(password) || password.Length < 12 || password.Length > 128)
                throw new ArgumentException(action == "login"
                    ? "Escribe tu contraseña de respaldos (de 12 a 128 caracteres). Si la olvidaste, elige Recuperar contraseña."
                    : "Crea una contraseña de respaldos de 12 a 128 caracteres antes de pedir el código.");
            if (action != "login" && password != confirmation)
                throw new ArgumentException("Confirma la misma contraseña en los dos campos antes de pedir el código.");
            return email;
        }

    }

    /// <summary>
    /// Un error HTTP de la nube que conserva el código de estado y el texto del motivo.
    /// </summary>
    public sealed class CloudRequestException : InvalidOperationException
    {
        /// <summary>
        /// Because it derives from InvalidOperationException, handlers for that type also catch it;
        /// StatusCode keeps the numeric status beside the message.
        /// </summary>
        public int StatusCode { get; }
        public CloudRequestException(int status, string text) : base(text) { StatusCode = status; }
    }
}
