/*
 * Welcome dialog that asks how this computer will be used, with three choice cards and an
 * informational cell in a 2×2 grid. Each card's button sets at most one of the public flags and
 * then closes the dialog with OK, so the caller reads the flags only after an OK result. Choosing
 * a new business leaves the flags false. The Salir button closes without setting OK and also
 * responds to the Escape key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.UI.Controls;

namespace RenroVo.UI.Forms
{
    public sealed class InstallationChoiceForm : Form
    {
        /// <summary>
        /// True when the user chose to move to a new computer and recover a backup.
        /// </summary>
        public bool Recover { get; private set; }
        public bool Connect { get; private set; }
        /// <summary>
        /// True when the user chose to add another branch of an existing business.
        /// </summary>
        public bool AddBranch { get; private set; }

        public InstallationChoiceForm()
        {
            Name = "ElegirUsoEquipo"; Text = "Bienvenido a Mi Carnicería"; Icon = UiTheme.AppIcon;
            Font = AccessStyle.Font(10f); BackColor = Color.FromArgb(244,247,250);
            ClientSize = new Size(760, 560); MinimumSize = new Size(620, 460);
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;

            var header = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(24,16,24,10), BackColor = Color.White };
            var logo = IntegratedLogo.Create(160,60); logo.Dock = DockStyle.Right; header.Controls.Add(logo);
            var titles = new Panel { Dock = DockStyle.Fill };
            titles.Controls.Add(new Label { Text="Configura este equipo", Dock=DockStyle.Top, Height=36, Font=AccessStyle.Font(19f,FontStyle.Bold), ForeColor=AccessStyle.Ink });
            titles.Controls.Add(new Label { Text="Elige cómo vas a utilizarlo. Te guiaremos paso a paso.", Dock=DockStyle.Bottom, Height=36, ForeColor=AccessStyle.Muted });
            header.Controls.Add(titles);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(22,8,22,8), BackColor=Color.White };
            var exit = AccessStyle.Action("Salir"); exit.Name="SalirEleccionInicial"; exit.Dock=DockStyle.Right; exit.Width=100;
            exit.Click += (s,e)=>Close(); footer.Controls.Add(exit); CancelButton=exit;
            footer.Controls.Add(new Label { Text="Tus negocios y sucursales conservan sus datos separados.", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, ForeColor=AccessStyle.Muted });

            var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=2, Padding=new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,50F)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
            // The new-business card sets no flag, so an OK result with Recover and AddBranch both
            // false means this choice.
            Card(layout,0,0,"Un negocio nuevo","Empezar con una base nueva. Los servicios en línea son opcionales.","Configurar negocio","ConfigurarNegocioInicial",()=>Finish());
            Card(layout,1,0,"Otra sucursal de mi negocio","Iniciar con datos propios y elegir tu negocio con la misma cuenta.","Agregar sucursal","AgregarSucursalInicial",()=>{AddBranch=true;Finish();});
            Card(layout,0,1,"Cambiar de computadora","Elegir y recuperar un respaldo de la sucursal que ya utilizabas.","Recuperar información","RecuperarSucursalInicial",()=>{Recover=true;Finish();});
            // The fourth cell holds only a note about upgrading an existing installation and has
            // no button.
            layout.Controls.Add(new Label { Text="¿Ya tienes una instalación?\nActualízala sobre su carpeta actual para conservar ventas, inventario, usuarios y licencia.",
                Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(16), ForeColor=AccessStyle.Muted },1,1);
            // The Fill layout is added first, then the bottom footer, then the top header, so the
            // docked panels claim their edges and the layout takes the remaining space.
            Controls.Add(layout); Controls.Add(footer); Controls.Add(header);
            UiTheme.AjustarAlMonitor(this);
        }

        /// <summary>
        /// Flags are set before this is called, so once DialogResult is OK the caller sees the
        /// final choice.
        /// </summary>
        private void Finish() { DialogResult=DialogResult.OK; Close(); }
        /// <summary>
        /// Each card is a bordered white panel with the title docked at the top, the action button
        /// at the bottom and the description filling the space between. The description also
        /// becomes the button's accessible description, and the button is given the supplied name.
        /// </summary>
        private void Card(TableLayoutPanel parent,int column,int row,string title,string description,string action,string name,Action handler)
        {
            var panel = new Panel { Dock=DockStyle.Fill, BackColor=Color.White, Padding=new Padding(14), Margin=new Padding(6), BorderStyle=BorderStyle.FixedSingle };
            var button = AccessStyle.Action(action);
            button.Name=name; button.AccessibleDescription=description; button.Dock=DockStyle.Bottom; button.Height=40;
            button.Click += (s,e)=>handler();
            var label = new Label { Text=title, Dock=DockStyle.Top, Height=32, Font=AccessStyle.Font(12f,FontStyle.Bold), ForeColor=AccessStyle.Ink };
            var text = new Label { Text=description, Dock=DockStyle.Fill, Padding=new Padding(0,6,0,6), ForeColor=AccessStyle.Muted };
            // The Fill description is added first, then the Bottom button, then the Top title, so
            // the edge-docked controls are placed before the description fills the remaining
            // space.
            panel.Controls.Add(text); panel.Controls.Add(button); panel.Controls.Add(label);
            parent.Controls.Add(panel,column,row);
        }
        private void ChooseConnect() { Connect=true; Finish(); }
    }
}
