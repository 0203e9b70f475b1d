using System;
using System.Threading.Tasks;
using Kodomo.Access.Backups;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>
    /// Cuenta Kodomo del dueño, compartida por respaldos, informes y traspasos: crearla, iniciar
    /// sesión o recuperar la contraseña con un código por correo, y autorizar con ella.
    /// </summary>
    public sealed class AccountServicesService
    {
        private readonly AppSession session;
        private readonly AuthService auth;
        private readonly CloudBackupService cloud;
        private readonly CloudClient client;
        private readonly Action<int?, string> audit;
        private Func<CloudReply, Usuario, Task> enableTransfers;
        /// <summary>Receives each verified reply with the services it authorizes (a bit mask).</summary>
        public Action<CloudReply, int> AccountVerified { get; set; }

        public AccountServicesService(IDbConnectionFactory factory, AppSession session, AuthService auth,
            ConfiguracionService config, EmailAccessService access, EmailReportService reports,
            CloudBackupService cloud, CloudClient client, Action<int?, string> audit)
        {
            this.session = session;
            this.auth = auth;
            this.cloud = cloud;
            this.client = client ?? cloud.Client;
            this.audit = audit;
        }

        /// <summary>Keeps the delegate that enables transfers once the owner is verified.</summary>
        public void ConfigureTransfers(Func<CloudReply, Usuario, Task> enable) { enableTransfers = enable; }

        /// <summary>
        /// action is "register", "login" or "reset". The cloud mails a code to the address; for a
        /// reset, password is the new one. The reply's RequestId goes to Confirm with the code.
        /// </summary>
        public CloudReply Start(string action, string email, string password, string confirmation)
        {
            email = CloudAccountValidation.Validate(action, email, password, confirmation);
            return client.Send("account/start", null, new { Action = action, Email = email, Password = password });
        }

        /// <summary>Checks the mailed code and authorizes the verified account in this session.</summary>
        public CloudReply Confirm(string requestId, string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Escribe el código que te enviamos por correo.");
            var owner = client.Send("account/confirm", null, new { RequestId = requestId, Code = code.Trim() });
            Authorize(owner);
            return owner;
        }

        /// <summary>
        /// Remembers the owner for this local session, records who authorized, and enables
        /// transfers when this database is a branch and the user may configure them. Call it again
        /// after binding the database to a branch.
        /// </summary>
        public void Authorize(CloudReply owner)
        {
            // The owner is remembered only for a local session; before sign-in (the first run)
            // the caller keeps the reply it got.
            var user = session.UsuarioActual;
            if (user != null) AccountVerified?.Invoke(owner, 1);
            audit?.Invoke(user?.Id, "Cuenta de nube verificada: " + owner.Email);
            if (enableTransfers != null && user != null && cloud.State()?.Branch != null && auth.ObtenerPermisos(user.Id).Contains(Permisos.TraspasosConfigurar))
                enableTransfers(owner, user).GetAwaiter().GetResult();
        }
    }
}
