/*
 * Checks NativeMonitor in two ways. One test runs a real monitor window on the test thread, feeds
 * it events through NativeMethods and pumps messages until they reach the callbacks. The others
 * call its static parsers on unmanaged buffers built by hand, so offsets, sizes and flag values
 * are tested without real sessions or power broadcasts. The last test checks that SystemActions
 * refuses both of its actions. Each unmanaged buffer is freed in a finally block, so a failed
 * assertion does not leak it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class NativeMonitorTests
    {
        // The monitor's window takes its messages on this thread, so the test pumps it until
        // the condition holds or two seconds pass.
        private static void PumpUntil(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The condition is checked before any pumping, and the loop simply ends on timeout.
            // Each caller asserts afterwards, so a missed event shows up as a failed assertion
            // rather than a hung test.
            while (!condition() && clock.ElapsedMilliseconds < 2000)
            {
                // Dispatches the queued messages to the monitor's window; the short sleep keeps
                // the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void ArmedKeyUsbDeviceAndLockReachTheCallbacks()
        {
            List<TriggerEvents> triggers = new List<TriggerEvents>();
            int locks = 0;
            string failure = null;
            // The callbacks record triggers in order, count locks and capture failure text, while
            // the third does nothing. The captured text becomes the message of the IsHealthy
            // assertion, so a failed Start reports its reason.
            NativeMonitor monitor = new NativeMonitor(triggers.Add, () => locks++, () => { }, text => failure = text);
            try
            {
                monitor.Start(TriggerEvents.Keyboard | TriggerEvents.UsbArrival);
                Assert.True(monitor.IsHealthy, failure);
                monitor.SetMode(MonitorMode.Armed);
                NativeMethods.ApplyStandInEvent("key A");
                PumpUntil(() => triggers.Count == 1);
                Assert.Equal(new[] { TriggerEvents.Keyboard }, triggers.ToArray());

                // Armed is set again before the second event, so this check does not depend on the
                // mode surviving the first trigger.
                monitor.SetMode(MonitorMode.Armed);
                NativeMethods.ApplyStandInEvent("usb arrival");
                PumpUntil(() => triggers.Count == 2);
                Assert.Equal(new[] { TriggerEvents.Keyboard, TriggerEvents.UsbArrival }, triggers.ToArray());

                // The lock needs no arming: it reaches the lock callback and also sets
                // SessionIsLocked.
                NativeMethods.ApplyStandInEvent("lock");
                PumpUntil(() => locks == 1);
                Assert.Equal(1, locks);
                Assert.True(monitor.SessionIsLocked);
                Assert.Null(failure);
            }
            finally
            {
                // The unlock is sent in finally, so the session state is reset even when an
                // assertion fails, and only then is the window disposed.
                NativeMethods.ApplyStandInEvent("unlock");
                monitor.Dispose();
            }
        }

        /// <summary>
        /// Only a level 1 record for the requested session 7 is readable, and then its flags
        /// decide: 0 means locked and 1 unlocked. A wrong level, another session or flags of -1 all
        /// make the call return false, with result false.
        /// </summary>
        [Theory]
        [InlineData(1, 7, 0, true, true)]
        [InlineData(1, 7, 1, true, false)]
        // The unknown state (WTS_SESSIONSTATE_UNKNOWN) is unreadable, not unlocked.
        [InlineData(1, 7, -1, false, false)]
        [InlineData(2, 7, 0, false, false)]
        [InlineData(1, 8, 0, false, false)]
        public void SessionLockIsReadOnlyFromAMatchingLevelOneRecord(int level, int session, int flags, bool readable, bool locked)
        {
            NativeMethods.WtsInfoEx info = new NativeMethods.WtsInfoEx { Level = level };
            info.Data.SessionId = session;
            info.Data.SessionFlags = flags;
            // The buffer is exactly the structure's size, so the size check always passes here and
            // only the level, session and flags decide.
            int size = Marshal.SizeOf(typeof(NativeMethods.WtsInfoEx));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(info, buffer, false);
                bool result;
                Assert.Equal(readable, NativeMonitor.TryParseSessionLock(buffer, (uint)size, 7, out result));
                Assert.Equal(locked, result);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void SessionLockNeedsABufferThatReachesTheFlags()
        {
            bool locked;
            // A null pointer is refused even though the stated size is ample.
            Assert.False(NativeMonitor.TryParseSessionLock(IntPtr.Zero, 1000, 7, out locked));
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.WtsInfoEx)));
            try
            {
                // Level 1, session 7, flags 0 (locked) at offset 16; twenty bytes stop short of them.
                Marshal.WriteInt32(buffer, 0, 1);
                Marshal.WriteInt32(buffer, 8, 7);
                Marshal.WriteInt32(buffer, 16, 0);
                // The flags field spans bytes 16 to 19, so 16 + 4 = 20 is the smallest accepted
                // size and 19 is refused.
                Assert.False(NativeMonitor.TryParseSessionLock(buffer, 19, 7, out locked));
                Assert.True(NativeMonitor.TryParseSessionLock(buffer, 20, 7, out locked));
                Assert.True(locked);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void PowerSettingIsReadOnlyWithAFourByteValue()
        {
            Guid setting = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
            // The layout is a 16-byte Guid at offset 0, a data length at 16 and a 4-byte value at
            // 20, which is 24 bytes in all.
            IntPtr buffer = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.StructureToPtr(setting, buffer, false);
                Marshal.WriteInt32(buffer, 16, 4);
                Marshal.WriteInt32(buffer, 20, 1);
                Guid read;
                uint value;
                Assert.True(NativeMonitor.TryReadPowerSetting(buffer, out read, out value));
                Assert.Equal(setting, read);
                Assert.Equal(1u, value);

                Marshal.WriteInt32(buffer, 16, 1);
                // With a stated length of 1 the read fails and value is reset to 0, even though
                // the bytes at offset 20 still hold 1.
                Assert.False(NativeMonitor.TryReadPowerSetting(buffer, out read, out value));
                Assert.Equal(0u, value);
                Assert.False(NativeMonitor.TryReadPowerSetting(IntPtr.Zero, out read, out value));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [Theory]
        [InlineData(0x0200, false)] // WM_MOUSEMOVE
        [InlineData(0x0201, true)]  // WM_LBUTTONDOWN
        [InlineData(0x0202, true)]  // WM_LBUTTONUP: releases are swallowed too
        [InlineData(0x020E, true)]  // WM_MOUSEHWHEEL
        [InlineData(0x020F, false)]
        public void MouseButtonMessagesSpanButtonDownToHorizontalWheel(int message, bool button)
        {
            // Messages from 0x0201 through 0x020E, both ends included, count as button messages;
            // 0x0200 just below and 0x020F just above do not.
            Assert.Equal(button, NativeMonitor.IsMouseButtonMessage(message));
        }

        [Fact]
        public void SystemActionsRefuseWithoutALicence()
        {
            bool prepared = false;
            // With null as the second argument, Lock and Power each fail with a non-empty error,
            // and the first callback never runs.
            SystemActions actions = new SystemActions(() => prepared = true, null);
            string error;
            Assert.False(actions.Lock(out error));
            Assert.False(String.IsNullOrEmpty(error));
            Assert.False(actions.Power(true, true, out error));
            Assert.False(String.IsNullOrEmpty(error));
            Assert.False(prepared);
        }
    }
}
