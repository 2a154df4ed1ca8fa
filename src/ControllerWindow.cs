using System;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // The hidden window that GuardContext marshals every callback to, and that hears Windows
    // announce the end of the session.
    internal sealed class ControllerWindow : Control
    {
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private readonly Action<bool> onEndingSession;

        public ControllerWindow(Action<bool> onEndingSession)
        {
            this.onEndingSession = onEndingSession;
            Visible = false;
        }

        // Windows sends the session-end messages only to top-level windows, so this window has
        // no parent and no child style, and it is never shown.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.Style &= ~(WsChild | WsVisible);
                parameters.Parent = IntPtr.Zero;
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WmQueryEndSession)
                onEndingSession(true);
            // WM_ENDSESSION with wParam 0 means the end was cancelled after all.
            else if (m.Msg == NativeMethods.WmEndSession && m.WParam == IntPtr.Zero)
                onEndingSession(false);
            base.WndProc(ref m);
        }
    }
}
