namespace Codec
{
    /// <summary>
    /// Service ids of the web station 2 commands; plan steps may name others by number.
    /// </summary>
    public enum S : ushort
    {
        A = 1,  // getInfo
        a = 2,  // sendFirmware
        b = 3,  // verifyFirmware
        C = 4,  // softReset
        c = 5   // readSyslog
    }
}
