using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // The large overlay of the arming countdown and of the lock and power requests. It never
    // takes focus, so the input that the monitor watches keeps going where the user sent it.
    internal sealed class CountdownDisplay : Form
    {
        private const int WsExTopmost = 0x8;
        private const int WsExToolWindow = 0x80;
        private const int WsExNoActivate = 0x08000000;
        private readonly Label text;
        private readonly Label hint;

        public CountdownDisplay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(640, 220);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            UiTheme.StyleWindow(this);
            Padding = new Padding(16);
            text = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 36F, FontStyle.Bold),
                UseMnemonic = false
            };
            hint = new Label
            {
                Text = "Press Esc to cancel",
                Dock = DockStyle.Bottom,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.Muted,
                Font = new Font("Segoe UI", 11F)
            };
            Controls.Add(text);
            Controls.Add(hint);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        // Top-most through the extended style rather than TopMost, whose setter may activate.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExTopmost | WsExToolWindow | WsExNoActivate;
                return parameters;
            }
        }

        public void ShowText(string value, bool canCancel)
        {
            text.Text = value;
            hint.Visible = canCancel;
            if (!Visible) Show();
        }
    }
}
