namespace SyreRix.Forms.UIHelpers
{
    /// <summary>
    /// What the warning banners show besides the device's own state: kept by the App from the
    /// tracking and position messages.
    /// </summary>
    public static class WarningState
    {
        public static bool IsTracking { get; set; } = true;

        public static int PositionUpdateFailCount { get; set; }
    }
}
