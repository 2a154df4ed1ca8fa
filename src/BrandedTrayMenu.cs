using System.Drawing;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // The tray icon's menu in the theme's colours.
    internal sealed class BrandedTrayMenu : ContextMenuStrip
    {
        public BrandedTrayMenu()
        {
            BackColor = UiTheme.Surface;
            ForeColor = UiTheme.Text;
            ShowImageMargin = false;
            Renderer = new ThemeRenderer();
        }

        private sealed class ThemeRenderer : ToolStripProfessionalRenderer
        {
            public ThemeRenderer() : base(new ThemeColours()) { }

            // Disabled items, such as the status line, are muted so they read as information.
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Enabled ? UiTheme.Text : UiTheme.Muted;
                base.OnRenderItemText(e);
            }
        }

        // The professional renderer paints from this table; the highlight is the border colour,
        // not the system's light blue, so the light item text stays readable on it.
        private sealed class ThemeColours : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return UiTheme.Surface; } }
            public override Color MenuBorder { get { return UiTheme.Border; } }
            public override Color MenuItemBorder { get { return UiTheme.Accent; } }
            public override Color MenuItemSelected { get { return UiTheme.Border; } }
            public override Color SeparatorDark { get { return UiTheme.Border; } }
            public override Color SeparatorLight { get { return UiTheme.Surface; } }
        }
    }
}
