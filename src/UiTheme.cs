using System;
using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // The dark colours every window of the program shares, and its themed labels and buttons.
    internal static class UiTheme
    {
        public static readonly Color Background = Color.FromArgb(30, 32, 36);
        public static readonly Color Surface = Color.FromArgb(44, 47, 53);
        public static readonly Color Text = Color.FromArgb(232, 234, 237);
        public static readonly Color Muted = Color.FromArgb(160, 166, 176);
        public static readonly Color Border = Color.FromArgb(70, 74, 82);
        public static readonly Color Accent = Color.FromArgb(96, 170, 255);
        public static readonly Color Error = Color.FromArgb(255, 120, 120);

        public static void StyleWindow(Form form)
        {
            form.BackColor = Background;
            form.ForeColor = Text;
        }

        // Docked to the top so a stacking parent gives it the full width; the stack then measures
        // it with that width and the text wraps. Callers that place it in a row undock it.
        public static Label Label(string text, float size, Color colour, bool bold)
        {
            return new WrappingLabel
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = colour,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                UseMnemonic = false
            };
        }

        // Mono gives an auto-sized label in a plain panel or form its unconstrained preferred
        // size whenever its bounds are set, so a long note would run on one line past the edge.
        // An unconstrained query is therefore answered at the width a top-docked label gets.
        private sealed class WrappingLabel : Label
        {
            public override Size GetPreferredSize(Size proposedSize)
            {
                if ((proposedSize.Width <= 1 || proposedSize.Width == int.MaxValue) &&
                    Dock == DockStyle.Top && Parent != null)
                    proposedSize = new Size(Math.Max(1, Parent.ClientSize.Width -
                        Parent.Padding.Horizontal - Margin.Horizontal), 0);
                return base.GetPreferredSize(proposedSize);
            }
        }

        public static Button Button(string text, bool primary)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Surface,
                ForeColor = primary ? Background : Text,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Border;
            return button;
        }
    }
}
