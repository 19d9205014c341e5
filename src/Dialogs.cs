using System.Drawing;
using System.Windows.Forms;

namespace Garlavex
{
    sealed class InputDialog : Form
    {
        internal string Value { get { return value.Text; } }
        internal string Password { get { return password.Text; } }
        internal string DisplayName { get { return displayName.Text; } }
        readonly TextBox value = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 128 };
        readonly TextBox displayName = new TextBox { Dock = DockStyle.Fill, MaxLength = 80 };

        /// <summary>
        /// One text box, with a display name and a password box below it where the caller asks for
        /// them. secret masks the value and upper-cases it, like the form's pairing password box.
        /// </summary>
        internal InputDialog(string title, string label, string value, bool secret, int maxLength,
            bool password = false, bool displayName = false, string accept = "Tamam")
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(15)
            };
            this.value.Text = value ?? "";
            this.value.MaxLength = maxLength;
            this.value.UseSystemPasswordChar = secret;
            if (secret) this.value.CharacterCasing = CharacterCasing.Upper;
            AddField(table, label, this.value);
            if (displayName) AddField(table, "Görünen ad", this.displayName);
            if (password) AddField(table, "Parola", this.password);
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button cancel = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button commit = new Button { Text = accept, AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.AddRange(new Control[] { cancel, commit });
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            table.Controls.Add(buttons, 0, table.RowStyles.Count - 1);
            ClientSize = new Size(400, 30 + table.RowStyles.Count * 27 + 15);
            Controls.Add(table);
            CancelButton = cancel;
            AcceptButton = commit;
            ActiveControl = this.value;
        }

        static void AddField(TableLayoutPanel table, string label, TextBox box)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            table.Controls.Add(new Label { AutoSize = true, Text = label }, 0, table.RowStyles.Count - 1);
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            table.Controls.Add(box, 0, table.RowStyles.Count - 1);
        }
    }

    /// <summary>
    /// A yes or no question about a local action. The remote side cannot answer it: callers hold
    /// a Desktop.LocalActionGuard while it is open.
    /// </summary>
    sealed class ConsentDialog : Form
    {
        internal ConsentDialog(string title, string question)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            // The main form is TopMost while the screen is shared. Without this the question
            // could open behind it.
            TopMost = true;
            ClientSize = new Size(420, 140);
            Label text = new Label { Dock = DockStyle.Fill, Text = question, Padding = new Padding(15, 15, 15, 0) };
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(5)
            };
            Button no = new Button { Text = "Hayır", AutoSize = true, DialogResult = DialogResult.No };
            Button yes = new Button { Text = "Evet", AutoSize = true, DialogResult = DialogResult.Yes };
            buttons.Controls.AddRange(new Control[] { no, yes });
            Controls.Add(text);
            Controls.Add(buttons);
            CancelButton = no;
            // Hayır has the focus, so Enter alone does not agree.
            ActiveControl = no;
        }
    }
}
