/*
 * Builds the single-column access dialogs. Start sets up the form, docks a scrolling
 * TableLayoutPanel in it, adds the title and intro labels, and returns the panel. Every other
 * helper appends to that panel, so Start must run first. Controls appear top to bottom in the
 * order the helpers are called. Each helper goes through Add, which picks the anchoring from the
 * control's AutoSize.
 */
using System.Drawing;
using System.Windows.Forms;
using RenroVo.UI.Controls;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// One-column layout of the access dialogs: a title, a short text, then the rows added in
    /// order. Rows size to their content and the column scrolls when they do not fit.
    /// </summary>
    public static class AccessFormLayout
    {
        public static TableLayoutPanel Start(Form form, string title, string text)
        {
            form.Text = title;
            form.Icon = UiTheme.AppIcon;
            form.Font = AccessStyle.Font(10F);
            form.BackColor = Color.White;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MaximizeBox = form.MinimizeBox = false;
            // DPI scaling lets the fixed pixel sizes used below (paddings, heights, the 440 text
            // width) grow on high-DPI screens.
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // With one column and AddRows, each added control starts a new row. AutoScroll shows a
            // scrollbar once the rows exceed the form's height.
            var c = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(32, 24, 32, 16), GrowStyle = TableLayoutPanelGrowStyle.AddRows };
            c.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            form.Controls.Add(c);
            Add(c, new Label { Text = title, AutoSize = true, Font = AccessStyle.Font(18F, FontStyle.Bold), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 0, 0, 6) });
            // A maximum width of 440 with height 0 wraps the intro text at 440 pixels and lets it
            // grow as tall as the text needs.
            Add(c, new Label { Text = text, AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = AccessStyle.Muted, Margin = new Padding(0, 0, 0, 12) });
            return c;
        }

        /// <summary>Adds a row; sized controls stretch to the column, autosized ones keep left.</summary>
        public static void Add(TableLayoutPanel c, Control control)
        {
            // Autosized controls anchored only left keep their natural width. All others are
            // anchored left and right so they stretch across the column.
            control.Anchor = control.AutoSize ? AnchorStyles.Left : AnchorStyles.Left | AnchorStyles.Right;
            c.Controls.Add(control);
        }

        /// <summary>A caption and its box; the box takes the name and the caption as AccessibleName.</summary>
        public static TextBox Field(TableLayoutPanel c, string label, string name, bool password)
        {
            Add(c, new Label { Text = label, AutoSize = true, Font = AccessStyle.Font(9.5F, FontStyle.Bold), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 8, 0, 2) });
            var box = new TextBox { Name = name, AccessibleName = label, UseSystemPasswordChar = password, Font = AccessStyle.Font(11F), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 4) };
            Add(c, box);
            // A TextBox reports AutoSize as true by default, so Add anchored it left only.
            // Resetting the anchor here makes the box stretch to the column width.
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            return box;
        }

        public static Button Button(TableLayoutPanel c, string text, string name)
        {
            var b = AccessStyle.Action(text);
            b.Name = name;
            // The button is not autosized, so Add stretches it across the column.
            b.Height = 40;
            b.Margin = new Padding(0, 8, 0, 4);
            Add(c, b);
            return b;
        }

        /// <summary>One box that unmasks all the given password boxes.</summary>
        public static CheckBox ShowPassword(TableLayoutPanel c, params TextBox[] boxes)
        {
            var show = new CheckBox { Name = "MostrarPassword", Text = "Mostrar contraseña", AutoSize = true, ForeColor = AccessStyle.Muted, Margin = new Padding(0, 2, 0, 2) };
            // The lambda holds the given boxes, so one check unmasks all of them and unchecking
            // masks them again. Passing no boxes makes the check do nothing.
            show.CheckedChanged += (s, e) => { foreach (var b in boxes) b.UseSystemPasswordChar = !show.Checked; };
            Add(c, show);
            return show;
        }

        public static Label Status(TableLayoutPanel c)
        {
            // With AutoSize off and a fixed height of 54, status messages of a few lines fit
            // without resizing the row. Add stretches the label across the column.
            var status = new Label { Name = "Estado", AutoSize = false, Height = 54, ForeColor = AccessStyle.Muted, Margin = new Padding(0, 8, 0, 0) };
            Add(c, status);
            return status;
        }

        public static LinkLabel Link(TableLayoutPanel c, string text)
        {
            // The link is autosized, so it stays left-aligned at its natural width.
            var link = new LinkLabel { Text = text, AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = AccessStyle.Accent, Margin = new Padding(0, 8, 0, 0) };
            Add(c, link);
            return link;
        }
    }
}
