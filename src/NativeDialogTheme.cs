/*
 * Applies one light color scheme and the Arial typeface to a Windows Forms dialog and to every
 * control nested inside it. Apply sets the form's own background and font, then walks the control
 * tree, restyling each control by its type. StyleButton and StyleGrid are public, so a caller can
 * mark a primary button after Apply. Calling it before Apply would let the tree walk reset that
 * button to the secondary look.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ClearpostNative {
    internal static class NativeDialogTheme {
        public static readonly Color Bg = Color.FromArgb(243, 246, 251);
        public static readonly Color Ink = Color.FromArgb(23, 32, 51);
        public static readonly Color Muted = Color.FromArgb(96, 112, 134);
        public static readonly Color Line = Color.FromArgb(217, 226, 239);
        public static readonly Color Accent = Color.FromArgb(59, 113, 159);
        public static readonly Color AccentDark = Color.FromArgb(36, 87, 126);
        public static readonly Color Soft = Color.FromArgb(248, 251, 255);

        public static void Apply(Form form) {
            form.BackColor = Bg;
            form.Font = new Font("Arial", 10F);
            ApplyControls(form.Controls);
        }

        private static void ApplyControls(Control.ControlCollection controls) {
            foreach (Control child in controls) {
                // A control with no font falls back to Regular at 10 points. Otherwise its size
                // and style carry over, so a 12-point bold label stays 12-point bold and only the
                // typeface becomes Arial.
                FontStyle style = child.Font == null ? FontStyle.Regular : child.Font.Style;
                float size = child.Font == null ? 10F : child.Font.SizeInPoints;
                child.Font = new Font("Arial", size, style);
                // Every button gets the secondary look here. A primary button needs
                // StyleButton(button, true) after this walk, or it is overwritten.
                if (child is Button) StyleButton((Button)child, false);
                else if (child is Label) ((Label)child).ForeColor = Muted;
                else if (child is TextBox) {
                    TextBox box = (TextBox)child;
                    box.BorderStyle = BorderStyle.FixedSingle;
                    box.BackColor = Color.White;
                    box.ForeColor = Ink;
                } else if (child is ListBox) {
                    ListBox list = (ListBox)child;
                    list.BorderStyle = BorderStyle.None;
                    list.BackColor = Color.White;
                    list.ForeColor = Ink;
                } else if (child is DataGridView) StyleGrid((DataGridView)child);
                // The recursion reaches controls held inside panels, group boxes and other
                // containers, not just the form's direct children.
                ApplyControls(child.Controls);
            }
        }

        public static void StyleButton(Button button, bool primary) {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Line;
            // A primary button is filled with Accent, so it has no border. A secondary button is
            // white with a 1-pixel Line border.
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.BackColor = primary ? Accent : Color.White;
            button.ForeColor = primary ? Color.White : AccentDark;
            button.Font = new Font("Arial", 9F, FontStyle.Bold);
        }

        public static void StyleGrid(DataGridView grid) {
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Line;
            // Without this, header cells are drawn with the system visual style and ignore the
            // header colors set below.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 8F, FontStyle.Bold);
            grid.DefaultCellStyle.Font = new Font("Arial", 9F, FontStyle.Regular);
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Ink;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 241, 255);
            grid.DefaultCellStyle.SelectionForeColor = AccentDark;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Soft;
            grid.RowTemplate.Height = 32;
            // Mono's grid keeps reading cell values from the list its BindingSource held when it
            // was bound, so it is bound again whenever the dialog hands that source a new list.
            BindingSource source = grid.DataSource as BindingSource;
            // The handler is attached only if the grid is already bound to a BindingSource when
            // StyleGrid runs. Clearing DataSource before setting it again forces the grid to
            // rebind.
            if (source != null) source.DataSourceChanged += delegate { grid.DataSource = null; grid.DataSource = source; };
        }
    }
}
