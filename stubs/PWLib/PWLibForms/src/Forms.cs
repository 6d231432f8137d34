// Stands in for the PWLibForms library (Windows Forms helpers: default form icon, theme, tab
// order, crash report form) and PWLib's COM port selector control, as the mount-tuning program
// calls them.
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PWLibForms
{
    public static class GuiUtil
    {
        /// <summary>The icon every form gets that sets none of its own.</summary>
        public static void SetDefaultFormIcon(Icon icon)
        {
            // Windows Forms keeps it in a private static field of Form ("defaultIcon"; Mono: "default_icon").
            var field = typeof(Form).GetField("defaultIcon", BindingFlags.Static | BindingFlags.NonPublic)
                ?? typeof(Form).GetField("default_icon", BindingFlags.Static | BindingFlags.NonPublic);
            field?.SetValue(null, icon);
        }
    }

    public static class WinFormsThemer
    {
        public static readonly Font Font = SystemFonts.MessageBoxFont;
        public static readonly Color LinkColor = Color.FromArgb(0, 102, 204);

        /// <summary>Gives the form and its controls the common font and link colour.</summary>
        public static void ApplyTheme(Control root)
        {
            root.Font = Font;
            foreach (Control c in root.Controls)
            {
                if (c is LinkLabel link) link.LinkColor = LinkColor;
                ApplyTheme(c);
            }
        }
    }

    public static class AutoTabOrder
    {
        /// <summary>Numbers the controls from firstIndex on, row by row from top to bottom, left to right, in each container.</summary>
        public static void Apply(Control root, int firstIndex)
        {
            int index = firstIndex;
            foreach (var c in root.Controls.Cast<Control>().OrderBy(c => c.Top).ThenBy(c => c.Left))
            {
                c.TabIndex = index++;
                Apply(c, 0);
            }
        }
    }
}

namespace PWLibForms.Forms
{
    /// <summary>Shows an error that nothing caught. Continue (when allowed) closes it with Ignore, Abort with Abort.</summary>
    public class CrashReportForm : Form
    {
        readonly Button _continue = new Button { Text = "Continue", DialogResult = DialogResult.Ignore, AutoSize = true };
        readonly Button _abort = new Button { Text = "Abort", DialogResult = DialogResult.Abort, AutoSize = true, Name = "buttonAbort" };

        public bool CanContinueRunning
        {
            get => _continue.Visible;
            set => _continue.Visible = value;
        }

        public CrashReportForm(Exception exception)
        {
            Text = "AutoTuner error";
            Size = new Size(640, 400);
            var label = new Label { Text = "An unexpected error occurred:", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            var details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = exception?.ToString() ?? "(no details)" };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(_abort);
            buttons.Controls.Add(_continue);
            Controls.Add(details);
            Controls.Add(label);
            Controls.Add(buttons);
            _abort.Click += (s, e) => { DialogResult = DialogResult.Abort; Close(); };
            _continue.Click += (s, e) => { DialogResult = DialogResult.Ignore; Close(); };
        }
    }
}

namespace PWLib.UserControls
{
    /// <summary>Picks a serial port from those present (the selected one is kept even if absent); the button lists them anew.</summary>
    public class ucComPortSelector : UserControl
    {
        readonly Label _label = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        readonly ComboBox _ports = new ComboBox { Width = 80 };
        readonly Button _refresh = new Button { Text = "↻", Width = 26, Height = 22 };

        public ucComPortSelector()
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            row.Controls.AddRange(new Control[] { _label, _ports, _refresh });
            Controls.Add(row);
            _refresh.Click += (s, e) => RefreshPorts();
            RefreshPorts();
        }

        public string LeftLabel
        {
            get => _label.Text;
            set
            {
                _label.Text = value;
                _label.Visible = !string.IsNullOrEmpty(value);
            }
        }

        public Color ButtonBackColor
        {
            get => _refresh.BackColor;
            set => _refresh.BackColor = value;
        }

        public FlatStyle ButtonFlatStyle
        {
            get => _refresh.FlatStyle;
            set => _refresh.FlatStyle = value;
        }

        public string SelectedPort
        {
            get => _ports.Text;
            set
            {
                if (!string.IsNullOrEmpty(value) && !_ports.Items.Contains(value)) _ports.Items.Add(value);
                _ports.Text = value;
            }
        }

        void RefreshPorts()
        {
            var selected = _ports.Text;
            _ports.Items.Clear();
            _ports.Items.AddRange(SerialPort.GetPortNames().Distinct().OrderBy(p => p).Cast<object>().ToArray());
            SelectedPort = selected;
        }
    }
}
