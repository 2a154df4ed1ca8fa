namespace SentinelTrigger
{
    internal static class ProductBrand
    {
        // The product name that window, tray and message-box titles carry, and the name of the
        // Start with Windows entry.
        public const string Title = "DeskLatch";
    }
}
