namespace NordeVel.KeyApi
{
    /// <summary>
    /// The key script's state: Version is the active slot (0 for no script, else 1 or 2), Uptime
    /// the script version, Code the bytecode CRC and IsEnabled whether the script has a pass.
    /// </summary>
    public class VersionInfo
    {
        public int Version;
        public int Uptime;
        public byte[] Code;
        public bool IsEnabled;
    }
}
