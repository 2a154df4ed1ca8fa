/*
 * Lays out a table whose row heights, and its own height, follow the content, and draws a line
 * under each dropdown. MeasureRows finds the tallest child in each row at an even share of the
 * width. ContentHeight adds those rows to the padding and feeds both GetPreferredSize and
 * SetBoundsCore. OnLayout writes the same heights into absolute RowStyles before the base layout
 * runs, and the sizing flag blocks re-entry while it does so.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger;

/// <summary>
/// TableLayoutPanel whose row heights are recomputed on every Layout pass.
/// A separator line is drawn below every dropdown in the table.
/// </summary>
internal sealed class SettingsEventTable : TableLayoutPanel
{
    /// <summary>
    /// Set only while OnLayout rewrites RowStyles, so a layout request made during that work
    /// returns at once.
    /// </summary>
    private bool sizing;

    internal SettingsEventTable()
    {
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        using Pen border = new(UiTheme.Border);
        foreach (Control child in Controls)
        {
            if (child is ComboBox)
            {
                // The bottom pixel of the dropdown's lower margin; e.g. Bottom 40 and margin 3
                // give 42.
                int y = child.Bottom + child.Margin.Bottom - 1;
                e.Graphics.DrawLine(border, 0, y, ClientSize.Width, y);
            }
        }
    }

    private int[] MeasureRows(int width)
    {
        int[] heights = new int[RowCount];
        // Every column gets an equal share; e.g. width 300, horizontal padding 10 and 2 columns
        // give 145. Both Max(1, ...) calls keep this positive for tiny widths or zero columns.
        int columnWidth = Math.Max(1, (width - Padding.Horizontal) / Math.Max(1, ColumnCount));
        foreach (Control child in Controls)
        {
            int row = GetRow(child);
            // GetRow can be negative or at least RowCount, and such children add nothing.
            if (row < 0 || row >= heights.Length)
            {
                continue;
            }

            // A proposed height of 0 leaves height open, so the child reports its height at this
            // width.
            Size preferred = child.GetPreferredSize(
                new Size(Math.Max(1, columnWidth - child.Margin.Horizontal), 0));
            if (child is ComboBox)
            {
                // A dropdown's row is at least as tall as the dropdown itself.
                preferred.Height = Math.Max(preferred.Height, child.Height);
            }

            // Each row takes its tallest child plus that child's vertical margin.
            heights[row] = Math.Max(heights[row], preferred.Height + child.Margin.Vertical);
        }

        return heights;
    }

    private int ContentHeight(int width)
    {
        int total = Padding.Vertical;
        foreach (int height in MeasureRows(width))
        {
            total += height;
        }

        return total;
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Zero or unbounded widths fall back to the current Width.
        int width = proposedSize.Width > 0 && proposedSize.Width < int.MaxValue
            ? proposedSize.Width
            : Width;
        return new Size(width, ContentHeight(width));
    }

    protected override void SetBoundsCore(int x, int y, int width, int height,
        BoundsSpecified specified)
    {
        if (Controls.Count > 0)
        {
            // Once there are children, the height always follows the content.
            height = ContentHeight(width);
        }

        base.SetBoundsCore(x, y, width, height, specified);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (sizing)
        {
            return;
        }

        sizing = true;
        try
        {
            // Rows beyond the existing RowStyles are appended, and existing ones are forced to
            // Absolute.
            int[] heights = MeasureRows(Width);
            for (int row = 0; row < heights.Length; row++)
            {
                if (row >= RowStyles.Count)
                {
                    RowStyles.Add(new RowStyle(SizeType.Absolute, heights[row]));
                }
                else
                {
                    if (RowStyles[row].SizeType != SizeType.Absolute)
                    {
                        RowStyles[row].SizeType = SizeType.Absolute;
                    }

                    // Values are written only when they differ.
                    if (RowStyles[row].Height != heights[row])
                    {
                        RowStyles[row].Height = heights[row];
                    }
                }
            }

            base.OnLayout(e);
        }
        finally
        {
            // The guard is cleared even if measuring throws.
            sizing = false;
        }
    }
}
