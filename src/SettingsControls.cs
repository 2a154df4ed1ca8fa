using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // The small themed controls that SettingsForm builds its dialog from.

    // The product name on the left and a status badge on the right.
    internal sealed class BrandHeader : Control
    {
        private string badgeText = "";

        public BrandHeader()
        {
            Dock = DockStyle.Fill;
            Height = 48;
            Margin = new Padding(0, 0, 0, 8);
            Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public string BadgeText
        {
            get { return badgeText; }
            set { badgeText = value ?? ""; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(UiTheme.Background);
            TextRenderer.DrawText(e.Graphics, ProductBrand.Title, Font, ClientRectangle, UiTheme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (badgeText.Length == 0) return;
            using (var badgeFont = new Font("Segoe UI", 9F, FontStyle.Bold))
            using (var fill = new SolidBrush(UiTheme.Surface))
            using (var outline = new Pen(UiTheme.Border))
            {
                Size text = TextRenderer.MeasureText(badgeText, badgeFont);
                var badge = new Rectangle(ClientSize.Width - text.Width - 20,
                    (ClientSize.Height - text.Height - 8) / 2, text.Width + 18, text.Height + 8);
                e.Graphics.FillRectangle(fill, badge);
                e.Graphics.DrawRectangle(outline, badge);
                TextRenderer.DrawText(e.Graphics, badgeText, badgeFont, badge, UiTheme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }

    internal sealed class SettingsTabs : TabControl
    {
        public SettingsTabs()
        {
            Padding = new Point(12, 5);
        }
    }

    internal sealed class SettingsNumber : NumericUpDown
    {
        public SettingsNumber()
        {
            BorderStyle = BorderStyle.FixedSingle;
        }
    }

    // The system draws a disabled option's text in grey on grey (Mono embosses it), which is
    // hard to read on the dark background; this one draws its box and text in the theme's
    // colours, muted while disabled.
    internal sealed class ReadableCheckBox : CheckBox
    {
        private const int Box = 14;

        public ReadableCheckBox()
        {
            AutoSize = true;
            UseMnemonic = false;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text = TextRenderer.MeasureText(Text, Font);
            return new Size(Box + 6 + text.Width, Math.Max(Box, text.Height) + 8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var box = new Rectangle(0, (ClientSize.Height - Box) / 2, Box - 1, Box - 1);
            using (var fill = new SolidBrush(Enabled ? UiTheme.Surface : UiTheme.Background))
            using (var outline = new Pen(Enabled ? UiTheme.Muted : UiTheme.Border))
            {
                e.Graphics.FillRectangle(fill, box);
                e.Graphics.DrawRectangle(outline, box);
            }
            if (Checked)
            {
                using (var tick = new Pen(Enabled ? UiTheme.Accent : UiTheme.Muted, 2F))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.DrawLines(tick, new[] {
                        new Point(box.X + 3, box.Y + 7), new Point(box.X + 6, box.Y + 10),
                        new Point(box.X + 11, box.Y + 3) });
                }
            }
            var text = new Rectangle(Box + 4, 0, ClientSize.Width - Box - 4, ClientSize.Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? ForeColor : UiTheme.Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, text);
        }
    }

    // An event's caption in a rule table; Event names the event of its row.
    internal sealed class EventLabel : Label
    {
        public EventLabel()
        {
            AutoSize = true;
        }

        public TriggerEvents Event { get; set; }
    }

    // SettingsForm makes this owner-drawn so the list and the closed box use the theme's
    // colours; each item is drawn here, the selected one highlighted in the accent colour.
    internal sealed class SettingsActionChoice : ComboBox
    {
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = (e.State & DrawItemState.Selected) != 0 && Enabled;
            using (var fill = new SolidBrush(selected ? UiTheme.Accent : UiTheme.Surface))
                e.Graphics.FillRectangle(fill, e.Bounds);
            if (e.Index >= 0)
            {
                Color colour = !Enabled ? UiTheme.Muted : selected ? UiTheme.Background : UiTheme.Text;
                Rectangle bounds = new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, bounds, colour,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            base.OnDrawItem(e);
        }
    }

    // One entry of an action list: the response it stands for and the text shown for it.
    internal sealed class ResponseChoice
    {
        private readonly string text;

        public ResponseChoice(ResponseKind value, string text)
        {
            Value = value;
            this.text = text;
        }

        public ResponseKind Value { get; }

        public override string ToString()
        {
            return text;
        }
    }
}
