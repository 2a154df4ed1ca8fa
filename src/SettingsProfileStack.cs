/*
 * Stacks the visible children top to bottom and sizes the panel to their total height. Arrange
 * does both the measuring and the placing. GetPreferredSize calls it only to measure, while
 * OnLayout calls it to position children and then sets Height. The arranging flag stops that
 * Height change from re-entering the layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger;

/// <summary>
/// Plain vertical panel that resizes itself to its children.
/// </summary>
internal sealed class SettingsProfileStack : Panel
{
    /// <summary>
    /// Set only while OnLayout runs, so the layout raised by assigning Height is ignored.
    /// </summary>
    private bool arranging;

    internal SettingsProfileStack()
    {
        Dock = DockStyle.Top;
        Margin = Padding.Empty;
        TabStop = false;
        DoubleBuffered = true;
    }

    // apply = false only measures; true also positions the children.
    // Both return the resulting content height.
    private int Arrange(int width, bool apply)
    {
        int innerWidth = Math.Max(1, width - Padding.Horizontal);
        int y = Padding.Top;
        foreach (Control child in Controls)
        {
            // Hidden children take no space.
            if (!child.Visible)
            {
                continue;
            }
            int childWidth = Math.Max(1, innerWidth - child.Margin.Horizontal);
            // AutoSize children are measured at the available width, and other children keep their
            // current size.
            Size preferred = child.AutoSize
                ? child.GetPreferredSize(new Size(childWidth, 0))
                : child.Size;
            // Top- or Fill-docked children and children anchored both left and right stretch
            // across the inner width.
            bool fillsWidth = child.Dock == DockStyle.Top
                || child.Dock == DockStyle.Fill
                || (child.Anchor & (AnchorStyles.Left | AnchorStyles.Right))
                    == (AnchorStyles.Left | AnchorStyles.Right);
            // e.g. inner width 200 and margins of 4 give childWidth 196, and a non-filling child
            // with preferred width 150 stays 150.
            Size size = new(fillsWidth ? childWidth : Math.Min(childWidth, preferred.Width),
                preferred.Height);

            y += child.Margin.Top;
            if (apply)
            {
                Rectangle bounds = new(Padding.Left + child.Margin.Left, y,
                    size.Width, size.Height);
                // Bounds are assigned only when they change.
                if (child.Bounds != bounds)
                {
                    child.Bounds = bounds;
                }
            }

            y += size.Height + child.Margin.Bottom;
        }

        // e.g. padding 5 and two 20-high children with margins of 3 give 5+3+20+3+3+20+3+5 = 62.
        return y + Padding.Bottom;
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        int width = proposedSize.Width > 0 && proposedSize.Width < int.MaxValue
            ? proposedSize.Width
            : Width;
        return new Size(width, Arrange(width, apply: false));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (arranging)
        {
            return;
        }

        arranging = true;
        try
        {
            int height = Arrange(ClientSize.Width, apply: true);
            if (Height != height)
            {
                Height = height;
            }
        }
        finally
        {
            arranging = false;
        }
    }
}
