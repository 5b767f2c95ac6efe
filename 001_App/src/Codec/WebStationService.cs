namespace Codec
{
    /// <summary>
    /// Service ids of the web station 2 commands; plan steps may name others by number.
    /// </summary>
    public enum WebStationService : ushort
    {
        GetInfo = 1,
        SendFirmware = 2,
        VerifyFirmware = 3,
        SoftReset = 4,
        ReadSyslog = 5
    }
}
