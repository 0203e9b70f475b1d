using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using RenroVo.App;
using RenroVo.Services;
using RenroVo.UI.Forms;

namespace RenroVo.UI.Transfers
{
    /// <summary>What the transfer screens use of the services and the session.</summary>
    public sealed class TransferWorkspaceAdapter
    {
        public TransferWorkspaceAdapter(AppServices services) { Services = services; }

        public AppServices Services { get; }
        public TransferService Transfers => Services.Traspasos;
        /// <summary>Null while this database is bound to no cloud account.</summary>
        public CloudState Cloud => Services.Nube.State();
        /// <summary>The owner verified in this session, or null.</summary>
        public CloudReply Owner => Services.CuentaNube.Current();

        /// <summary>Checks the permission; another user may authorize with a PIN.</summary>
        public bool Allow(IWin32Window owner, string permission, string action)
        {
            return PermisoHelper.Asegurar(Services, owner, permission, action);
        }

        /// <summary>True when this branch can send and receive now.</summary>
        public bool Ready
        {
            get { var t = Transfers.Estado(); return Cloud?.Branch != null && Services.Nube.IsPrimary() && t != null && t.Enabled && t.BlockedReason == null; }
        }

        /// <summary>This branch and what keeps transfers from working, in words for the user.</summary>
        public string Summary()
        {
            var cloud = Cloud;
            if (cloud?.Branch == null) return "Esta base aún no es sucursal de un negocio. Vincúlala en Cuenta y sucursales.";
            var t = Transfers.Estado();
            var text = "Sucursal " + cloud.Branch.Name + " del negocio " + cloud.Branch.Business + ". ";
            if (!Services.Nube.IsPrimary()) text += "Otro equipo es el principal de la sucursal; los traspasos se sincronizan allí.";
            else if (t == null || !t.Enabled) text += "Los traspasos no están habilitados: el dueño debe habilitarlos con su cuenta.";
            else if (t.BlockedReason != null) text += "Traspasos detenidos: " + t.BlockedReason;
            else text += "Traspasos habilitados.";
            if (Transfers.LastError != null) text += "\nÚltimo error: " + Transfers.LastError;
            return text;
        }

        /// <summary>
        /// The branches of this business: all of them with the owner's verified account, otherwise
        /// this one and those the transfer service lists.
        /// </summary>
        public List<CloudBranch> Branches()
        {
            var cloud = Cloud;
            if (cloud?.Branch == null) return new List<CloudBranch>();
            var owner = Owner;
            if (owner != null) return Services.Nube.Branches(owner).Where(b => b.BusinessId == cloud.Branch.BusinessId).ToList();
            // When the transfer service refuses (transfers not enabled here), this branch is still listed.
            var list = new List<CloudBranch> { cloud.Branch };
            try { list.AddRange(Transfers.ListarSucursales()); } catch (CloudRequestException) { }
            return list;
        }

        /// <summary>Enables transfers of this branch with the owner's verified account.</summary>
        public void Enable(CloudReply owner)
        {
            Transfers.HabilitarDesdeCuentaAsync(owner, Services.Session.UsuarioActual).GetAwaiter().GetResult();
        }
    }
}
