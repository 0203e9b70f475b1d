/*
 * Shows this database's branch status from workspace.Summary() and, on request, a grid of the
 * business's branches fetched with workspace.Branches(). Cargar runs that fetch through
 * OnlineSettingsSections.Run, refreshes the summary before and after, and tags each row with its
 * CloudBranch, marking the one whose Id matches this database's branch. In pick mode an extra
 * button puts the current row's branch in Selected and closes the form with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using RenroVo.UI.Forms;

namespace RenroVo.UI.Transfers
{
    /// <summary>The branches of the business and the state of this one.</summary>
    public class MisSucursalesForm : Form
    {
        private readonly TransferWorkspaceAdapter workspace;
        private readonly Label summary, status;
        private readonly DataGridView grid;
        /// <summary>The branch chosen with Elegir (pick mode).</summary>
        public CloudBranch Selected { get; private set; }

        /// <param name="openAccount">Opens the account screen to bind this database.</param>
        /// <param name="pick">Offers Elegir, which closes with OK and Selected.</param>
        /// <param name="loadOnOpen">Asks the cloud for the branches as soon as the window shows.</param>
        public MisSucursalesForm(TransferWorkspaceAdapter workspace, Action<IWin32Window> openAccount, bool pick, bool loadOnOpen)
        {
            this.workspace = workspace;
            Text = "Mis sucursales";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 460);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            summary = new Label { Name = "EstadoSucursal", Dock = DockStyle.Top, Height = 64, Padding = new Padding(12, 10, 12, 0) };
            grid = new DataGridView { Name = "Sucursales", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(grid);
            grid.Columns.Add("Sucursal", "Sucursal");
            grid.Columns.Add("Negocio", "Negocio");
            grid.Columns.Add("EstaBase", "");
            // The flow runs right to left, so the first button added (Actualizar) sits at the
            // right edge and the status label, added last, sits leftmost.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            status = new Label { Name = "Resultado", Width = 250, Height = 40, ForeColor = UiTheme.TextoSuave };
            var refresh = Boton(bottom, "Actualizar", "Actualizar", UiTheme.Acento);
            var account = Boton(bottom, "Cuenta y sucursales", "AbrirCuenta", UiTheme.Primario);
            refresh.Click += (_, __) => Cargar();
            // openAccount may be null. The list reloads either way, since the account screen may
            // have changed the binding.
            account.Click += (_, __) => { openAccount?.Invoke(this); Cargar(); };
            if (pick)
            {
                var choose = Boton(bottom, "Elegir", "Elegir", UiTheme.Exito);
                choose.Click += (_, __) =>
                {
                    // Rows without a CloudBranch tag, or no current row, leave Selected null and
                    // keep the window open.
                    Selected = grid.CurrentRow?.Tag as CloudBranch;
                    if (Selected != null) DialogResult = DialogResult.OK;
                };
            }
            bottom.Controls.Add(status);
            Controls.Add(grid);
            Controls.Add(summary);
            Controls.Add(bottom);
            // The summary is filled at once from local state, before any network call.
            summary.Text = workspace.Summary();
            // The cloud query is deferred to Shown so the window is visible while Run works.
            if (loadOnOpen) Shown += (_, __) => Cargar();
        }

        private static Button Boton(Control parent, string text, string name, Color color)
        {
            var b = new Button { Name = name, Text = text, Width = 170, Height = 40 };
            UiTheme.EstiloBoton(b, color);
            parent.Controls.Add(b);
            return b;
        }

        private async void Cargar()
        {
            summary.Text = workspace.Summary();
            List<CloudBranch> found = null;
            // found is set inside the work delegate. When Run reports false, the method returns
            // and the grid keeps its previous rows.
            if (!await OnlineSettingsSections.Run(this, status, () => { found = workspace.Branches(); return ""; })) return;
            // own is null when this database has no bound branch, and then no row gets the "Esta
            // base" mark.
            var own = workspace.Cloud?.Branch?.Id;
            grid.Rows.Clear();
            foreach (var b in found)
                grid.Rows[grid.Rows.Add(b.Name, b.Business, b.Id == own ? "Esta base" : "")].Tag = b;
            summary.Text = workspace.Summary();
        }
    }
}
