namespace NordeVel.KeyApi
{
    /// <summary>
    /// The key script's state: Slot is the active slot (0 for no script, else 1 or 2) and Crc the
    /// bytecode CRC.
    /// </summary>
    public class VersionInfo
    {
        public int Slot;
        public int ScriptVersion;
        public byte[] Crc;
        public bool HasPass;
    }
}
