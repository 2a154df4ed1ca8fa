using System;
using System.Runtime.InteropServices;

namespace SentinelTrigger
{
    // Measures inactivity for the idle auto-enable. Idle time runs from the later of the last user
    // input and the last restart of the interval, all in tick counts, whose unsigned differences
    // stay right across their 49-day wrap.
    internal sealed class IdleWatcher
    {
        private readonly Func<uint> tickCount;
        private readonly Func<uint?> lastInput;
        private readonly Func<bool> fullscreen;
        private readonly Func<bool> displayRequired;
        private uint intervalStart;

        public IdleWatcher()
            : this(NativeMethods.GetTickCount, ReadLastInput, ReadFullscreen, ReadDisplayRequired)
        {
        }

        // lastInput answers null when Windows could not tell.
        internal IdleWatcher(Func<uint> tickCount, Func<uint?> lastInput, Func<bool> fullscreen, Func<bool> displayRequired)
        {
            this.tickCount = tickCount;
            this.lastInput = lastInput;
            this.fullscreen = fullscreen;
            this.displayRequired = displayRequired;
            intervalStart = tickCount();
        }

        internal bool Poll(int minutes, bool pauseForFullscreen, bool pauseForDisplayRequired, bool safe)
        {
            uint now = tickCount();
            // Time that was not safe to act on never counts toward the timeout.
            if (!safe)
            {
                intervalStart = now;
                return false;
            }
            // A pause holds the enable back without restarting the interval, so enabling may
            // follow as soon as the pause ends.
            if ((pauseForFullscreen && fullscreen()) || (pauseForDisplayRequired && displayRequired()))
                return false;
            uint? input = lastInput();
            // An input time Windows could not read is taken as input now.
            uint idle = input.HasValue ? Math.Min(now - input.Value, now - intervalStart) : 0;
            if (idle < (uint)minutes * 60000u) return false;
            intervalStart = now;
            return true;
        }

        internal void RequireFreshInterval()
        {
            intervalStart = tickCount();
        }

        // The interval start is all the watcher remembers, so a fresh interval forgets the rest.
        internal void Reset()
        {
            RequireFreshInterval();
        }

        private static uint? ReadLastInput()
        {
            NativeMethods.LastInputInfo info = new NativeMethods.LastInputInfo();
            info.Size = (uint)Marshal.SizeOf(typeof(NativeMethods.LastInputInfo));
            if (!NativeMethods.GetLastInputInfo(ref info)) return null;
            return info.Time;
        }

        private static bool ReadFullscreen()
        {
            // Busy, a Direct3D fullscreen program and presentation mode all mean someone is
            // watching the screen without touching the input.
            int state;
            if (NativeMethods.SHQueryUserNotificationState(out state) != 0) return false;
            return state == NativeMethods.QunsBusy ||
                state == NativeMethods.QunsRunningD3DFullScreen ||
                state == NativeMethods.QunsPresentationMode;
        }

        private static bool ReadDisplayRequired()
        {
            // A program that asks to keep the display on (a video player, for one) pauses idle.
            uint state;
            if (NativeMethods.CallNtPowerInformation(NativeMethods.SystemExecutionState, IntPtr.Zero, 0, out state, sizeof(uint)) != 0)
                return false;
            return (state & NativeMethods.EsDisplayRequired) != 0;
        }
    }
}
