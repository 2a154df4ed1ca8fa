/*
 * A Windows Forms dialog that edits a private copy of the app settings on four tabbed pages and
 * hands the result to a commit delegate supplied by the caller. The constructor builds every page
 * while layout is suspended. It wires each checkbox and action combo to UpdateEnabledState, so
 * dependent controls turn on or off as choices change. Save and Save & Enable both run
 * SaveSettings, which captures the controls into a clone of the last committed settings, then
 * validates and commits it. On success it publishes SavedSettings and raises SettingsSaved, and
 * only the enable path closes the form. A saving flag disables input during a commit and blocks
 * closing, except at Windows shutdown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger
{
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Snapshot of the last committed settings. It is a clone, so edits never touch the
        /// caller's object. CaptureSettings clones it again, which keeps any fields the form does
        /// not show. It is replaced after each successful commit.
        /// </summary>
        private AppSettings original;
        /// <summary>
        /// Persists captured settings. Any exception it throws becomes the status message instead
        /// of closing the form.
        /// </summary>
        private readonly Action<AppSettings> commitSettings;
        /// <summary>
        /// Controls whose layout was suspended during construction. They are resumed in reverse
        /// order at the end of the constructor, then the list is cleared.
        /// </summary>
        private readonly List<Control> initialLayouts = new List<Control>();
        /// <summary>
        /// Action combo for each event on the Triggers page, keyed by event flag and filled by
        /// AddEvent.
        /// </summary>
        private readonly Dictionary<TriggerEvents, ComboBox> responses = new Dictionary<TriggerEvents, ComboBox>();
        /// <summary>
        /// Action combos on the Windows locked page. They are enabled only while monitorWhileLocked
        /// is checked and no save is running.
        /// </summary>
        private readonly Dictionary<TriggerEvents, ComboBox> lockedResponses = new Dictionary<TriggerEvents, ComboBox>();
        private readonly CheckBox monitorWhileLocked;
        private readonly NumericUpDown historyLimit;
        private readonly NumericUpDown idleTimeout;
        private readonly CheckBox force, restartHeartbeat, startWithWindows,
                                    checkForUpdates, autoEnableOnScreensaver,
                                    autoEnableOnIdle,
                                    pauseIdleForFullscreen,
                                    pauseIdleForDisplayRequired,
                                    recordHistory;
        private readonly Label status;
        private readonly Button save, arm, cancel, viewHistory;
        /// <summary>
        /// Factory for the history window. When the caller gives none, it creates a plain
        /// HistoryForm.
        /// </summary>
        private readonly Func<HistoryForm> createHistory;
        /// <summary>
        /// The history window currently shown, or null. Its FormClosed handler clears this field.
        /// </summary>
        private HistoryForm openHistory;
        /// <summary>
        /// True while SaveSettings is committing. It guards re-entry, disables inputs in
        /// UpdateEnabledState and cancels closing.
        /// </summary>
        private bool saving;

        /// <summary>
        /// Separate clone of the last successfully committed settings. It stays null until a save
        /// succeeds.
        /// </summary>
        public AppSettings SavedSettings { get; private set; }
        /// <summary>
        /// True when the last successful save came from Save &amp; Enable rather than Save.
        /// </summary>
        public bool ArmRequested { get; private set; }
        /// <summary>
        /// Raised after each successful commit. On the enable path it fires before the form closes.
        /// </summary>
        public event EventHandler SettingsSaved;

        /// <summary>
        /// Commits through SettingsCommit.Save, with no license button and the default history
        /// factory.
        /// </summary>
        public SettingsForm(AppSettings settings)
            : this(settings, SettingsCommit.Save) { }

        internal SettingsForm(AppSettings settings, Action<AppSettings> commitSettings)
            : this(settings, commitSettings, null, null, null) { }

        /// <summary>
        /// openLicense null hides the license button, licenseStatus null shows a default note, and
        /// historyFactory null uses a plain HistoryForm.
        /// </summary>
        internal SettingsForm(AppSettings settings, Action<AppSettings> commitSettings,
                              Action openLicense, string licenseStatus,
                              Func<HistoryForm> historyFactory = null)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (commitSettings == null)
                throw new ArgumentNullException("commitSettings");

            // The form itself is suspended first, so the reverse resume loop at the end resumes it
            // last, after all its children.
            BatchInitialLayout(this);
            original = settings.Clone();
            this.commitSettings = commitSettings;
            createHistory = historyFactory ?? delegate { return new HistoryForm(); };
            Text = ProductBrand.Title + " — Settings";
            StartPosition = FormStartPosition.CenterScreen;
            // Sizes below are written for 96 DPI and scaled to the actual display DPI.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            // OnLoad later shrinks this size if the screen's working area is too small.
            ClientSize = new Size(740, 740);
            MinimumSize = new Size(640, 540);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Text;
            Font = new Font("Segoe UI", 10F);
            UiTheme.StyleWindow(this);
            DoubleBuffered = true;

            // Three rows: the header sizes to content, the tabs fill the remaining height and the
            // footer sizes to content.
            var root = BatchInitialLayout(new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(16, 8, 16, 12), TabStop = false
            });
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var header = new BrandHeader {
                BadgeText = "Monitoring off",
                AccessibleDescription = "Normal monitoring is disabled while configuring rules."
            };
            root.Controls.Add(header, 0, 0);

            var profiles = BatchInitialLayout(new SettingsTabs {
                Name = "monitoringProfiles", Dock = DockStyle.Fill, Margin = Padding.Empty,
                TabIndex = 0
            });
            root.Controls.Add(profiles, 0, 1);

            // ProfilePage returns the scrollable stack inside the tab rather than the tab page, so
            // the following Add calls land in scrolling content.
            Control triggerPanel = ProfilePage(profiles, "Triggers");
            AddNote(triggerPanel, "WHEN ACTIVITY IS DETECTED");
            // The manual table includes the keyboard and mouse input group, which the locked table
            // leaves out.
            triggerPanel.Controls.Add(EventTable("manualEvents", false));

            Control lockedPanel = ProfilePage(profiles, "Windows locked");
            monitorWhileLocked = Option("monitorWhileLocked", "Monitor while Windows is locked",
                original.MonitorWhileLocked);
            lockedPanel.Controls.Add(monitorWhileLocked);
            AddNote(lockedPanel, "Applies even when normal monitoring is off.");
            lockedPanel.Controls.Add(EventTable("lockedEvents", true));
            AddNote(lockedPanel,
                "These rules override Triggers while locked. Do nothing suppresses that event.");
            // Checking or unchecking this enables or disables every locked-page combo, and changes
            // whether locked rules count as power actions.
            monitorWhileLocked.CheckedChanged += delegate { UpdateEnabledState(); };

            Control autoPanel = ProfilePage(profiles, "Auto-enable");

            AddHeading(autoPanel, "Inactivity", null);
            autoEnableOnIdle = Option(
                "autoEnableOnIdle", "Enable after inactivity", original.AutoEnableOnIdle);
            autoPanel.Controls.Add(autoEnableOnIdle);
            // Range 1 to 35791 minutes. NumberOption clamps the stored value into that range
            // before showing it.
            idleTimeout = NumberOption(autoPanel, "idleTimeoutMinutes",
                "After", "minutes without input", 1, 35791,
                original.IdleTimeoutMinutes);
            idleTimeout.Width = 100;
            pauseIdleForFullscreen = Option("pauseIdleForFullscreen",
                "Pause while fullscreen or presenting",
                original.PauseIdleForFullscreen);
            autoPanel.Controls.Add(pauseIdleForFullscreen);
            pauseIdleForDisplayRequired = Option("pauseIdleForDisplayRequired",
                "Pause while an app requires the display on",
                original.PauseIdleForDisplayRequired);
            autoPanel.Controls.Add(pauseIdleForDisplayRequired);
            AddNote(autoPanel,
                "Examples: video players, browsers playing video, slideshows, and PowerToys Awake "
                + "with Keep screen on. Uses Windows-reported display requests; not every video "
                + "is detected.");
            AddNote(autoPanel,
                "Pauses defer enabling without resetting idle time. Monitoring may enable as soon "
                + "as a pause ends.");
            // The idle timeout and both pause options follow this checkbox through
            // UpdateEnabledState.
            autoEnableOnIdle.CheckedChanged += delegate { UpdateEnabledState(); };

            AddDivider(autoPanel);
            AddHeading(autoPanel, "Screensaver", null);
            autoEnableOnScreensaver = Option("autoEnableOnScreensaver", "Enable whenever a screensaver starts", original.AutoEnableOnScreensaver);
            autoPanel.Controls.Add(autoEnableOnScreensaver);
            AddDivider(autoPanel);
            AddNote(autoPanel,
                "Both options enable the Triggers rules immediately, without a countdown. A "
                + "screensaver is not required for inactivity. Windows locks only when a selected "
                + "trigger requests it.");
            AddNote(autoPanel, "Enabling from the tray or Save & Enable always uses the 5-second countdown.");

            Control generalPanel = ProfilePage(profiles, "General");
            AddHeading(generalPanel, "Startup & recovery", null);
            startWithWindows = Option("startWithWindows", "Start with Windows", original.StartWithWindows);
            generalPanel.Controls.Add(startWithWindows);
            AddNote(generalPanel, "Open in the tray when you sign in.");
            restartHeartbeat = Option("restartHeartbeat", "Restart the app if it stops responding", original.RestartHeartbeat);
            generalPanel.Controls.Add(restartHeartbeat);
            AddNote(generalPanel, "Recover after a crash or freeze. Choosing Exit still closes the app.");
            checkForUpdates = Option("checkForUpdatesAtStartup", "Check for updates at startup", original.CheckForUpdatesAtStartup);
            generalPanel.Controls.Add(checkForUpdates);
            AddNote(generalPanel, "Off by default. Takes effect next launch; checks availability only, without downloading or installing.");

            AddDivider(generalPanel);
            AddHeading(generalPanel, "Event history", null);
            recordHistory = Option(
                "recordHistory",
                "Record event history",
                original.RecordHistory);
            generalPanel.Controls.Add(recordHistory);
            // Range 100 to 5000 entries. A stored value outside the range is clamped, so 50 shows
            // as 100.
            historyLimit = NumberOption(
                generalPanel,
                "historyLimit",
                "Keep",
                "recent entries",
                100,
                5000,
                original.HistoryLimit);
            // The spin arrows step by 100, so the range is walked in steps such as 100, 200, 300.
            historyLimit.Increment = 100;
            viewHistory = SettingsButton("View history", false);
            viewHistory.Name = "viewHistory";
            viewHistory.Anchor = AnchorStyles.Left;
            viewHistory.Margin = new Padding(0, 4, 0, 8);
            // Shows a single history window, or brings the existing one to the front.
            viewHistory.Click += delegate { ShowHistory(); };
            generalPanel.Controls.Add(viewHistory);
            // The history limit is editable only while history recording is checked.
            recordHistory.CheckedChanged += delegate { UpdateEnabledState(); };

            AddDivider(generalPanel);
            AddHeading(generalPanel, "Shutdown & restart", null);
            force = Option("forceCloseApps", "Force apps to close", original.ForceCloseApps);
            generalPanel.Controls.Add(force);
            AddNote(generalPanel, "May discard unsaved work. Leave off to let apps respond first.");
            AddNote(generalPanel, "Actions run immediately. Lock Windows, then restart waits for Windows to confirm the lock.");

            AddDivider(generalPanel);
            AddHeading(generalPanel, "DeskLatch by Example Software, Inc.", null);
            AddNote(generalPanel, licenseStatus ?? "Activate from the tray menu.");
            // The license button appears only when a callback is supplied.
            if (openLicense != null)
            {
                var licenseButton = SettingsButton("License and activation…", false);
                licenseButton.Name = "licenseActivation";
                licenseButton.Click += delegate { openLicense(); };
                generalPanel.Controls.Add(licenseButton);
            }

            // Two-by-two grid: row 0 holds the status line spanning both columns, and row 1 holds
            // the tray guide on the left and the action buttons on the right.
            var footer = BatchInitialLayout(new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 2, TabStop = false
            });
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footer.Name = "settingsFooter";
            footer.TabIndex = 1;
            footer.Margin = new Padding(0, 8, 0, 0);
            var guide = UiTheme.Label(
                "Tray: grey = normal monitoring off\nRed = on", 9.5F, UiTheme.Muted, false);
            guide.Dock = DockStyle.None;
            guide.Anchor = AnchorStyles.Left;
            guide.Margin = new Padding(0, 0, 8, 0);
            footer.Controls.Add(guide, 0, 1);
            // Hidden until a save attempt. SaveSettings recolours it for an error or for success.
            status = UiTheme.Label("", 9.5F, UiTheme.Error, false);
            status.Name = "settingsError";
            status.Visible = false;
            footer.Controls.Add(status, 0, 0);
            footer.SetColumnSpan(status, 2);
            // Right-to-left flow places the first control added at the far right. Adding arm,
            // save, cancel therefore shows Cancel, Save, Save & Enable from left to right.
            var actions = BatchInitialLayout(new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty,
                TabStop = false });
            // The doubled ampersand shows one literal ampersand instead of marking a mnemonic key.
            arm = SettingsButton("Save && Enable", false);
            arm.Name = "enableButton";
            // Tab indexes run cancel 0, save 1, arm 2, so tabbing follows the visual left-to-right
            // order rather than the order the buttons were added.
            arm.TabIndex = 2;
            save = SettingsButton("Save", true);
            save.Name = "saveButton";
            save.TabIndex = 1;
            cancel = SettingsButton("Cancel", false);
            cancel.Name = "cancelButton";
            cancel.TabIndex = 0;
            actions.Controls.Add(arm);
            actions.Controls.Add(save);
            actions.Controls.Add(cancel);
            footer.Controls.Add(actions, 1, 1);
            root.Controls.Add(footer, 0, 2);

            // Enter runs Save and Escape runs Cancel.
            AcceptButton = save;
            CancelButton = cancel;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Plain Save leaves the form open. Only Save & Enable closes it after a successful
            // commit.
            save.Click += delegate { SaveSettings(false); };
            arm.Click += delegate { SaveSettings(true); };
            // Closing is cancelled while a commit runs, except when Windows is shutting down.
            FormClosing += delegate (object sender, FormClosingEventArgs e) {
                if (saving && e.CloseReason != CloseReason.WindowsShutDown)
                    e.Cancel = true;
            };
            // Runs once every control exists, so the initial enabled states match the loaded
            // settings.
            UpdateEnabledState();

            // Resuming in reverse order lays out children before their containers, and the form,
            // suspended first, last. ResumeLayout(true) performs the pending layout.
            for (int layout = initialLayouts.Count - 1; layout >= 0; layout--)
                initialLayouts[layout].ResumeLayout(true);
            initialLayouts.Clear();
        }

        /// <summary>
        /// Suspends the control's layout and records it for the constructor's resume loop. It
        /// returns the same control, so it can wrap an object initializer inline.
        /// </summary>
        private T BatchInitialLayout<T>(T control) where T : Control
        {
            control.SuspendLayout();
            initialLayouts.Add(control);
            return control;
        }

        /// <summary>
        /// Only one history window exists at a time. A live one is restored if minimized and
        /// activated. Otherwise a new one is created, tracked, and shown owned by this form.
        /// </summary>
        internal void ShowHistory()
        {
            if (openHistory != null && !openHistory.IsDisposed)
            {
                if (openHistory.WindowState == FormWindowState.Minimized)
                    openHistory.WindowState = FormWindowState.Normal;
                openHistory.Activate();
                return;
            }

            var window = createHistory();
            openHistory = window;
            // The reference check keeps a late close of an old window from clearing the field
            // after a newer window has replaced it.
            window.FormClosed += delegate {
                if (ReferenceEquals(openHistory, window))
                    openHistory = null;
            };
            // If Show throws, the window is untracked and disposed before the exception is
            // rethrown, so no half-open window stays referenced.
            try
            {
                window.Show(this);
            }
            catch
            {
                openHistory = null;
                window.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The field is cleared before closing, so the window's FormClosed handler sees a different
        /// reference and leaves the field alone.
        /// </summary>
        private void CloseHistory()
        {
            var window = openHistory;
            openHistory = null;
            if (window != null && !window.IsDisposed)
            {
                window.Close();
                window.Dispose();
            }
        }

        /// <summary>
        /// Closing the settings form also closes and disposes any open history window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            CloseHistory();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Covers disposal without a prior close. A second CloseHistory finds the field already
        /// null and does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) CloseHistory();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fits the window inside the working area with 24 pixels to spare, then centres it.
        /// Example: a 600-pixel-wide working area gives maxWidth 576, so the minimum width drops
        /// from 640 to 576. Math.Max keeps both limits at least 1 on a tiny working area.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Rectangle area = Screen.FromControl(this).WorkingArea;
            int maxWidth = Math.Max(1, area.Width - 24);
            int maxHeight = Math.Max(1, area.Height - 24);
            // The minimum is lowered before Size is set. Otherwise the new Size would be raised
            // back to the old minimum.
            MinimumSize = new Size(
                Math.Min(MinimumSize.Width, maxWidth),
                Math.Min(MinimumSize.Height, maxHeight));
            Size = new Size(Math.Min(Width, maxWidth), Math.Min(Height, maxHeight));
            // Centres the window by hand within the working area, replacing the CenterScreen
            // placement chosen before the size was clamped.
            Location = new Point(
                area.Left + (area.Width - Width) / 2,
                area.Top + (area.Height - Height) / 2);
        }

        /// <summary>
        /// Bold footer and page buttons that grow or shrink with their text but stay at least 88 by
        /// 32. The 6-pixel left margin spaces the buttons apart in the footer flow.
        /// </summary>
        private static Button SettingsButton(string text, bool primary)
        {
            var button = UiTheme.Button(text, primary);
            button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.MinimumSize = new Size(88, 32);
            button.Padding = new Padding(10, 4, 10, 4);
            button.Margin = new Padding(6, 0, 0, 0);
            return button;
        }

        /// <summary>
        /// Builds TabPage, then an auto-scrolling panel, then a SettingsProfileStack, suspending
        /// all three for the constructor's resume loop, and returns the stack.
        /// </summary>
        private Control ProfilePage(TabControl profiles, string title)
        {
            var page = BatchInitialLayout(new TabPage(title) {
                BackColor = UiTheme.Background, ForeColor = UiTheme.Text,
                Padding = new Padding(6, 8, 3, 8)
            });
            profiles.TabPages.Add(page);
            var scroll = BatchInitialLayout(new Panel {
                AutoScroll = true, Dock = DockStyle.Fill, BackColor = UiTheme.Background,
                TabStop = false, Name = "profileScroll"
            });
            page.Controls.Add(scroll);
            var content = BatchInitialLayout(new SettingsProfileStack());
            content.BackColor = UiTheme.Background;
            content.Padding = new Padding(0, 0, 10, 0);
            scroll.Controls.Add(content);
            return content;
        }

        /// <summary>
        /// Every call in this form passes a null description, so only the bold title label is
        /// added.
        /// </summary>
        private static void AddHeading(Control parent, string title, string description)
        {
            Label heading = UiTheme.Label(title, 11F, UiTheme.Text, true);
            heading.Margin = new Padding(0, 0, 0, 4);
            parent.Controls.Add(heading);
            if (description != null)
            {
                Label text = UiTheme.Label(description, 9.5F, UiTheme.Muted, false);
                text.Margin = new Padding(0, 0, 0, 6);
                parent.Controls.Add(text);
            }
        }

        /// <summary>
        /// Muted small label with a 6-pixel bottom gap, appended to the parent's stack.
        /// </summary>
        private static void AddNote(Control parent, string text)
        {
            Label note = UiTheme.Label(text, 9.5F, UiTheme.Muted, false);
            note.Margin = new Padding(0, 0, 0, 6);
            parent.Controls.Add(note);
        }

        /// <summary>
        /// A one-pixel border-coloured line with 8-pixel margins above and below, used to separate
        /// sections.
        /// </summary>
        private static void AddDivider(Control parent)
        {
            parent.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1,
                                            BackColor = UiTheme.Border,
                                            Margin = new Padding(0, 8, 0, 8),
                                            TabStop = false });
        }

        /// <summary>
        /// Creates the checkbox only. The caller adds it to a page and wires any change handler.
        /// </summary>
        private static CheckBox Option(string name, string text, bool selected)
        {
            return new ReadableCheckBox {
                Name = name, Text = text, Checked = selected,
                Anchor = AnchorStyles.Left, Margin = Padding.Empty
            };
        }

        /// <summary>
        /// Builds a caption, spin box, unit row and returns the spin box. The initializer sets
        /// Minimum and Maximum before Value, and clamps current, because NumericUpDown throws when
        /// Value falls outside its range. Example: current 9000 with maximum 5000 gives 5000. The
        /// accessible name reads like "Keep in recent entries".
        /// </summary>
        private NumericUpDown NumberOption(Control parent, string name, string caption,
                                           string unit, int minimum, int maximum,
                                           int current)
        {
            var row = BatchInitialLayout(new FlowLayoutPanel {
                AutoSize = true, Dock = DockStyle.Top, WrapContents = false,
                Margin = new Padding(0, 0, 0, 6), TabStop = false
            });

            var lead = UiTheme.Label(caption, 10F, UiTheme.Text, false);
            lead.Dock = DockStyle.None;
            lead.Margin = new Padding(0, 5, 8, 0);
            row.Controls.Add(lead);

            NumericUpDown input = new SettingsNumber {
                Name = name, Minimum = minimum, Maximum = maximum,
                Value = Math.Max(minimum, Math.Min(maximum, current)),
                Width = 80, Font = new Font("Segoe UI", 10F),
                BackColor = UiTheme.Surface, ForeColor = UiTheme.Text,
                Margin = new Padding(0, 2, 8, 2),
                AccessibleName = caption + " in " + unit
            };
            row.Controls.Add(input);

            var trailing = UiTheme.Label(unit, 10F, UiTheme.Text, false);
            trailing.Dock = DockStyle.None;
            trailing.Margin = new Padding(0, 5, 0, 0);
            row.Controls.Add(trailing);

            parent.Controls.Add(row);
            return input;
        }

        /// <summary>
        /// Display text for each event. A flag without a case falls back to its enum name.
        /// </summary>
        private static string EventText(TriggerEvents value)
        {
            switch (value)
            {
                case TriggerEvents.MouseMove: return "Mouse movement";
                case TriggerEvents.MouseButton: return "Mouse buttons / wheel";
                case TriggerEvents.Keyboard: return "Keyboard presses";
                case TriggerEvents.UsbArrival: return "USB device connected";
                case TriggerEvents.UsbRemoval: return "USB device removed";
                case TriggerEvents.Resume: return "Resume from sleep";
                case TriggerEvents.DisplayChange: return "Resolution/layout changed";
                case TriggerEvents.MonitorConnected: return "Monitor connected";
                case TriggerEvents.MonitorDisconnected: return "Monitor disconnected";
                case TriggerEvents.PowerUnplugged: return "Power unplugged";
                case TriggerEvents.LidOpened: return "Lid opened";
                case TriggerEvents.RemoteConnected: return "Remote session connected";
                case TriggerEvents.RemoteDisconnected: return "Remote session disconnected";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Two equal columns, labels on the left and action combos on the right. The locked table
        /// has a slightly larger bottom margin.
        /// </summary>
        private TableLayoutPanel EventTable(string name, bool locked)
        {
            var table = BatchInitialLayout(new SettingsEventTable {
                Name = name, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top, ColumnCount = 2, RowCount = 0,
                Margin = new Padding(0, 0, 0, locked ? 6 : 2), TabStop = false,
                BackColor = UiTheme.Background
            });
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The locked table gets only the USB & DISPLAY and POWER & SESSION groups, ten events,
            // so lockedResponses never holds keyboard or mouse entries.
            if (!locked)
                AddEventGroup(table, "INPUT", false, TriggerEvents.Keyboard,
                                  TriggerEvents.MouseButton, TriggerEvents.MouseMove);
            AddEventGroup(table, "USB & DISPLAY", locked, TriggerEvents.UsbArrival,
                              TriggerEvents.UsbRemoval, TriggerEvents.MonitorConnected,
                              TriggerEvents.MonitorDisconnected, TriggerEvents.DisplayChange);
            AddEventGroup(table, "POWER & SESSION", locked, TriggerEvents.PowerUnplugged,
                              TriggerEvents.LidOpened, TriggerEvents.Resume,
                              TriggerEvents.RemoteConnected,
                              TriggerEvents.RemoteDisconnected);
            return table;
        }

        /// <summary>
        /// RowCount++ claims the next row for the group title. The ACTION column header is added
        /// only beside the table's first group. Each event then goes at the current RowCount, which
        /// AddEvent raises by one. Example: the manual table puts INPUT at row 0, Keyboard at 1,
        /// MouseButton at 2, MouseMove at 3, and the USB title at 4.
        /// </summary>
        private void AddEventGroup(TableLayoutPanel table, string title, bool locked,
                                   params TriggerEvents[] events)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = UiTheme.Label(title, 9.5F, UiTheme.Muted, true);
            label.Margin = new Padding(0, row == 0 ? 0 : 6, 0, 2);
            table.Controls.Add(label, 0, row);
            if (row == 0)
            {
                var action = UiTheme.Label("ACTION", 9.5F, UiTheme.Muted, true);
                action.Margin = new Padding(0, 0, 0, 2);
                table.Controls.Add(action, 1, row);
            }
            foreach (TriggerEvents flag in events)
                AddEvent(table, EventText(flag), flag, table.RowCount, locked);
        }

        /// <summary>
        /// Places the event label in column 0 and its action combo in column 1 of the given row.
        /// Names are built from the page and the flag, for example lockedUsbArrival and
        /// lockedUsbArrivalAction.
        /// </summary>
        private void AddEvent(TableLayoutPanel parent, string text, TriggerEvents flag, int row,
                              bool locked = false)
        {
            parent.RowCount = Math.Max(parent.RowCount, row + 1);
            parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            string prefix = (locked ? "locked" : "manual") + flag.ToString();
            var label = new EventLabel {
                Text = text, Event = flag, ForeColor = UiTheme.Text,
                BackColor = UiTheme.Background, Font = new Font("Segoe UI", 10F),
                UseMnemonic = false, TabStop = false
            };
            label.Name = prefix;
            label.Tag = flag;
            label.Dock = DockStyle.None;
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 2, 8, 2);
            parent.Controls.Add(label, 0, row);
            // DropDownList stops typed text, so SelectedItem is either one of the ResponseChoice
            // items or null. A tab index of row*2+1 orders combos top to bottom.
            ComboBox choice = new SettingsActionChoice {
                Name = prefix + "Action", Tag = flag, DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = UiTheme.Surface, ForeColor = UiTheme.Text,
                Font = new Font("Segoe UI", 10F),
                Margin = new Padding(0, 2, 0, 2), TabIndex = row * 2 + 1,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
                IntegralHeight = false, DropDownHeight = 112
            };
            choice.FontChanged += delegate { FitChoice(choice); };
            // While Windows is locked, only do nothing, shut down or restart are offered. The
            // normal list also has the two lock actions.
            if (locked)
            {
                choice.Items.AddRange(new object[] {
                    new ResponseChoice(ResponseKind.Ignore, "Do nothing"),
                    new ResponseChoice(ResponseKind.Shutdown, "Shut down"),
                    new ResponseChoice(ResponseKind.Restart, "Restart")
                });
            }
            else
            {
                choice.Items.AddRange(new object[] {
                    new ResponseChoice(ResponseKind.Ignore, "Do nothing"),
                    new ResponseChoice(ResponseKind.LockWindows, "Lock Windows (Win + L)"),
                    new ResponseChoice(ResponseKind.Shutdown, "Shut down"),
                    new ResponseChoice(ResponseKind.Restart, "Restart"),
                    new ResponseChoice(ResponseKind.LockThenRestart, "Lock Windows, then restart")
                });
            }
            // Preselects the stored rule. If the stored value matches none of the offered items,
            // nothing is selected, and SelectedResponse throws for this combo.
            ResponseKind selectedResponse = locked ? original.LockedRuleFor(flag)
                                         : original.NormalRuleFor(flag);
            foreach (ResponseChoice item in choice.Items)
            {
                if (item.Value == selectedResponse)
                {
                    choice.SelectedItem = item;
                    break;
                }
            }
            // Sized once here, then again whenever the font changes.
            FitChoice(choice);
            choice.AccessibleName = (locked ? "While Windows locked: " : "Manual monitoring: ") + text + " action";
            // Locked combos start disabled unless monitoring while locked was already on.
            choice.Enabled = !locked || original.MonitorWhileLocked;
            (locked ? lockedResponses : responses).Add(flag, choice);
            parent.Controls.Add(choice, 1, row);
            // A change of action can change whether Force and Save & Enable are available.
            choice.SelectedIndexChanged += delegate { UpdateEnabledState(); };
        }

        /// <summary>
        /// Rows are at least 22 pixels or the font height plus 4. The drop-down fits every item
        /// plus 8, so five 22-pixel items give 118. The list is as wide as the widest item text
        /// plus 32, but never narrower than the combo.
        /// </summary>
        private static void FitChoice(ComboBox choice)
        {
            choice.ItemHeight = Math.Max(22, choice.Font.Height + 4);
            choice.DropDownHeight = choice.ItemHeight * Math.Max(1, choice.Items.Count) + 8;
            int width = choice.Width;
            foreach (object item in choice.Items)
                width = Math.Max(width, TextRenderer.MeasureText(item.ToString(), choice.Font).Width + 32);
            choice.DropDownWidth = width;
        }

        /// <summary>
        /// The exception message is shown in the status line by SaveSettings. Both capture and
        /// enable-state updates go through here.
        /// </summary>
        private static ResponseKind SelectedResponse(ComboBox choice)
        {
            var selected = choice.SelectedItem as ResponseChoice;
            if (selected == null)
                throw new InvalidOperationException("Choose an action for every event.");
            return selected.Value;
        }

        /// <summary>
        /// The three actions that end the session by shutting down or restarting. Ignore and
        /// LockWindows are not power actions.
        /// </summary>
        private static bool IsPower(ResponseKind value)
        {
            return value == ResponseKind.Shutdown || value == ResponseKind.Restart
                                                  || value == ResponseKind.LockThenRestart;
        }

        /// <summary>
        /// This method is called during construction before every field is assigned, which is why
        /// each control is null-checked.
        /// </summary>
        private void UpdateEnabledState()
        {
            // power turns on the Force option when any active rule shuts down or restarts. armable
            // turns on Save & Enable when any manual rule does something.
            bool power = false, armable = false;
            foreach (var rule in responses)
            {
                ResponseKind response = SelectedResponse(rule.Value);
                // Only manual rules count toward armable. Locked rules alone never enable Save &
                // Enable.
                armable |= response != ResponseKind.Ignore;
                rule.Value.Enabled = !saving;
                if (IsPower(response)) power = true;
            }
            bool locked = monitorWhileLocked != null && monitorWhileLocked.Checked;
            foreach (var rule in lockedResponses)
            {
                rule.Value.Enabled = locked && !saving;
                // Locked rules count as power actions only while monitoring while locked is
                // checked.
                if (locked && IsPower(SelectedResponse(rule.Value))) power = true;
            }
            // When no power action is chosen, Force is greyed out, but CaptureSettings still saves
            // its checked value.
            if (force != null) force.Enabled = power && !saving;
            if (arm != null) arm.Enabled = armable && !saving;
            if (historyLimit != null)
                historyLimit.Enabled = recordHistory != null && recordHistory.Checked
                                       && !saving;
            // During a save all three idle sub-options are disabled, whatever the idle checkbox
            // shows.
            bool idle = autoEnableOnIdle != null && autoEnableOnIdle.Checked && !saving;
            if (idleTimeout != null) idleTimeout.Enabled = idle;
            if (pauseIdleForFullscreen != null) pauseIdleForFullscreen.Enabled = idle;
            if (pauseIdleForDisplayRequired != null)
                pauseIdleForDisplayRequired.Enabled = idle;
        }

        /// <summary>
        /// Starts from a clone of the last committed settings, so fields without controls carry
        /// over unchanged. Events is reset to None before the manual and locked rules are applied.
        /// It throws if any action combo has no selection.
        /// </summary>
        internal AppSettings CaptureSettings()
        {
            var settings = original.Clone();
            settings.Events = TriggerEvents.None;
            foreach (var rule in responses)
                settings.SetNormalRule(rule.Key, SelectedResponse(rule.Value));
            settings.MonitorWhileLocked = monitorWhileLocked.Checked;
            foreach (var rule in lockedResponses)
                settings.SetLockedRule(rule.Key, SelectedResponse(rule.Value));
            settings.ForceCloseApps = force.Checked;
            settings.RestartHeartbeat = restartHeartbeat.Checked;
            settings.StartWithWindows = startWithWindows.Checked;
            settings.CheckForUpdatesAtStartup = checkForUpdates.Checked;
            settings.AutoEnableOnScreensaver = autoEnableOnScreensaver.Checked;
            settings.AutoEnableOnIdle = autoEnableOnIdle.Checked;
            // NumericUpDown.Value is decimal. The cast drops any fraction.
            settings.IdleTimeoutMinutes = (int)idleTimeout.Value;
            settings.PauseIdleForFullscreen = pauseIdleForFullscreen.Checked;
            settings.PauseIdleForDisplayRequired =
                pauseIdleForDisplayRequired.Checked;
            settings.RecordHistory = recordHistory.Checked;
            settings.HistoryLimit = (int)historyLimit.Value;
            return settings;
        }

        /// <summary>
        /// Captures, validates and commits the settings. A failure shows its message and leaves the
        /// form open with original unchanged. Success updates original and SavedSettings, raises
        /// SettingsSaved and, when shouldArm is true, closes the form with OK.
        /// </summary>
        private void SaveSettings(bool shouldArm)
        {
            // Re-entry guard, for example when Enter triggers Save while an earlier commit is
            // still running.
            if (saving)
                return;

            // Set before the try, so the finally block always pairs it with a reset.
            SetSaving(true);
            try
            {
                AppSettings settings;
                string error;
                // Capture, validation and commit share one handler, so a missing selection, a
                // Validate message or a commit failure all appear the same way in the status line.
                try
                {
                    settings = CaptureSettings();
                    error = settings.Validate();
                    if (error != null) throw new InvalidOperationException(error);
                    commitSettings(settings);
                }
                catch (Exception exception)
                {
                    // If the form was disposed during the commit, no controls are touched.
                    if (IsDisposed) return;
                    status.ForeColor = UiTheme.Error;
                    status.Text = exception.Message;
                    status.Visible = true;
                    return;
                }

                // Later captures now start from what was just committed, not from the settings the
                // form opened with.
                original = settings.Clone();
                // A separate clone, so changes a consumer makes to SavedSettings do not reach
                // original.
                SavedSettings = settings.Clone();
                ArmRequested = shouldArm;
                // Keeps a modal form open after a plain Save, since a non-None DialogResult would
                // close it.
                DialogResult = DialogResult.None;
                status.ForeColor = UiTheme.Accent;
                status.Text = "Settings saved.";
                status.Visible = true;
                // Copying the event to a local avoids a null call if the last handler unsubscribes
                // between the check and the invoke.
                var handler = SettingsSaved;
                if (handler != null) handler(this, EventArgs.Empty);
            }
            finally
            {
                // Skipped when a SettingsSaved handler or the commit disposed the form.
                if (!IsDisposed) SetSaving(false);
            }

            // Runs after the finally block has cleared saving. Otherwise the FormClosing handler
            // would cancel this Close.
            if (shouldArm && !IsDisposed)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Toggles the buttons and top-level checkboxes directly. UpdateEnabledState then
        /// re-derives the dependent controls, so re-enabling restores Force, the history limit and
        /// the idle options only where their conditions hold.
        /// </summary>
        private void SetSaving(bool value)
        {
            saving = value;
            save.Enabled = arm.Enabled = cancel.Enabled = !value;
            restartHeartbeat.Enabled = startWithWindows.Enabled = checkForUpdates.Enabled =
                monitorWhileLocked.Enabled =
                autoEnableOnScreensaver.Enabled = autoEnableOnIdle.Enabled =
                recordHistory.Enabled = viewHistory.Enabled = !value;
            UpdateEnabledState();
        }
    }
}
