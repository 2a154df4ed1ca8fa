namespace SentinelTrigger
{
    // Presentation-independent timing policy for the unmistakable arming cue.
    internal static class ArmingSequence
    {
        /// <summary>
        /// Five one-second ticks, then the ready cue is shown for the remaining 600 ms.
        /// </summary>
        public const int ReadyMilliseconds = 5600;

        // Five explicit countdown ticks, followed by a distinct ready cue.
        public static string TextAt(long elapsedMilliseconds)
        {
            if (elapsedMilliseconds < 0)
            {
                elapsedMilliseconds = 0;
            }
            if (elapsedMilliseconds < 5000)
            {
                // Integer division: 0 to 999 ms shows "5" and 4000 to 4999 ms shows "1".
                return (5 - elapsedMilliseconds / 1000).ToString();
            }
            if (elapsedMilliseconds >= ReadyMilliseconds)
            {
                return null;
            }
            return "LOCKED";
        }
    }
}
