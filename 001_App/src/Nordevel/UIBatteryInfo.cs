namespace Nordevel
{
    /// <summary>
    /// The battery of the device in the footer.
    /// </summary>
    public class UIBatteryInfo
    {
        public int percent;
        public string tooltipMessage;
    }
}
