namespace Codec
{
    /// <summary>
    /// Service ids of the web station 2 commands; plan steps may name others by number.
    /// </summary>
    public enum S : ushort
    {
        A = 1,
        a = 2,
        b = 3,
        C = 4,
        c = 5
    }
}
