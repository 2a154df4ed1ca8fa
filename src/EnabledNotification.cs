using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // A small notice above the tray that monitoring has just been armed and how to stop it. Like
    // the countdown overlay it never takes focus.
    internal sealed class EnabledNotification : Form
    {
        private const int WsExTopmost = 0x8;
        private const int WsExToolWindow = 0x80;
        private const int WsExNoActivate = 0x08000000;

        public EnabledNotification(bool dryRun)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(340, 96);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            UiTheme.StyleWindow(this);
            Padding = new Padding(14, 10, 14, 10);
            // The filling body is added before the top-docked title so the title keeps the top.
            Controls.Add(new Label
            {
                Text = dryRun
                    ? "Events are only reported; nothing is locked or shut down. Stop it from the tray with Stop dry run."
                    : "Stop it from the tray with Lock Windows to disable.",
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.Muted,
                Font = new Font("Segoe UI", 9.5F),
                UseMnemonic = false
            });
            Controls.Add(UiTheme.Label(dryRun ? "Dry run on" : "Monitoring on", 12F, UiTheme.Text, true));
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExTopmost | WsExToolWindow | WsExNoActivate;
                return parameters;
            }
        }
    }
}
