/*
 * Keeps a verified e-mail per user for password recovery through a remote service, plus one-use
 * emergency codes for recovery without a connection. BeginVerify and BeginReset call the service
 * and record a pending request row through Keep, with a fresh credential whose sealed copy goes to
 * the service. ConfirmEmail and Reset look that row up with Pending, call the matching confirm
 * endpoint, and only then change local tables or the password. Reset and ResetOffline queue a
 * receipt in access_notifications. FlushNotifications sends queued receipts on a background task,
 * and gate lets only one round run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Kodomo.Access;
using RenroVo.Core.Interfaces;

namespace RenroVo.Services
{
    /// <summary>
    /// Password recovery through a verified e-mail, and the offline emergency codes handed out when
    /// the address is verified. State is kept in the access_* tables; only code hashes are stored.
    /// </summary>
    public sealed class EmailAccessService
    {
        /// <summary>
        /// Request lifetime in seconds (900), used only when the service's reply has no positive
        /// Expires.
        /// </summary>
        private const int Lifetime = 15 * 60;
        /// <summary>
        /// 31 symbols: the letters without I, L and O, and the digits 2 to 9.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Shared SELECT prefix; it ends in a space so callers can append a WHERE clause directly.
        /// </summary>
        private const string AccountColumns = "SELECT a.user_id, a.account_id, a.certificate, a.defer_until, u.nombre_usuario AS username, a.email FROM access_accounts a JOIN usuarios u ON u.id = a.user_id ";
        private readonly IDbConnectionFactory factory;
        private readonly AuthService auth;
        private readonly AppSession session;
        private readonly ConfiguracionService config;
        private readonly EmailAccessClient client;
        private readonly string machine, keyId;
        /// <summary>The maker's public key. It only seals what is handed to the maker; nothing here can open it.</summary>
        private readonly RSAParameters makerKey;
        private readonly object gate = new object();
        /// <summary>
        /// The current or last flush round; read and replaced only under gate.
        /// </summary>
        private Task flushing = Task.CompletedTask;

        public EmailAccessService(IDbConnectionFactory factory, AuthService auth, AppSession session,
            ConfiguracionService config, EmailAccessClient client, string machine, string modulus,
            string exponent, string keyId)
        {
            this.factory = factory; this.auth = auth; this.session = session; this.config = config;
            this.client = client; this.machine = machine; this.keyId = keyId;
            // Modulus and exponent arrive as base64 text; a malformed value throws here, at
            // construction.
            makerKey = new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) };
        }

        /// <summary>Active users whose verified address is this e-mail.</summary>
        public List<AccessAccount> Accounts(string email)
        {
            using (var c = factory.CreateOpenConnection())
                return c.Query<AccessAccount>(AccountColumns + "WHERE u.activo = 1 AND a.email = @email ORDER BY u.nombre_usuario", new { email = Normalize(email) }).AsList();
        }

        /// <summary>The user's verified address, or null. Inactive users count only with includeInactive.</summary>
        public AccessAccount Profile(int userId, bool includeInactive)
        {
            using (var c = factory.CreateOpenConnection())
                return c.QueryFirstOrDefault<AccessAccount>(AccountColumns + "WHERE a.user_id = @userId AND (@includeInactive = 1 OR u.activo = 1)", new { userId, includeInactive });
        }

        /// <summary>A request that has not lapsed, or null.</summary>
        public LocalAccessRequest Pending(string requestId)
        {
            using (var c = factory.CreateOpenConnection())
                return c.QueryFirstOrDefault<LocalAccessRequest>("SELECT * FROM access_requests WHERE id = @requestId AND expires > @now", new { requestId, now = Now() });
        }

        /// <summary>Mails a code to the signed-in user's address (email/start). ConfirmEmail finishes.</summary>
        public async Task<AccessResponse> BeginVerify(string email)
        {
            // Verification is only for the user signed in to the session.
            var user = session.UsuarioActual ?? throw new InvalidOperationException("Inicia sesión para verificar tu correo.");
            email = Normalize(email);
            // MailAddress parses display-name forms too; requiring its Address to equal the
            // normalized text accepts only a bare address.
            try { if (new MailAddress(email).Address != email) throw new FormatException(); }
            catch (FormatException) { throw new ArgumentException("Escribe un correo válido al que tengas acceso."); }
            // Seal produces the credential that Keep stores locally beside the request.
            var reply = await client.Send("email/start", new { UserId = user.Id, Username = user.NombreUsuario, Email = email, Machine = machine, Business = config.NegocioNombre, KeyId = keyId, Seal = Seal(out var credential) }).ConfigureAwait(false);
            Keep(reply, user.Id, "email", user.NombreUsuario, email, credential, null);
            return reply;
        }

        /// <summary>
        /// Confirms the mailed code (email/confirm), keeps the address and replaces the user's
        /// emergency codes. The codes are returned once; only their hashes stay here.
        /// </summary>
        public async Task<AccessSaved> ConfirmEmail(string requestId, string code)
        {
            var request = Pending(requestId);
            // The kind check stops a reset request id from being used to confirm an e-mail.
            if (request == null || request.Kind != "email") throw new InvalidOperationException("La solicitud venció. Pide un código nuevo.");
            // The service is called first, so a rejected code throws before any local row changes.
            var reply = await client.Send("email/confirm", new { RequestId = requestId, Code = (code ?? "").Trim(), Machine = machine }).ConfigureAwait(false);
            var username = request.Context.Username;
            // Eight new emergency codes; their plain text leaves only in the returned object.
            var codes = Enumerable.Range(0, 8).Select(_ => NewCode()).ToArray();
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Delete then insert, in one transaction, keeps at most one verified address per
                // user.
                c.Execute("DELETE FROM access_accounts WHERE user_id = @UserId", new { request.UserId }, tx);
                c.Execute("INSERT INTO access_accounts(user_id, account_id, certificate, username, email) VALUES(@UserId, @AccountId, @Certificate, @username, @Email)",
                    new { request.UserId, reply.AccountId, reply.Certificate, username, request.Email }, tx);
                // Earlier emergency codes stop working once the new set is committed.
                c.Execute("DELETE FROM access_emergency_codes WHERE user_id = @UserId", new { request.UserId }, tx);
                foreach (var item in codes)
                    c.Execute("INSERT INTO access_emergency_codes(user_id, code_hash) VALUES(@UserId, @hash)", new { request.UserId, hash = Hash(item) }, tx);
                // Deleting the request inside the transaction means a confirmed request can't be
                // confirmed again.
                c.Execute("DELETE FROM access_requests WHERE id = @requestId", new { requestId }, tx);
                tx.Commit();
            }
            return new AccessSaved { Username = username, EmergencyCodes = codes };
        }

        /// <summary>Mails the user name and an authorization to the address (reset/start).</summary>
        public async Task<AccessResponse> BeginReset(string email, int userId)
        {
            // A userId of 0 matches every account with this address; otherwise only that user.
            var found = Accounts(email).Where(a => userId == 0 || a.UserId == userId).ToList();
            // Exactly one match is required: none means the address isn't verified here, several
            // means the caller must pick a user.
            if (found.Count != 1)
                throw new InvalidOperationException(found.Count == 0
                    ? "Ese correo no está verificado en este equipo. Usa un código de emergencia o recupera con ayuda del proveedor."
                    : "Selecciona el usuario que quieres recuperar.");
            var account = found[0];
            // The stored account id, certificate and user name go to the service with the new
            // seal.
            var reply = await client.Send("reset/start", new { account.AccountId, account.Certificate, account.Email, account.UserId, account.Username, Machine = machine, Business = config.NegocioNombre, KeyId = keyId, Seal = Seal(out var credential) }).ConfigureAwait(false);
            Keep(reply, account.UserId, "reset", account.Username, account.Email, credential, account.Certificate);
            return reply;
        }

        /// <summary>
        /// The service spends the code (reset/confirm), then the password changes here and a
        /// receipt is queued for reset/receipt. A password the rules refuse leaves the code unspent.
        /// </summary>
        public async Task<AccessSaved> Reset(string requestId, string code, string password, string confirmation)
        {
            var request = Pending(requestId);
            if (request == null || request.Kind != "reset") throw new InvalidOperationException("La autorización venció. Pide un correo nuevo.");
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Escribe el código de autorización del correo.");
            // Checked before the service call, so a refused password never reaches reset/confirm.
            CheckPassword(password, confirmation);
            // Only active users can be reset, even with a pending request.
            var account = Profile(request.UserId, false) ?? throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
            // If the service refuses the code this throws, and the password stays unchanged.
            await client.Send("reset/confirm", new { RequestId = requestId, Code = code.Trim(), account.AccountId, Machine = machine }).ConfigureAwait(false);
            auth.CambiarPassword(request.UserId, password);
            using (var c = factory.CreateOpenConnection())
                c.Execute("DELETE FROM access_requests WHERE id = @requestId", new { requestId });
            // Passing the request's stored credential lets Queue attach an HMAC proof to the
            // receipt.
            Queue(new AccessReceipt { Kind = "email", RequestId = requestId, AccountId = account.AccountId }, request.Credential);
            // Not awaited; the flush runs on its own task and never throws.
            _ = FlushNotifications();
            return new AccessSaved { Username = account.Username };
        }

        /// <summary>Resets the password of the code's user without a connection. Each code is good once.</summary>
        public AccessSaved ResetOffline(string emergencyCode, string password, string confirmation)
        {
            CheckPassword(password, confirmation);
            // Hashing normalizes the code, so "abcde fghjk" finds the row stored for
            // "ABCDE-FGHJK".
            var hash = Hash(emergencyCode);
            AccessAccount owner;
            int left;
            using (var c = factory.CreateOpenConnection())
            {
                // Only unused codes of active users match.
                owner = c.QueryFirstOrDefault<AccessAccount>("SELECT e.user_id, u.nombre_usuario AS username FROM access_emergency_codes e JOIN usuarios u ON u.id = e.user_id WHERE e.code_hash = @hash AND e.used_at IS NULL AND u.activo = 1", new { hash });
                // The conditional update spends the code before the password changes, so a second
                // attempt, even at the same moment, finds it used.
                if (owner == null || c.Execute("UPDATE access_emergency_codes SET used_at = @now WHERE code_hash = @hash AND used_at IS NULL", new { hash, now = DateTime.Now.ToString("s") }) != 1)
                    throw new InvalidOperationException("El código de emergencia no es válido o ya se usó.");
                auth.CambiarPassword(owner.UserId, password);
                // Counts the codes the user still has after this one.
                left = c.ExecuteScalar<int>("SELECT COUNT(*) FROM access_emergency_codes WHERE user_id = @UserId AND used_at IS NULL", new { owner.UserId });
            }
            // A user whose verified address is gone still gets the new password, but no receipt is
            // queued.
            var account = Profile(owner.UserId, false);
            // No credential is passed, so this receipt carries the certificate but no Proof.
            if (account != null) Queue(new AccessReceipt { Kind = "emergency", AccountId = account.AccountId, Certificate = account.Certificate }, null);
            FlushNotifications();
            // When the last code is spent, the caller is told new codes need a fresh e-mail
            // confirmation.
            return new AccessSaved { Username = owner.Username, NeedsNewEmailCode = left == 0 };
        }

        /// <summary>
        /// Sends the queued receipts in the background, oldest first, and never throws. A failure
        /// leaves the rest queued for the next call. The returned task ends when this round does.
        /// </summary>
        public Task FlushNotifications()
        {
            lock (gate)
            {
                // A running round is shared, never doubled; a new round starts only after the last
                // one ends.
                if (flushing.IsCompleted) flushing = Task.Run(() => SendQueued());
                return flushing;
            }
        }

        /// <summary>
        /// Each row is deleted only after its send returns; the first failure ends the round,
        /// keeping that row and every later one.
        /// </summary>
        private async Task SendQueued()
        {
            try
            {
                List<dynamic> rows;
                using (var c = factory.CreateOpenConnection())
                    rows = c.Query("SELECT id, body FROM access_notifications ORDER BY id").AsList();
                foreach (var row in rows)
                {
                    await client.Send("reset/receipt", WireJson.Decode<AccessReceipt>(Encoding.UTF8.GetBytes((string)row.body))).ConfigureAwait(false);
                    using (var c = factory.CreateOpenConnection())
                        c.Execute("DELETE FROM access_notifications WHERE id = @id", new { id = (long)row.id });
                }
            }
            catch { }
        }

        private void Keep(AccessResponse reply, int userId, string kind, string username, string email, string credential, string certificate)
        {
            var context = new AccessContext { Kind = kind, Username = username, Business = config.NegocioNombre, KeyId = keyId, Created = Now() };
            using (var c = factory.CreateOpenConnection())
            {
                // Lapsed requests are purged whenever a new one is kept.
                c.Execute("DELETE FROM access_requests WHERE expires <= @now", new { now = Now() });
                // Keyed by the service's RequestId; with a zero Expires and Now() at 1000, the row
                // lapses at 1900.
                c.Execute("INSERT OR REPLACE INTO access_requests(id, user_id, kind, context_json, email, credential, certificate, expires, machine) VALUES(@id, @userId, @kind, @context, @email, @credential, @certificate, @expires, @machine)",
                    new { id = reply.RequestId, userId, kind, context = Encoding.UTF8.GetString(WireJson.Encode(context)), email, credential, certificate, expires = reply.Expires > 0 ? reply.Expires : Now() + Lifetime, machine });
            }
        }

        /// <summary>
        /// An e-mail receipt carries an HMAC made with the request's credential, whose sealed copy
        /// went with reset/start, so the maker can tell it comes from the same installation.
        /// </summary>
        private void Queue(AccessReceipt receipt, string credential)
        {
            // Id, machine and time are set before the proof, because the HMAC covers them.
            receipt.Id = Guid.NewGuid().ToString("N"); receipt.Machine = machine; receipt.Time = Now();
            // Only receipts with a credential get a Proof.
            if (credential != null)
                using (var hmac = new HMACSHA256(Convert.FromBase64String(credential)))
                    receipt.Proof = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(receipt.Id + "\n" + receipt.RequestId + "\n" + machine + "\n" + receipt.Time)));
            using (var c = factory.CreateOpenConnection())
                c.Execute("INSERT INTO access_notifications(body, created) VALUES(@body, @created)", new { body = Encoding.UTF8.GetString(WireJson.Encode(receipt)), created = DateTime.Now.ToString("s") });
        }

        /// <summary>A fresh 32-byte credential, and its RSA-OAEP seal for the maker.</summary>
        private string Seal(out string credential)
        {
            // 32 random bytes form the request's credential; its base64 is stored locally.
            var secret = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(secret);
            credential = Convert.ToBase64String(secret);
            // The RSA key is not kept in a key container after use.
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.ImportParameters(makerKey);
                // true selects OAEP padding; only the holder of the matching private key can
                // recover the secret.
                return Convert.ToBase64String(rsa.Encrypt(secret, true));
            }
        }

        private static void CheckPassword(string password, string confirmation)
        {
            AuthService.ValidarPasswordNueva(password);
            // Rules are checked before the match, so a weak password fails even when both entries
            // agree.
            if (password != confirmation) throw new ArgumentException("La confirmación no coincide con la contraseña nueva.");
        }

        /// <summary>Ten characters without look-alikes, shown as XXXXX-XXXXX.</summary>
        private static string NewCode()
        {
            var text = new StringBuilder();
            var one = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
                while (text.Length < 10)
                {
                    rng.GetBytes(one);
                    // 248 is 31 × 8, so bytes 0–247 give each symbol eight chances; bytes 248–255
                    // are skipped to keep the symbols equally likely.
                    if (one[0] < 248) text.Append(Alphabet[one[0] % Alphabet.Length]);
                }
            // For example "ABCDE23456" is shown as "ABCDE-23456".
            return text.ToString(0, 5) + "-" + text.ToString(5, 5);
        }

        /// <summary>Dashes, spaces and letter case don't count.</summary>
        private static string Hash(string code)
        {
            // Keeps letters and digits only, upper-cased, then takes the lowercase hex SHA-256; a
            // null code hashes as empty text.
            var plain = new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(plain))).Replace("-", "").ToLowerInvariant();
        }

        private static string Normalize(string email) { return (email ?? "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Unix time in seconds, the unit used in access_requests.expires and receipt times.
        /// </summary>
        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>Body of reset/receipt, kept in access_notifications until it is sent.</summary>
        internal sealed class AccessReceipt
        {
            /// <summary>
            /// Random GUID set by Queue; part of the HMAC message.
            /// </summary>
            public string Id { get; set; }
            public string Kind { get; set; }
            public string RequestId { get; set; }
            public string AccountId { get; set; }
            public string Certificate { get; set; }
            public string Machine { get; set; }
            public long Time { get; set; }
            /// <summary>
            /// Base64 HMAC-SHA256; stays null for emergency receipts.
            /// </summary>
            public string Proof { get; set; }
        }
    }
}
