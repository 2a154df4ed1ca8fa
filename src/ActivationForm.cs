/*
 * Shows the license status and this computer's identity, and lets the user activate or release the
 * computer with a purchase email and code through LicenseService. The Activate and Release buttons
 * both go through Run, which awaits the service, reports the outcome in the message label and
 * refreshes the status and error lines from the service. The request field is shared by Run and
 * OnFormClosed, so closing the window cancels a request that is still running.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SentinelTrigger
{
    internal sealed class ActivationForm : Form
    {
        private readonly LicenseService license;
        private readonly Label status, error, message;
        private readonly TextBox email, code;
        private readonly Button activate, release;
        /// <summary>
        /// Non-null only while a request runs; it is both the one-at-a-time guard and the source of
        /// the token that closing cancels.
        /// </summary>
        private CancellationTokenSource request;

        internal ActivationForm(LicenseService license)
        {
            this.license = license;
            Text = ProductBrand.Title + " — License and activation";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 360);
            Font = new Font("Segoe UI", 10F);
            UiTheme.StyleWindow(this);

            // A single full-width column stacks the controls, so the order of the Controls.Add
            // calls below is the order on screen.
            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(20, 16, 20, 16),
                AutoScroll = true
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            status = UiTheme.Label("", 10.5F, UiTheme.Text, true);
            error = UiTheme.Label("", 9.5F, UiTheme.Error, false);
            root.Controls.Add(status);
            root.Controls.Add(error);
            // A null identity is shown as text rather than left blank.
            root.Controls.Add(UiTheme.Label("This computer: " + (license.DeviceId ?? "no identity"), 9F, UiTheme.Muted, false));

            var emailLabel = UiTheme.Label("Purchase email", 9.5F, UiTheme.Text, false);
            emailLabel.Margin = new Padding(3, 12, 3, 0);
            root.Controls.Add(emailLabel);
            // Pre-filled from the service's stored email, while the code box always starts empty.
            email = Field("activationEmail", license.Email);
            root.Controls.Add(email);
            root.Controls.Add(UiTheme.Label("Activation code", 9.5F, UiTheme.Text, false));
            code = Field("activationCode", "");
            root.Controls.Add(code);

            activate = UiTheme.Button("Activate", true);
            release = UiTheme.Button("Release this computer", false);
            var close = UiTheme.Button("Close", false);
            activate.Click += delegate { Run(true); };
            release.Click += delegate { Run(false); };
            close.Click += delegate { Close(); };
            var buttons = new FlowLayoutPanel {
                AutoSize = true, WrapContents = true, Dock = DockStyle.Top,
                Margin = new Padding(0, 12, 0, 4)
            };
            buttons.Controls.AddRange(new Control[] { activate, release, close });
            root.Controls.Add(buttons);

            message = UiTheme.Label("", 9.5F, UiTheme.Text, false);
            message.Name = "activationMessage";
            root.Controls.Add(message);

            // Enter runs Activate and Esc closes the window.
            AcceptButton = activate;
            CancelButton = close;
            ShowState();
        }

        private static TextBox Field(string name, string text)
        {
            return new TextBox {
                Name = name, Text = text, Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle,
                BackColor = UiTheme.Surface, ForeColor = UiTheme.Text, Margin = new Padding(0, 2, 0, 8)
            };
        }

        private void ShowState()
        {
            // Status and error come from the service, so they can be called again after each
            // request to pick up its new state.
            status.Text = license.Status;
            error.Text = license.Error ?? "";
            // With no error the label is hidden, so it takes no space in the layout.
            error.Visible = license.Error != null;
        }

        // The request runs on the service's awaits, so the window keeps painting; the buttons stay
        // off until it ends, which keeps to one request at a time.
        private async void Run(bool activating)
        {
            // A second call while one is running returns at once instead of starting another
            // request.
            if (request != null) return;
            request = new CancellationTokenSource();
            activate.Enabled = release.Enabled = false;
            message.ForeColor = UiTheme.Muted;
            message.Text = activating ? "Contacting the product service…" : "Releasing this computer…";
            // Starts as true so both catch paths show their text in the error colour; only a
            // completed await clears it.
            bool failed = true;
            string result;
            try
            {
                if (activating) await license.ActivateAsync(email.Text, code.Text, request.Token);
                else await license.DeactivateAsync(email.Text, code.Text, request.Token);
                failed = false;
                result = activating ? "This computer is activated." : "This computer was released.";
            }
            catch (OperationCanceledException)
            {
                // Cancellation lands here, including the one that OnFormClosed requests when the
                // window closes mid-request.
                result = "The product service did not answer in time. Try again later.";
            }
            catch (Exception ex)
            {
                // Any other failure shows the exception's own message.
                result = ex.Message;
            }
            finally
            {
                // Cleared in finally on every path, so a failed request still lets the next click
                // start.
                request.Dispose();
                request = null;
            }
            // A window closed while the request ran has nothing left to show it in.
            if (IsDisposed) return;
            activate.Enabled = release.Enabled = true;
            // The accent colour marks success and the error colour marks either catch.
            message.ForeColor = failed ? UiTheme.Error : UiTheme.Accent;
            message.Text = result;
            ShowState();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Run's finally disposes the source once its await ends.
            if (request != null) request.Cancel();
            base.OnFormClosed(e);
        }
    }
}
