using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SentinelTrigger
{
    /// <summary>
    /// Lists the recorded event history, newest first, and can clear it. Storage failures are
    /// shown in the window because the tray only announces them and points here for details.
    /// </summary>
    internal sealed class HistoryForm : Form
    {
        private readonly ListView entries;
        private readonly Label status;

        internal HistoryForm()
        {
            Text = ProductBrand.Title + " — Event history";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(960, 480);
            MinimumSize = new Size(560, 320);
            Font = new Font("Segoe UI", 10F);
            UiTheme.StyleWindow(this);

            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(16, 12, 16, 12)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            status = UiTheme.Label("", 9.5F, UiTheme.Error, false);
            status.Name = "historyStatus";
            status.Visible = false;
            root.Controls.Add(status, 0, 0);

            entries = new ListView {
                Name = "historyEntries", Dock = DockStyle.Fill, View = View.Details,
                FullRowSelect = true, MultiSelect = false, HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle,
                BackColor = UiTheme.Surface, ForeColor = UiTheme.Text, Margin = new Padding(0, 0, 0, 10)
            };
            entries.Columns.Add("Time", 150);
            entries.Columns.Add("Event", 200);
            entries.Columns.Add("Profile", 100);
            entries.Columns.Add("Action", 110);
            entries.Columns.Add("Outcome", 280);
            entries.Columns.Add("Dry run", 70);
            root.Controls.Add(entries, 0, 1);

            var buttons = new FlowLayoutPanel {
                AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, Margin = Padding.Empty
            };
            var refresh = UiTheme.Button("Refresh", true);
            refresh.Click += delegate { LoadHistory(); };
            var clear = UiTheme.Button("Clear history", false);
            clear.Click += delegate {
                if (MessageBox.Show(this, "Clear all recorded events? This cannot be undone.", ProductBrand.Title,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    ClearHistory();
            };
            buttons.Controls.Add(refresh);
            buttons.Controls.Add(clear);
            root.Controls.Add(buttons, 0, 2);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadHistory();
        }

        /// <summary>
        /// The step the Clear button runs once the user has confirmed.
        /// </summary>
        internal void ClearHistory()
        {
            if (Attempt(EventHistory.Clear)) LoadHistory();
        }

        private void LoadHistory()
        {
            List<HistoryEntry> read = null;
            if (!Attempt(delegate { read = EventHistory.Read(); })) return;
            entries.BeginUpdate();
            entries.Items.Clear();
            // The store appends, so the file holds the oldest entry first.
            for (int index = read.Count - 1; index >= 0; index--)
            {
                HistoryEntry entry = read[index];
                entries.Items.Add(new ListViewItem(new[] {
                    LocalTime(entry.TimeUtc), entry.Event, entry.Profile, entry.Action, entry.Outcome,
                    entry.DryRun ? "Yes" : "No"
                }));
            }
            entries.EndUpdate();
            // A failed write is remembered by the queue even when reading works, so it is shown
            // until a later clear succeeds.
            ShowStatus(EventHistory.LastError);
        }

        /// <summary>
        /// The queue reports a busy store as TimeoutException and a failed store as
        /// InvalidOperationException; both are shown here instead of reaching the message loop.
        /// </summary>
        private bool Attempt(Action operation)
        {
            try
            {
                operation();
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
            {
                ShowStatus(ex.Message);
                return false;
            }
        }

        private void ShowStatus(string message)
        {
            status.Text = message ?? "";
            status.Visible = message != null;
        }

        private static string LocalTime(string timeUtc)
        {
            // Entries are stored as round-trip UTC text; anything else is shown as written.
            return DateTime.TryParse(timeUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime time)
                ? time.ToLocalTime().ToString("G", CultureInfo.CurrentCulture)
                : timeUtc;
        }
    }
}
