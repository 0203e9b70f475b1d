/*
 * Shows the product categories in a list box and lets the user add, rename or deactivate one
 * through the product service. Cargar fills the list box and _datos together, so a list position
 * is also an index into _datos. Every action runs through Intentar, which reloads both lists after
 * a success and otherwise shows the exception message as a warning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Categorías de productos: alta, cambio de nombre y baja. Una baja solo desactiva; volver a
    /// crear el mismo nombre la reactiva.
    /// </summary>
    public class CategoriasForm : Form
    {
        private readonly AppServices _s;
        private readonly ListBox _lista;
        /// <summary>
        /// Holds the categories in the same order as the list box items; Sel relies on this order
        /// to map SelectedIndex back to a Categoria.
        /// </summary>
        private List<Categoria> _datos = new List<Categoria>();

        public CategoriasForm(AppServices s)
        {
            _s = s;
            Text = "Categorías";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 440);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            _lista = new ListBox { Dock = DockStyle.Fill, Font = UiTheme.FuenteGrande, IntegralHeight = false };
            _lista.DoubleClick += (a, b) => Renombrar();
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(6) };
            botones.Controls.Add(Boton("Nueva", UiTheme.Primario, Nueva));
            botones.Controls.Add(Boton("Renombrar", UiTheme.Acento, Renombrar));
            botones.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Desactivar));
            var cerrar = Boton("Cerrar", UiTheme.TextoSuave, Close);
            botones.Controls.Add(cerrar);
            Controls.Add(_lista);
            Controls.Add(botones);
            CancelButton = cerrar;
            // Loading here fills the list before the form is first shown.
            Cargar();
        }

        private Button Boton(string texto, Color color, Action accion)
        {
            var b = new Button { Text = texto, Width = 104, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        private void Cargar()
        {
            _datos = _s.Productos.ListarCategorias();
            _lista.Items.Clear();
            foreach (var c in _datos) _lista.Items.Add(c.Nombre);
        }

        /// <summary>
        /// Returns null when nothing is selected, which makes SelectedIndex -1, or when the index
        /// falls outside _datos.
        /// </summary>
        private Categoria Sel() => _lista.SelectedIndex >= 0 && _lista.SelectedIndex < _datos.Count ? _datos[_lista.SelectedIndex] : null;

        private void Nueva()
        {
            var nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:", "", false);
            // Only a null result stops here; an empty or blank name is passed on, and
            // CrearCategoria accepts or rejects it.
            if (nombre == null) return;
            Intentar(() => _s.Productos.CrearCategoria(nombre));
        }

        private void Renombrar()
        {
            var c = Sel(); if (c == null) return;
            var nombre = PromptForm.Texto(this, "Renombrar categoría", "Nuevo nombre para " + c.Nombre + ":", c.Nombre, false);
            // Unlike Nueva, a blank name is dropped silently here. The new name is trimmed, and Id
            // and Activo are copied so that only the name changes.
            if (string.IsNullOrWhiteSpace(nombre)) return;
            Intentar(() => _s.Productos.ActualizarCategoria(new Categoria { Id = c.Id, Nombre = nombre.Trim(), Activo = c.Activo }));
        }

        private void Desactivar()
        {
            var c = Sel(); if (c == null) return;
            if (MessageBox.Show(this, "¿Desactivar la categoría '" + c.Nombre + "'? Sus productos la conservan.", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Intentar(() => _s.Productos.EliminarCategoria(c.Id));
        }

        private void Intentar(Action accion)
        {
            // Cargar runs only after the action returns, so a failed action leaves the list as it
            // was; the exception message is shown exactly as it was thrown.
            try { accion(); Cargar(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
