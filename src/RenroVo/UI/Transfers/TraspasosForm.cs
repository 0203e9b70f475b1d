/*
 * Lists the transfers from Pendientes and Recibidos, and lets the user send stock to a chosen
 * branch, receive a pending transfer, or return one. Recargar rebuilds the summary, enables the
 * controls only when workspace.Ready is true, and refills the grid with rows tagged by their
 * TransferLocalReceipt. Sincronizar runs TickAsync, refreshes the destination list and then calls
 * Recargar. Enviar, Recibir, Devolver and Habilitar call Sincronizar after they succeed, and each
 * checks its permission through workspace.Allow before asking for input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using RenroVo.Core.Models;
using RenroVo.Data.Repositories;
using RenroVo.UI.Forms;

namespace RenroVo.UI.Transfers
{
    /// <summary>
    /// Sends stock to another branch of the business and receives or returns what other branches
    /// sent here. Each action asks for its traspasos.* permission.
    /// </summary>
    public class TraspasosForm : Form
    {
        private readonly TransferWorkspaceAdapter workspace;
        private readonly Func<IWin32Window, CloudReply> verifyOwner;
        private readonly Label summary, status;
        private readonly ComboBox destination;
        private readonly DataGridView grid;
        private readonly Button send, receive, giveBack, enable;

        /// <param name="verifyOwner">Asks for the owner's account; null when it was not verified.</param>
        /// <param name="syncOnOpen">Synchronizes with the cloud as soon as the window shows.</param>
        public TraspasosForm(TransferWorkspaceAdapter workspace, Func<IWin32Window, CloudReply> verifyOwner, bool syncOnOpen)
        {
            this.workspace = workspace;
            this.verifyOwner = verifyOwner;
            Text = "Traspasos entre sucursales";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            summary = new Label { Name = "EstadoTraspasos", Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 10, 12, 0) };
            var top = new Panel { Dock = DockStyle.Top, Height = 52 };
            top.Controls.Add(new Label { Text = "Enviar a:", Left = 12, Top = 16, Width = 70 });
            // DisplayMember makes the combo box show each CloudBranch's Name.
            destination = new ComboBox { Name = "Destino", Left = 84, Top = 12, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
            top.Controls.Add(destination);
            send = Boton(top, "Enviar mercancía…", "Enviar", UiTheme.Primario);
            send.Left = 356; send.Top = 8;

            grid = new DataGridView { Name = "Traspasos", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(grid);
            foreach (var h in new[] { "Fecha", "De", "Producto", "Cantidad", "Nota", "Estado" }) grid.Columns.Add(h, h);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            receive = Boton(bottom, "Recibir", "Recibir", UiTheme.Exito);
            giveBack = Boton(bottom, "Devolver", "Devolver", UiTheme.Advertencia);
            var sync = Boton(bottom, "Sincronizar", "Sincronizar", UiTheme.Acento);
            enable = Boton(bottom, "Habilitar traspasos", "HabilitarTraspasos", UiTheme.Primario);
            status = new Label { Name = "Resultado", Width = 200, Height = 40, ForeColor = UiTheme.TextoSuave };
            bottom.Controls.Add(status);
            // Docking goes from the last control added to the first: the footer takes the bottom,
            // the summary the top, the "Enviar a" panel sits below the summary, and the grid fills
            // what is left.
            Controls.Add(grid);
            Controls.Add(top);
            Controls.Add(summary);
            Controls.Add(bottom);

            send.Click += (_, __) => Enviar();
            receive.Click += (_, __) => Recibir();
            giveBack.Click += (_, __) => Devolver();
            sync.Click += (_, __) => Sincronizar();
            enable.Click += (_, __) => Habilitar();
            // The first fill uses local data only. The cloud exchange waits for Sincronizar.
            Recargar();
            if (syncOnOpen) Shown += (_, __) => Sincronizar();
        }

        private static Button Boton(Control parent, string text, string name, Color color)
        {
            var b = new Button { Name = name, Text = text, Width = 160, Height = 38 };
            UiTheme.EstiloBoton(b, color);
            parent.Controls.Add(b);
            return b;
        }

        private void Recargar()
        {
            summary.Text = workspace.Summary();
            bool ready = workspace.Ready;
            var cloud = workspace.Cloud;
            // Habilitar is offered only when transfers are not ready but the database is bound to
            // a branch and this device is the primary.
            enable.Visible = !ready && cloud?.Branch != null && workspace.Services.Nube.IsPrimary();
            // When transfers are not ready, every action and the destination picker are disabled
            // together.
            send.Enabled = receive.Enabled = giveBack.Enabled = destination.Enabled = ready;
            grid.Rows.Clear();
            try
            {
                // Pending transfers are listed first, then the received ones.
                foreach (var r in workspace.Transfers.Pendientes().Concat(workspace.Transfers.Recibidos()))
                {
                    var request = r.Request;
                    // For example, Kind "devolucion" with Phase "pendiente" gives "Devolución ·
                    // Por recibir".
                    var estado = (request.Kind == "devolucion" ? "Devolución · " : "") + (r.Phase == "pendiente" ? "Por recibir" : "Recibido");
                    // The receipt is kept in Tag so Seleccion can read it back.
                    grid.Rows[grid.Rows.Add(request.Fecha.ToString("dd/MM/yyyy HH:mm"), request.FromBranchName, request.Nombre,
                        request.Cantidad.ToString("0.###") + " " + request.Unidad, request.Nota, estado)].Tag = r;
                }
            }
            catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        }

        /// <summary>Sends what is queued, brings what arrived and the branches to send to.</summary>
        private async void Sincronizar()
        {
            // If TickAsync throws, found stays null and the destination list keeps its current
            // items.
            List<CloudBranch> found = null;
            await OnlineSettingsSections.Run(this, status, () =>
            {
                workspace.Transfers.TickAsync().GetAwaiter().GetResult();
                // When transfers are not ready, an empty list is returned, which clears the
                // destinations below.
                found = workspace.Ready ? workspace.Transfers.ListarSucursales() : new List<CloudBranch>();
                // "Sincronizado." is shown only when the exchange left no LastError.
                return workspace.Transfers.LastError == null ? "Sincronizado." : "";
            });
            if (found != null)
            {
                // The previous choice is restored by Id. If that branch is gone, FirstOrDefault
                // gives null and nothing is selected.
                var chosen = (destination.SelectedItem as CloudBranch)?.Id;
                destination.Items.Clear();
                foreach (var b in found) destination.Items.Add(b);
                destination.SelectedItem = found.FirstOrDefault(b => b.Id == chosen);
            }
            // Runs whether the exchange succeeded or not, so the summary and button states always
            // reflect the latest state.
            Recargar();
        }

        private void Enviar()
        {
            // The destination is checked before the permission, and the permission before any
            // prompt. Each cancelled step ends the method without sending.
            var to = destination.SelectedItem as CloudBranch;
            if (to == null) { Aviso("Elige la sucursal a la que envías la mercancía."); return; }
            if (!workspace.Allow(this, Permisos.TraspasosEnviar, "Enviar mercancía a otra sucursal")) return;
            Producto p;
            using (var f = new BuscarProductoForm(workspace.Services))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Seleccionado == null) return;
                p = f.Seleccionado;
            }
            // The quantity prompt starts at 1. A null result means it was cancelled.
            var cantidad = PromptForm.Numero(this, "Enviar a " + to.Name, "Cantidad de " + p.Nombre + " (" + p.Unidad + "):", 1);
            if (cantidad == null) return;
            var nota = PromptForm.Texto(this, "Enviar a " + to.Name, "Nota para la sucursal (opcional):", "", false);
            if (nota == null) return;
            // Intentar shows any error and returns false, so Sincronizar runs only after a send
            // that did not throw.
            if (Intentar(() => workspace.Transfers.Enviar(to.Id, p.Id, cantidad.Value, nota))) Sincronizar();
        }

        private void Recibir()
        {
            var r = Seleccion();
            if (r == null) return;
            // Only pending transfers can be received.
            if (r.Phase != "pendiente") { Aviso("Ese traspaso ya se recibió."); return; }
            if (!workspace.Allow(this, Permisos.TraspasosRecibir, "Recibir un traspaso")) return;
            if (Intentar(() => workspace.Transfers.Recibir(r.Id))) Sincronizar();
        }

        private void Devolver()
        {
            var r = Seleccion();
            if (r == null) return;
            if (!workspace.Allow(this, Permisos.TraspasosDevolver, "Devolver un traspaso")) return;
            var motivo = PromptForm.Texto(this, "Devolver traspaso", "Motivo de la devolución a " + r.Request.FromBranchName + ":", "", false);
            if (motivo == null) return;
            if (Intentar(() => workspace.Transfers.Devolver(r.Id, motivo))) Sincronizar();
        }

        /// <summary>Transfers need the owner's account once per branch and device.</summary>
        private async void Habilitar()
        {
            if (!workspace.Allow(this, Permisos.TraspasosConfigurar, "Habilitar traspasos")) return;
            // The owner verified earlier in the session is reused. Otherwise verifyOwner, if
            // given, asks for the account.
            var owner = workspace.Owner ?? verifyOwner?.Invoke(this);
            if (owner == null) return;
            // On success, Sincronizar also reloads the form. On failure, Recargar alone refreshes
            // the summary and the Habilitar button.
            if (await OnlineSettingsSections.Run(this, status, () => { workspace.Enable(owner); return "Traspasos habilitados."; })) Sincronizar();
            else Recargar();
        }

        private TransferLocalReceipt Seleccion()
        {
            // Rows always carry a TransferLocalReceipt in Tag, so null here means there is no
            // current row.
            var r = grid.CurrentRow?.Tag as TransferLocalReceipt;
            if (r == null) Aviso("Selecciona un traspaso de la lista.");
            return r;
        }

        private bool Intentar(Action accion)
        {
            // Any exception becomes an information box with its message, and the method returns
            // false.
            try { accion(); return true; }
            catch (Exception ex) { Aviso(ex.Message); return false; }
        }

        private void Aviso(string texto)
        {
            // Passing this as owner keeps the message box in front of this form.
            MessageBox.Show(this, texto, "Traspasos", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
