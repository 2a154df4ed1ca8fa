/*
 * Holds the per-user rule set as a data contract. Each trigger event has a normal response and an
 * enabled bit in Events, and each of the ten locked-session events also has a locked response and
 * a bit in LockedEvents. On deserialization, SetDefaults first resets every member, then Migrate
 * upgrades older schema versions and rewrites every rule through the setters so enabled bits and
 * stored responses agree. Callers read effective rules through NormalRuleFor and LockedRuleFor,
 * change them through SetNormalRule and SetLockedRule, and check the whole object with Validate,
 * which accepts only schema version 3.
 */
using System;
using System.Runtime.Serialization;

namespace SentinelTrigger
{
    [DataContract]
    internal sealed class AppSettings
    {
        /// <summary>
        /// Union of exactly the events listed in LockedEventList; Validate rejects any LockedEvents
        /// bit outside it and builds the allowed Events bits on top of it.
        /// </summary>
        public const TriggerEvents LockedEventMask =
            TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval |
            TriggerEvents.Resume | TriggerEvents.DisplayChange |
            TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected |
            TriggerEvents.PowerUnplugged | TriggerEvents.LidOpened |
            TriggerEvents.RemoteConnected | TriggerEvents.RemoteDisconnected;

        /// <summary>
        /// Same five flags as the LockedEvents field initializer below.
        /// </summary>
        public const TriggerEvents DefaultLockedEvents =
            TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval |
            TriggerEvents.DisplayChange | TriggerEvents.MonitorConnected |
            TriggerEvents.MonitorDisconnected;

        /// <summary>
        /// Field initializers apply only to objects built with new; the data contract serializer
        /// skips them, so SetDefaults supplies starting values for deserialized objects.
        /// </summary>
        [DataMember] public int SchemaVersion = 3;
        [DataMember] public bool RecordHistory = true;
        /// <summary>
        /// Validate accepts 100 to 5000 entries.
        /// </summary>
        [DataMember] public int HistoryLimit = 500;
        /// <summary>
        /// These normal-session responses have no initializer, while SetDefaults gives them
        /// LockWindows when a file omits them.
        /// </summary>
        [DataMember] public ResponseKind MonitorConnectedResponse, MonitorDisconnectedResponse;
        [DataMember] public ResponseKind PowerUnpluggedResponse, LidOpenedResponse;
        [DataMember] public ResponseKind RemoteConnectedResponse;
        [DataMember] public ResponseKind RemoteDisconnectedResponse;

        /// <summary>
        /// Locked-session responses; only Shutdown, Restart and Ignore pass IsLockedResponse, and
        /// SetLockedRule keeps each one in step with its LockedEvents bit.
        /// </summary>
        [DataMember]
        public ResponseKind LockedResumeResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedMonitorConnectedResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedMonitorDisconnectedResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedPowerUnpluggedResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedLidOpenedResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedRemoteConnectedResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedRemoteDisconnectedResponse = ResponseKind.Restart;

        /// <summary>
        /// Enabled bits for normal-session rules; a clear bit makes NormalRuleFor report Ignore
        /// whatever response is stored.
        /// </summary>
        [DataMember]
        public TriggerEvents Events =
            TriggerEvents.MouseButton | TriggerEvents.Keyboard |
            TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval;

        [DataMember]
        public ResponseKind MouseMoveResponse, MouseButtonResponse;
        /// <summary>
        /// Only the two USB fields in this declaration get an initializer; KeyboardResponse keeps
        /// the enum's default value on objects built with new.
        /// </summary>
        [DataMember]
        public ResponseKind KeyboardResponse, UsbArrivalResponse = ResponseKind.Restart, UsbRemovalResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind ResumeResponse, DisplayChangeResponse;
        [DataMember]
        public bool StartWithWindows = false;
        [DataMember]
        public bool CheckForUpdatesAtStartup = false;

        [DataMember]
        public bool ForceCloseApps = false;

        [DataMember]
        public bool RestartHeartbeat = true;

        [DataMember]
        public bool MonitorWhileLocked = false;
        [DataMember]
        public bool AutoEnableOnScreensaver = false;
        [DataMember]
        public bool AutoEnableOnIdle = false;
        /// <summary>
        /// Validate accepts 1 to 35791 minutes.
        /// </summary>
        [DataMember]
        public int IdleTimeoutMinutes = 10;
        [DataMember]
        public bool PauseIdleForFullscreen = true;
        [DataMember]
        public bool PauseIdleForDisplayRequired = true;

        /// <summary>
        /// Enabled bits for locked-session rules; LockedRuleFor treats a clear bit as Ignore.
        /// </summary>
        [DataMember]
        public TriggerEvents LockedEvents =
            TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval | TriggerEvents.DisplayChange |
            TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected;

        [DataMember]
        public ResponseKind LockedUsbArrivalResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedUsbRemovalResponse = ResponseKind.Restart;
        [DataMember]
        public ResponseKind LockedDisplayChangeResponse = ResponseKind.Restart;

        /// <summary>
        /// Runs before any member is read, so a member missing from the file keeps the value set
        /// here. SchemaVersion starts at 0, so a file without it is migrated as the oldest schema.
        /// LockedEvents here holds three flags; migration of a schema below 2 adds both monitor
        /// flags when DisplayChange is among them.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            SchemaVersion = 0;
            RecordHistory = true;
            HistoryLimit = 500;
            MonitorConnectedResponse = MonitorDisconnectedResponse =
                PowerUnpluggedResponse = LidOpenedResponse =
                RemoteConnectedResponse =
                RemoteDisconnectedResponse =
                ResponseKind.LockWindows;
            LockedResumeResponse = LockedMonitorConnectedResponse =
                LockedMonitorDisconnectedResponse = LockedPowerUnpluggedResponse =
                LockedLidOpenedResponse =
                LockedRemoteConnectedResponse =
                LockedRemoteDisconnectedResponse =
                ResponseKind.Restart;
            Events = TriggerEvents.MouseButton | TriggerEvents.Keyboard |
                     TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval;
            MouseMoveResponse = MouseButtonResponse = KeyboardResponse =
                ResumeResponse = DisplayChangeResponse =
                ResponseKind.LockWindows;
            UsbArrivalResponse = UsbRemovalResponse = ResponseKind.Restart;
            RestartHeartbeat = true;
            StartWithWindows = false;
            CheckForUpdatesAtStartup = false;
            ForceCloseApps = false;
            MonitorWhileLocked = AutoEnableOnScreensaver = AutoEnableOnIdle = false;
            IdleTimeoutMinutes = 10;
            PauseIdleForFullscreen = PauseIdleForDisplayRequired = true;
            LockedEvents = TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval |
                           TriggerEvents.DisplayChange;
            LockedUsbArrivalResponse = LockedUsbRemovalResponse =
                LockedDisplayChangeResponse = ResponseKind.Restart;
        }

        /// <summary>
        /// Runs after all members are read. Versions above 3 are returned untouched, so Validate
        /// later rejects them. Lower versions are upgraded, every rule is written back through the
        /// setters so each enabled bit matches its stored response, and SchemaVersion is then
        /// stamped 3.
        /// </summary>
        [OnDeserialized]
        private void Migrate(StreamingContext context)
        {
            if (SchemaVersion > 3) return;
            // For schema below 2, the monitor events take the DisplayChange response and enabled
            // state, in both the normal and the locked rule sets.
            if (SchemaVersion < 2)
            {
                MonitorConnectedResponse = MonitorDisconnectedResponse =
                    DisplayChangeResponse;
                if ((Events & TriggerEvents.DisplayChange) != 0)
                {
                    Events |= TriggerEvents.MonitorConnected |
                              TriggerEvents.MonitorDisconnected;
                }

                LockedMonitorConnectedResponse = LockedMonitorDisconnectedResponse =
                    LockedDisplayChangeResponse;
                if ((LockedEvents & TriggerEvents.DisplayChange) != 0)
                {
                    LockedEvents |= TriggerEvents.MonitorConnected |
                                    TriggerEvents.MonitorDisconnected;
                }

                // Locked LockWindows rules become Ignore, which SetLockedRule also records by
                // clearing the LockedEvents bit.
                foreach (TriggerEvents value in LockedEventList)
                {
                    if (LockedResponseFor(value) == ResponseKind.LockWindows)
                        SetLockedRule(value, ResponseKind.Ignore);
                }
            }

            // Example: with the Keyboard bit clear and KeyboardResponse Restart, NormalRuleFor
            // returns Ignore, so SetNormalRule stores Ignore and keeps the bit clear. A response
            // outside the normal range is left as it is for Validate to reject.
            foreach (TriggerEvents value in EventList)
            {
                ResponseKind response = NormalRuleFor(value);
                if (IsNormalResponse(response)) SetNormalRule(value, response);
            }

            // Same idea for locked rules: a clear LockedEvents bit yields Ignore. Below schema 3,
            // LockThenRestart becomes Restart, and Inherit or LockWindows become Ignore; values
            // still outside Shutdown, Restart and Ignore are left for Validate.
            foreach (TriggerEvents value in LockedEventList)
            {
                ResponseKind response = (LockedEvents & value) == 0
                    ? ResponseKind.Ignore : LockedResponseFor(value);
                if (SchemaVersion < 3)
                {
                    if (response == ResponseKind.LockThenRestart)
                        response = ResponseKind.Restart;
                    else if (response == ResponseKind.Inherit || response == ResponseKind.LockWindows)
                        response = ResponseKind.Ignore;
                }
                if (IsLockedResponse(response)) SetLockedRule(value, response);
            }
            SchemaVersion = 3;
        }

        /// <summary>
        /// Collects enabled events whose response is in the normal range and is not Ignore; a set
        /// bit with an out-of-range response is left out.
        /// </summary>
        public TriggerEvents ActionEvents
        {
            get
            {
                TriggerEvents matches = TriggerEvents.None;
                foreach (TriggerEvents value in EventList)
                {
                    if ((Events & value) != 0 && IsNormalResponse(ResponseFor(value)) &&
                        ResponseFor(value) != ResponseKind.Ignore)
                        matches |= value;
                }
                return matches;
            }
        }

        /// <summary>
        /// Collects locked events whose effective rule, after the enabled bit and Inherit are
        /// applied, is Shutdown or Restart.
        /// </summary>
        public TriggerEvents LockedActionEvents
        {
            get
            {
                TriggerEvents matches = TriggerEvents.None;
                foreach (TriggerEvents value in LockedEventList)
                {
                    if (LockedRuleFor(value) == ResponseKind.Shutdown ||
                        LockedRuleFor(value) == ResponseKind.Restart)
                        matches |= value;
                }
                return matches;
            }
        }

        public bool HasManualEvents { get { return ActionEvents != TriggerEvents.None; } }
        public bool HasLockedActions { get { return LockedActionEvents != TriggerEvents.None; } }

        /// <summary>
        /// The ten events that have locked-session rules, in the order migration and Validate visit
        /// them; SetLockedRule rejects any value not in this array.
        /// </summary>
        public static readonly TriggerEvents[] LockedEventList = new TriggerEvents[]
        {
            TriggerEvents.UsbArrival, TriggerEvents.UsbRemoval,
            TriggerEvents.Resume, TriggerEvents.DisplayChange,
            TriggerEvents.MonitorConnected, TriggerEvents.MonitorDisconnected,
            TriggerEvents.PowerUnplugged, TriggerEvents.LidOpened,
            TriggerEvents.RemoteConnected, TriggerEvents.RemoteDisconnected
        };

        /// <summary>
        /// All thirteen events with normal rules, the last ten being the locked-session events;
        /// Validate reports the first bad response in this order.
        /// </summary>
        public static readonly TriggerEvents[] EventList = new TriggerEvents[]
        {
            TriggerEvents.MouseMove, TriggerEvents.MouseButton, TriggerEvents.Keyboard,
            TriggerEvents.UsbArrival, TriggerEvents.UsbRemoval,
            TriggerEvents.Resume, TriggerEvents.DisplayChange,
            TriggerEvents.MonitorConnected, TriggerEvents.MonitorDisconnected,
            TriggerEvents.PowerUnplugged, TriggerEvents.LidOpened,
            TriggerEvents.RemoteConnected, TriggerEvents.RemoteDisconnected
        };

        /// <summary>
        /// Compares underlying enum numbers, so every value declared between LockWindows and Ignore
        /// passes; reordering ResponseKind changes what counts as normal.
        /// </summary>
        public static bool IsNormalResponse(ResponseKind value)
        {
            return value >= ResponseKind.LockWindows && value <= ResponseKind.Ignore;
        }

        /// <summary>
        /// Inherit is not accepted here; SetLockedRule turns it into Ignore before this check.
        /// </summary>
        public static bool IsLockedResponse(ResponseKind value)
        {
            return value == ResponseKind.Shutdown || value == ResponseKind.Restart ||
                value == ResponseKind.Ignore;
        }

        /// <summary>
        /// ResponseFor runs first, so an unknown event throws even when its bit is clear.
        /// </summary>
        public ResponseKind NormalRuleFor(TriggerEvents value)
        {
            ResponseKind response = ResponseFor(value);
            return (Events & value) == 0 ? ResponseKind.Ignore : response;
        }

        /// <summary>
        /// Throws before changing anything if the response is out of range, and SetResponse throws
        /// for an unknown event before Events changes. Example: setting Keyboard to Ignore clears
        /// the Keyboard bit; any other response sets it.
        /// </summary>
        public void SetNormalRule(TriggerEvents value, ResponseKind response)
        {
            if (!IsNormalResponse(response)) throw new ArgumentException("Not a normal response.");
            SetResponse(value, response);
            if (response == ResponseKind.Ignore) Events &= ~value;
            else Events |= value;
        }

        /// <summary>
        /// Returns Ignore when the bit is clear or the stored response is Inherit; otherwise it
        /// returns the stored response, which may still be invalid if Validate has not run.
        /// </summary>
        public ResponseKind LockedRuleFor(TriggerEvents value)
        {
            ResponseKind response = LockedResponseFor(value);
            return (LockedEvents & value) == 0 || response == ResponseKind.Inherit
                ? ResponseKind.Ignore : response;
        }

        /// <summary>
        /// Checks the event, then maps Inherit to Ignore, then checks the response, so a rejected
        /// call leaves the object unchanged. The switch needs no default because the first check
        /// lets only listed events through.
        /// </summary>
        public void SetLockedRule(TriggerEvents value, ResponseKind response)
        {
            if (Array.IndexOf(LockedEventList, value) < 0)
                throw new ArgumentException("Not a locked-session event.");
            if (response == ResponseKind.Inherit) response = ResponseKind.Ignore;
            if (!IsLockedResponse(response))
                throw new ArgumentException("Not a locked-session response.");
            // Ignore clears the enabled bit and any other accepted response sets it, so
            // LockedRuleFor reads the response back afterwards.
            if (response == ResponseKind.Ignore) LockedEvents &= ~value;
            else LockedEvents |= value;

            switch (value)
            {
                case TriggerEvents.UsbArrival: LockedUsbArrivalResponse = response; break;
                case TriggerEvents.UsbRemoval: LockedUsbRemovalResponse = response; break;
                case TriggerEvents.Resume: LockedResumeResponse = response; break;
                case TriggerEvents.DisplayChange: LockedDisplayChangeResponse = response; break;
                case TriggerEvents.MonitorConnected:
                    LockedMonitorConnectedResponse = response; break;
                case TriggerEvents.MonitorDisconnected:
                    LockedMonitorDisconnectedResponse = response; break;
                case TriggerEvents.PowerUnplugged:
                    LockedPowerUnpluggedResponse = response; break;
                case TriggerEvents.LidOpened: LockedLidOpenedResponse = response; break;
                case TriggerEvents.RemoteConnected: LockedRemoteConnectedResponse = response; break;
                case TriggerEvents.RemoteDisconnected: LockedRemoteDisconnectedResponse = response; break;
            }
        }

        /// <summary>
        /// Writes the raw response with no range check and leaves Events alone; SetNormalRule is
        /// the path that also updates the enabled bit.
        /// </summary>
        public void SetResponse(TriggerEvents value, ResponseKind response)
        {
            switch (value)
            {
                case TriggerEvents.MouseMove: MouseMoveResponse = response; break;
                case TriggerEvents.MouseButton: MouseButtonResponse = response; break;
                case TriggerEvents.Keyboard: KeyboardResponse = response; break;
                case TriggerEvents.UsbArrival: UsbArrivalResponse = response; break;
                case TriggerEvents.UsbRemoval: UsbRemovalResponse = response; break;
                case TriggerEvents.Resume: ResumeResponse = response; break;
                case TriggerEvents.DisplayChange: DisplayChangeResponse = response; break;
                case TriggerEvents.MonitorConnected:
                    MonitorConnectedResponse = response; break;
                case TriggerEvents.MonitorDisconnected:
                    MonitorDisconnectedResponse = response; break;
                case TriggerEvents.PowerUnplugged:
                    PowerUnpluggedResponse = response; break;
                case TriggerEvents.LidOpened: LidOpenedResponse = response; break;
                case TriggerEvents.RemoteConnected: RemoteConnectedResponse = response; break;
                case TriggerEvents.RemoteDisconnected: RemoteDisconnectedResponse = response; break;
                default: throw new ArgumentException("Unknown event.");
            }
        }

        /// <summary>
        /// Every field is a bool, int or enum, so the member-wise copy shares no state with the
        /// original.
        /// </summary>
        public AppSettings Clone() { return (AppSettings)MemberwiseClone(); }

        /// <summary>
        /// Returns null when valid, or the message of the first failed check. Checks run in this
        /// order: schema version, Events bits, normal responses, LockedEvents bits, locked
        /// responses, idle timeout, history size.
        /// </summary>
        public string Validate()
        {
            if (SchemaVersion != 3)
                return "Settings were created by an unsupported application version.";
            // The allowed Events bits are the locked-event mask plus the mouse and keyboard
            // events, which together are the thirteen events in EventList.
            if ((Events & ~(AppSettings.LockedEventMask | TriggerEvents.MouseMove |
                            TriggerEvents.MouseButton | TriggerEvents.Keyboard)) != 0)
                return "Select valid events to monitor.";
            foreach (TriggerEvents value in EventList)
            {
                // Stored responses are checked even for disabled events, so a disabled rule with
                // an out-of-range value still fails.
                if (!IsNormalResponse(ResponseFor(value)))
                    return "Select a valid response for " + Labels.Event(value) + ".";
            }

            if ((LockedEvents & ~AppSettings.LockedEventMask) != 0)
                return "Select valid Windows locked rules.";
            foreach (TriggerEvents value in LockedEventList)
            {
                // Inherit fails here, even though LockedRuleFor would read it as Ignore.
                if (!IsLockedResponse(LockedResponseFor(value)))
                    return "Select a valid locked-session response for " + Labels.Event(value) + ".";
            }

            if (IdleTimeoutMinutes < 1 || IdleTimeoutMinutes > 35791)
                return "Inactivity timeout must be between 1 and 35791 minutes.";
            if (HistoryLimit < 100 || HistoryLimit > 5000)
                return "History size must be between 100 and 5000 entries.";
            return null;
        }

        /// <summary>
        /// Returns the raw stored locked response, ignoring LockedEvents; throws for events outside
        /// LockedEventList.
        /// </summary>
        public ResponseKind LockedResponseFor(TriggerEvents value)
        {
            switch (value)
            {
                case TriggerEvents.UsbArrival: return LockedUsbArrivalResponse;
                case TriggerEvents.UsbRemoval: return LockedUsbRemovalResponse;
                case TriggerEvents.DisplayChange: return LockedDisplayChangeResponse;
                case TriggerEvents.Resume: return LockedResumeResponse;
                case TriggerEvents.MonitorConnected:
                    return LockedMonitorConnectedResponse;
                case TriggerEvents.MonitorDisconnected:
                    return LockedMonitorDisconnectedResponse;
                case TriggerEvents.PowerUnplugged:
                    return LockedPowerUnpluggedResponse;
                case TriggerEvents.LidOpened: return LockedLidOpenedResponse;
                case TriggerEvents.RemoteConnected: return LockedRemoteConnectedResponse;
                case TriggerEvents.RemoteDisconnected: return LockedRemoteDisconnectedResponse;
                default: throw new ArgumentException("Not a locked-session event.");
            }
        }

        /// <summary>
        /// Builds a copy with every normal rule set to Ignore, then sets each locked event's normal
        /// rule to this object's effective locked rule. SetNormalRule throws if such a rule fails
        /// IsNormalResponse, and this object itself is never changed.
        /// </summary>
        public AppSettings CreateLockedProfile()
        {
            AppSettings profile = Clone();
            profile.Events = TriggerEvents.None;
            foreach (TriggerEvents value in EventList)
                profile.SetNormalRule(value, ResponseKind.Ignore);
            foreach (TriggerEvents value in LockedEventList)
                profile.SetNormalRule(value, LockedRuleFor(value));
            return profile;
        }

        /// <summary>
        /// Returns the raw stored normal response, ignoring the Events bit; throws for any value
        /// that is not a single listed event, including combined flags.
        /// </summary>
        public ResponseKind ResponseFor(TriggerEvents value)
        {
            switch (value)
            {
                case TriggerEvents.MouseMove: return MouseMoveResponse;
                case TriggerEvents.MouseButton: return MouseButtonResponse;
                case TriggerEvents.Keyboard: return KeyboardResponse;
                case TriggerEvents.UsbArrival: return UsbArrivalResponse;
                case TriggerEvents.UsbRemoval: return UsbRemovalResponse;
                case TriggerEvents.Resume: return ResumeResponse;
                case TriggerEvents.DisplayChange: return DisplayChangeResponse;
                case TriggerEvents.MonitorConnected:
                    return MonitorConnectedResponse;
                case TriggerEvents.MonitorDisconnected:
                    return MonitorDisconnectedResponse;
                case TriggerEvents.PowerUnplugged:
                    return PowerUnpluggedResponse;
                case TriggerEvents.LidOpened: return LidOpenedResponse;
                case TriggerEvents.RemoteConnected: return RemoteConnectedResponse;
                case TriggerEvents.RemoteDisconnected: return RemoteDisconnectedResponse;
                default: throw new ArgumentException("Unknown event.");
            }
        }

    }

}
