/*
 * Maps event flags and response kinds to the text shown in the UI and in Validate messages; both
 * lookups fall back to a fixed string instead of throwing.
 */
namespace SentinelTrigger
{
    // Plain-language strings shared by the UI.
    internal static class Labels
    {
        /// <summary>
        /// A combined flag or any value not listed gets the generic text, unlike ResponseFor, which
        /// throws for such values.
        /// </summary>
        public static string Event(TriggerEvents value)
        {
            switch (value)
            {
                case TriggerEvents.MouseMove: return "Mouse movement";
                case TriggerEvents.MouseButton: return "Mouse click or wheel";
                case TriggerEvents.Keyboard: return "Keyboard press";
                case TriggerEvents.UsbArrival: return "USB device connected";
                case TriggerEvents.UsbRemoval: return "USB device removed";
                case TriggerEvents.Resume: return "Resumed from sleep";
                case TriggerEvents.DisplayChange: return "Resolution / layout changed";
                case TriggerEvents.MonitorConnected: return "Monitor connected";
                case TriggerEvents.MonitorDisconnected: return "Monitor disconnected";
                case TriggerEvents.PowerUnplugged: return "Laptop power unplugged";
                case TriggerEvents.LidOpened: return "Laptop lid opened";
                case TriggerEvents.RemoteConnected: return "Remote Desktop connected";
                case TriggerEvents.RemoteDisconnected: return "Remote Desktop disconnected";
                default: return "Monitored event";
            }
        }

        /// <summary>
        /// Ignore and Inherit read the same, matching how LockedRuleFor treats Inherit as Ignore;
        /// LockWindows and any unlisted value fall through to the default text.
        /// </summary>
        public static string Response(ResponseKind value)
        {
            switch (value)
            {
                case ResponseKind.Shutdown: return "Shut down";
                case ResponseKind.Restart: return "Restart";
                case ResponseKind.LockThenRestart:
                    return "Lock Windows, then restart";
                case ResponseKind.Ignore: return "Do nothing";
                case ResponseKind.Inherit: return "Do nothing";
                default: return "Lock Windows";
            }
        }
    }
}
