using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Colores, fuentes y estilos comunes de todas las pantallas. El tema se elige una sola vez al
    /// arrancar (ui.tema); un cambio guardado se aplica al reiniciar.
    /// </summary>
    public static class UiTheme
    {
        public sealed class Tema
        {
            public string Id { get; set; }
            public string Nombre { get; set; }
            public Color Primario { get; set; }
            public Color PrimarioOscuro { get; set; }
            public Color Acento { get; set; }
            public Color Sidebar { get; set; }
        }

        /// <summary>El primero es el de por defecto y el que se usa cuando el id guardado no existe.</summary>
        public static readonly Tema[] Temas =
        {
            new Tema { Id = "azul", Nombre = "Azul", Primario = Color.FromArgb(25, 118, 210), PrimarioOscuro = Color.FromArgb(13, 71, 161), Acento = Color.FromArgb(0, 137, 123), Sidebar = Color.FromArgb(33, 43, 54) },
            new Tema { Id = "verde", Nombre = "Verde", Primario = Color.FromArgb(46, 125, 50), PrimarioOscuro = Color.FromArgb(27, 94, 32), Acento = Color.FromArgb(2, 119, 189), Sidebar = Color.FromArgb(30, 45, 36) },
            new Tema { Id = "rojo", Nombre = "Rojo carnicería", Primario = Color.FromArgb(183, 28, 28), PrimarioOscuro = Color.FromArgb(127, 0, 0), Acento = Color.FromArgb(121, 85, 72), Sidebar = Color.FromArgb(48, 30, 30) },
            new Tema { Id = "gris", Nombre = "Gris", Primario = Color.FromArgb(69, 90, 100), PrimarioOscuro = Color.FromArgb(38, 50, 56), Acento = Color.FromArgb(0, 121, 107), Sidebar = Color.FromArgb(33, 33, 33) },
        };

        public static string TemaActual { get; private set; } = "azul";
        public static Color Primario { get; private set; } = Temas[0].Primario;
        public static Color PrimarioOscuro { get; private set; } = Temas[0].PrimarioOscuro;
        public static Color Header { get; private set; } = Temas[0].PrimarioOscuro;
        public static Color Acento { get; private set; } = Temas[0].Acento;
        public static Color Sidebar { get; private set; } = Temas[0].Sidebar;

        public static readonly Color SidebarTexto = Color.FromArgb(222, 226, 230);
        public static readonly Color Fondo = Color.FromArgb(240, 242, 245);
        public static readonly Color Panel = Color.White;
        public static readonly Color Texto = Color.FromArgb(33, 37, 41);
        public static readonly Color TextoSuave = Color.FromArgb(108, 117, 125);
        public static readonly Color Exito = Color.FromArgb(40, 167, 69);
        public static readonly Color ExitoOscuro = Color.FromArgb(25, 120, 50);
        public static readonly Color Peligro = Color.FromArgb(220, 53, 69);
        public static readonly Color Advertencia = Color.FromArgb(230, 126, 34);

        public static readonly Font FuenteBase = new Font("Segoe UI", 10F);
        public static readonly Font FuenteGrande = new Font("Segoe UI", 12F, FontStyle.Bold);
        public static readonly Font FuenteTitulo = new Font("Segoe UI", 16F, FontStyle.Bold);
        public static readonly Font FuenteTotal = new Font("Segoe UI", 28F, FontStyle.Bold);

        /// <summary>Símbolo de moneda (moneda.simbolo); el arranque lo toma de la configuración.</summary>
        public static string MonedaSimbolo { get; set; } = "$";

        /// <summary>Se llama una vez al arrancar con el valor de ui.tema.</summary>
        public static void AplicarTema(string id)
        {
            var t = Array.Find(Temas, x => x.Id == id) ?? Temas[0];
            TemaActual = t.Id;
            Primario = t.Primario;
            PrimarioOscuro = t.PrimarioOscuro;
            Header = t.PrimarioOscuro;
            Acento = t.Acento;
            Sidebar = t.Sidebar;
        }

        /// <summary>Importe con el símbolo configurado y dos decimales.</summary>
        public static string Money(decimal valor)
        {
            return (MonedaSimbolo ?? "$") + valor.ToString("N2");
        }

        private static Icon _icono;
        /// <summary>Icono en blanco mientras no haya arte del icono.</summary>
        public static Icon AppIcon
        {
            get
            {
                if (_icono == null)
                    using (var bmp = new Bitmap(32, 32)) _icono = Icon.FromHandle(bmp.GetHicon());
                return _icono;
            }
        }

        /// <summary>Reduce la ventana (y su tamaño mínimo) al área de trabajo de su monitor.</summary>
        public static void AjustarAlMonitor(Form f)
        {
            var area = Screen.FromControl(f).WorkingArea;
            f.MinimumSize = new Size(Math.Min(f.MinimumSize.Width, area.Width), Math.Min(f.MinimumSize.Height, area.Height));
            f.Size = new Size(Math.Min(f.Width, area.Width), Math.Min(f.Height, area.Height));
        }

        /// <summary>Botón plano con fondo de color (Primario si no se indica) y texto blanco en negrita.</summary>
        public static void EstiloBoton(Button b, Color? color = null)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = color ?? Primario;
            b.ForeColor = Color.White;
            b.Font = new Font(b.Font, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>Botón grande del menú principal; el color de fondo lo pone quien llama.</summary>
        public static void EstiloBotonMenu(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }

        public static void EstiloBotonSidebar(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(Sidebar);
            b.BackColor = Sidebar;
            b.ForeColor = SidebarTexto;
            b.Font = new Font("Segoe UI", 10.5F);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.Height = 44;
            b.Margin = new Padding(10, 2, 10, 2);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>Grilla de solo lectura, selección por fila y columnas repartidas en el ancho.</summary>
        public static void EstiloGrid(DataGridView g)
        {
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.MultiSelect = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.RowHeadersVisible = false;
            g.BackgroundColor = Panel;
            g.BorderStyle = BorderStyle.None;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = PrimarioOscuro;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            g.ColumnHeadersHeight = 34;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.DefaultCellStyle.SelectionBackColor = Primario;
            g.DefaultCellStyle.SelectionForeColor = Color.White;
            g.DefaultCellStyle.ForeColor = Texto;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 251);
            g.RowTemplate.Height = 30;
        }
    }
}
