using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace RenroVo.Tests
{
    /// <summary>
    /// Conduce las ventanas como un usuario: contesta los mensajes y las ventanas que se abren
    /// encima (cada regla una vez), mientras la prueba espera en ShowDialog.
    /// </summary>
    internal sealed class Pantalla : IDisposable
    {
        private readonly Timer _reloj = new Timer { Interval = 50 };
        private readonly List<KeyValuePair<Func<Form, bool>, Action<Form>>> _reglas = new List<KeyValuePair<Func<Form, bool>, Action<Form>>>();
        private readonly HashSet<Form> _atendidas = new HashSet<Form>();
        private readonly DateTime _limite = DateTime.Now.AddSeconds(90);
        public List<string> Mensajes { get; } = new List<string>();
        /// <summary>Lo que se contesta a cada mensaje: Sí/Aceptar, o No.</summary>
        public bool ContestarSi { get; set; } = true;

        public Pantalla()
        {
            _reloj.Tick += (o, e) => Revisar();
            _reloj.Start();
        }

        public Pantalla Cuando<T>(Action<T> hacer) where T : Form
        {
            _reglas.Add(new KeyValuePair<Func<Form, bool>, Action<Form>>(f => f is T, f => hacer((T)f)));
            return this;
        }

        /// <summary>Contesta el siguiente diálogo de archivo (el de Mono) escribiendo la ruta y pulsando Guardar/Abrir.</summary>
        public Pantalla ElegirArchivo(string ruta)
        {
            const BindingFlags privado = BindingFlags.NonPublic | BindingFlags.Instance;
            _reglas.Add(new KeyValuePair<Func<Form, bool>, Action<Form>>(f => f.GetType().Name == "DialogForm", f =>
            {
                var dialogo = f.GetType().GetField("owner", privado).GetValue(f);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", privado).GetValue(dialogo)).Text = ruta;
                ((Button)typeof(FileDialog).GetField("openSaveButton", privado).GetValue(dialogo)).PerformClick();
            }));
            return this;
        }

        private void Revisar()
        {
            // Una prueba atorada no detiene la corrida: pasado el límite se cierra todo.
            if (DateTime.Now > _limite)
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
                return;
            }
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || _atendidas.Contains(f)) continue;
                if (f.GetType().Name == "MessageBoxForm")
                {
                    _atendidas.Add(f);
                    Mensajes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    var botones = (Button[])f.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    var boton = botones.Where(b => b != null).FirstOrDefault(b => ContestarSi
                        ? b.DialogResult == DialogResult.Yes || b.DialogResult == DialogResult.OK
                        : b.DialogResult == DialogResult.No) ?? botones.First(b => b != null);
                    f.BeginInvoke(new Action(boton.PerformClick));
                    continue;
                }
                var regla = _reglas.FirstOrDefault(r => r.Key(f));
                if (regla.Key == null) continue;
                _reglas.Remove(regla);
                _atendidas.Add(f);
                f.BeginInvoke(new Action(() => regla.Value(f)));
            }
        }

        /// <summary>Abre la ventana como diálogo; la acción corre ya mostrada y debe cerrarla.</summary>
        public DialogResult Mostrar(Form f, Action<Form> accion)
        {
            f.Shown += (o, e) => f.BeginInvoke(new Action(() => accion(f)));
            return f.ShowDialog();
        }

        public static T Control<T>(Control raiz, string nombre) where T : Control =>
            (T)raiz.Controls.Find(nombre, true).First(c => c is T);

        /// <summary>El botón con ese texto (sin importar mayúsculas ni atajos).</summary>
        public static Button Boton(Control raiz, string texto) =>
            Todos(raiz).OfType<Button>().First(b => b.Text.Replace("&", "").StartsWith(texto, StringComparison.OrdinalIgnoreCase));

        public static IEnumerable<Control> Todos(Control raiz) =>
            raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));

        public void Dispose() => _reloj.Dispose();
    }
}
