/*
 * Checks AppSettings from loading to use. Parse feeds JSON written by older schemas through
 * DataContractJsonSerializer, and the tests read back the migrated schema-3 values. Validate is
 * probed one field at a time from a default instance. The rule setters, the ActionEvents masks and
 * CreateLockedProfile are checked against the event bits that must stay in step with each rule.
 * The expected bit sets after each change also pin down the defaults of a new instance, so
 * changing a default breaks several assertions at once.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class AppSettingsTests
    {
        /// <summary>
        /// Nothing is called after ReadObject, so every migrated value asserted below must already
        /// be in place when deserialization returns.
        /// </summary>
        private static AppSettings Parse(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
        }

        [Fact]
        public void MigrateGivesFilesBeforeSchema2MonitorRulesFromDisplayChange()
        {
            // No SchemaVersion: the oldest schema. Only DisplayChange is monitored, and its locked
            // rule is Shutdown while the locked USB arrival rule is the old LockWindows.
            AppSettings settings = Parse("{\"Events\":128,\"DisplayChangeResponse\":2," +
                "\"LockedDisplayChangeResponse\":1,\"LockedUsbArrivalResponse\":0}");

            Assert.Equal(3, settings.SchemaVersion);
            Assert.Null(settings.Validate());
            // The single DisplayChange bit is kept, and both monitor bits are added beside it.
            Assert.Equal(TriggerEvents.DisplayChange | TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected,
                         settings.Events);
            // Both monitor rules take the DisplayChange response from the JSON, which the test
            // expects to read as Restart.
            Assert.Equal(ResponseKind.Restart, settings.NormalRuleFor(TriggerEvents.MonitorConnected));
            Assert.Equal(ResponseKind.Restart, settings.NormalRuleFor(TriggerEvents.MonitorDisconnected));
            // Locking a locked session does nothing, so that rule becomes Ignore and its bit clears.
            Assert.Equal(TriggerEvents.UsbRemoval | TriggerEvents.DisplayChange |
                         TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected, settings.LockedEvents);
            Assert.Equal(ResponseKind.Ignore, settings.LockedUsbArrivalResponse);
            // LockedEvents was absent from the JSON, so the bits asserted above come from
            // migration and defaults. The locked monitor rules copy LockedDisplayChangeResponse,
            // expected here as Shutdown.
            Assert.Equal(ResponseKind.Shutdown, settings.LockedRuleFor(TriggerEvents.MonitorDisconnected));
        }

        [Fact]
        public void MigrateMapsSchema2LockedRulesOntoSchema3AndAlignsTheEventBits()
        {
            // Schema 2 input that carries its own locked rules. The test expects the locked
            // arrival value to come out as Restart, and the removal and resume values as Ignore.
            AppSettings settings = Parse("{\"SchemaVersion\":2,\"Events\":129,\"MouseMoveResponse\":4," +
                "\"DisplayChangeResponse\":1,\"LockedEvents\":88,\"LockedUsbArrivalResponse\":3," +
                "\"LockedUsbRemovalResponse\":5,\"LockedResumeResponse\":0}");

            Assert.Null(settings.Validate());
            // Schema 2 already has its own monitor rules, so DisplayChange lends them nothing, and
            // the enabled MouseMove bit set to Ignore is cleared.
            Assert.Equal(TriggerEvents.DisplayChange, settings.Events);
            // Only UsbArrival stays in LockedEvents, because it is the one locked rule that still
            // acts after the mapping; a bit whose rule becomes Ignore is dropped.
            Assert.Equal(TriggerEvents.UsbArrival, settings.LockedEvents);
            Assert.Equal(ResponseKind.Restart, settings.LockedUsbArrivalResponse);
            Assert.Equal(ResponseKind.Ignore, settings.LockedUsbRemovalResponse);
            Assert.Equal(ResponseKind.Ignore, settings.LockedResumeResponse);
        }

        /// <summary>
        /// The default instance must itself validate, so each case isolates the one field it
        /// changes. Validate returns null when valid and otherwise the message for the first
        /// invalid value.
        /// </summary>
        private static void AssertValidation(string expected, Action<AppSettings> change)
        {
            var settings = new AppSettings();
            change(settings);
            Assert.Equal(expected, settings.Validate());
        }

        [Fact]
        public void ValidateNamesTheFirstInvalidValueAndAcceptsTheBounds()
        {
            AssertValidation(null, s => { });
            // A live instance with an older SchemaVersion is reported as invalid, not migrated.
            AssertValidation("Settings were created by an unsupported application version.", s => s.SchemaVersion = 2);
            // A raw flag value outside the accepted set makes the whole event mask invalid.
            AssertValidation("Select valid events to monitor.", s => s.Events |= (TriggerEvents)32);
            AssertValidation("Select a valid response for Keyboard press.", s => s.KeyboardResponse = ResponseKind.Inherit);
            // MouseMove has no locked rule, so setting its bit in LockedEvents is invalid.
            AssertValidation("Select valid Windows locked rules.", s => s.LockedEvents |= TriggerEvents.MouseMove);
            // LockWindows is refused as a locked-session response, and SetLockedRule refuses it
            // further down too.
            AssertValidation("Select a valid locked-session response for Resumed from sleep.",
                             s => s.LockedResumeResponse = ResponseKind.LockWindows);
            // Both limits are inclusive: the bound itself passes and one step past it fails, at
            // each end.
            const string idle = "Inactivity timeout must be between 1 and 35791 minutes.";
            AssertValidation(idle, s => s.IdleTimeoutMinutes = 0);
            AssertValidation(idle, s => s.IdleTimeoutMinutes = 35792);
            AssertValidation(null, s => s.IdleTimeoutMinutes = 1);
            AssertValidation(null, s => s.IdleTimeoutMinutes = 35791);
            // These are the same 100 to 5000 bounds that QueuedHistoryWriter.Configure enforces.
            const string history = "History size must be between 100 and 5000 entries.";
            AssertValidation(history, s => s.HistoryLimit = 99);
            AssertValidation(history, s => s.HistoryLimit = 5001);
            AssertValidation(null, s => s.HistoryLimit = 100);
            AssertValidation(null, s => s.HistoryLimit = 5000);
        }

        [Fact]
        public void SettingARuleKeepsItsEventBitInStep()
        {
            var settings = new AppSettings();
            // A response that acts sets its event bit, and Ignore clears it. Starting from the
            // default mask, MouseMove is added and Keyboard removed, leaving MouseMove,
            // MouseButton, UsbArrival and UsbRemoval.
            settings.SetNormalRule(TriggerEvents.MouseMove, ResponseKind.Shutdown);
            settings.SetNormalRule(TriggerEvents.Keyboard, ResponseKind.Ignore);
            Assert.Equal(ResponseKind.Shutdown, settings.NormalRuleFor(TriggerEvents.MouseMove));
            Assert.Equal(TriggerEvents.MouseMove | TriggerEvents.MouseButton | TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval,
                         settings.Events);
            Assert.Throws<ArgumentException>(() => settings.SetNormalRule(TriggerEvents.MouseMove, ResponseKind.Inherit));

            settings.SetLockedRule(TriggerEvents.Resume, ResponseKind.Shutdown);
            // Inherit is stored as Ignore and clears the bit.
            settings.SetLockedRule(TriggerEvents.UsbArrival, ResponseKind.Inherit);
            Assert.Equal(ResponseKind.Shutdown, settings.LockedRuleFor(TriggerEvents.Resume));
            Assert.Equal(ResponseKind.Ignore, settings.LockedUsbArrivalResponse);
            // Resume joins the default locked bits and UsbArrival leaves them, because its Inherit
            // was stored as Ignore.
            Assert.Equal(TriggerEvents.UsbRemoval | TriggerEvents.Resume | TriggerEvents.DisplayChange |
                         TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected, settings.LockedEvents);
            // Keyboard has no locked rule, so any response for it is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => settings.SetLockedRule(TriggerEvents.Keyboard, ResponseKind.Restart));
            Assert.Throws<ArgumentException>(() => settings.SetLockedRule(TriggerEvents.Resume, ResponseKind.LockWindows));
        }

        [Fact]
        public void ActionEventsCountOnlyEnabledRulesThatAct()
        {
            var settings = new AppSettings();
            // Bits set behind the setters' back, with responses that do nothing.
            settings.Events |= TriggerEvents.MouseMove | TriggerEvents.Resume;
            // ActionEvents is not the raw mask: a set bit whose rule is Ignore or Inherit is left
            // out, so MouseMove and Resume are missing from the expected set.
            settings.MouseMoveResponse = ResponseKind.Ignore;
            settings.ResumeResponse = ResponseKind.Inherit;
            Assert.Equal(TriggerEvents.MouseButton | TriggerEvents.Keyboard | TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval,
                         settings.ActionEvents);

            // A locked rule that acts still does not count while its bit is clear.
            settings.LockedResumeResponse = ResponseKind.Shutdown;          // bit not set
            settings.LockedEvents |= TriggerEvents.PowerUnplugged;
            settings.LockedPowerUnpluggedResponse = ResponseKind.Inherit;
            // LockedRuleFor reports a stored Inherit as Ignore.
            Assert.Equal(ResponseKind.Ignore, settings.LockedRuleFor(TriggerEvents.PowerUnplugged));
            // The DisplayChange bit stays set, but its Ignore rule drops it from
            // LockedActionEvents while the two monitor bits remain.
            settings.LockedDisplayChangeResponse = ResponseKind.Ignore;
            Assert.Equal(TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval | TriggerEvents.MonitorConnected |
                         TriggerEvents.MonitorDisconnected, settings.LockedActionEvents);
        }

        [Fact]
        public void LockedProfileTurnsTheLockedRulesIntoNormalRules()
        {
            var settings = new AppSettings();
            settings.SetLockedRule(TriggerEvents.Resume, ResponseKind.Shutdown);
            settings.SetLockedRule(TriggerEvents.UsbRemoval, ResponseKind.Ignore);
            // The profile must validate and must act on exactly the events the source acts on
            // while locked.
            AppSettings profile = settings.CreateLockedProfile();

            Assert.Null(profile.Validate());
            Assert.Equal(settings.LockedActionEvents, profile.ActionEvents);
            foreach (TriggerEvents value in AppSettings.EventList)
            {
                // Each event with a locked rule carries that rule over as its normal rule,
                // including Resume's Shutdown and UsbRemoval's Ignore; every other event becomes
                // Ignore.
                ResponseKind expected = Array.IndexOf(AppSettings.LockedEventList, value) < 0
                    ? ResponseKind.Ignore : settings.LockedRuleFor(value);
                Assert.Equal(expected, profile.NormalRuleFor(value));
            }
            // The source keeps its own normal rules.
            Assert.Equal(ResponseKind.LockWindows, settings.NormalRuleFor(TriggerEvents.Keyboard));
        }
    }
}
