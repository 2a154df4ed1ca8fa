using System;

namespace SentinelTrigger
{
    // Reports the start of a screensaver, not its presence: GuardRouting.StartForScreensaver
    // takes Poll's answer as the rising edge, so a screensaver that stays on enables only once.
    internal sealed class ScreensaverWatcher
    {
        private readonly Func<bool> readRunning;
        // The first poll only learns the state: a screensaver already running when the watcher is
        // built (at start or after a save) was not seen to start.
        private bool wasRunning = true;

        public ScreensaverWatcher()
            : this(ReadRunning)
        {
        }

        internal ScreensaverWatcher(Func<bool> readRunning)
        {
            this.readRunning = readRunning;
        }

        internal bool Poll()
        {
            bool running = readRunning();
            bool started = running && !wasRunning;
            wasRunning = running;
            return started;
        }

        private static bool ReadRunning()
        {
            // A failed call reads as not running, so it can never count as a start.
            bool running;
            return NativeMethods.SystemParametersInfo(NativeMethods.SpiGetScreenSaverRunning, 0, out running, 0) && running;
        }
    }
}
