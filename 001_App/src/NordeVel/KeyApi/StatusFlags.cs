namespace NordeVel.KeyApi
{
    /// <summary>
    /// Result of a pass-through run; IsSet means the server told the key it is disabled.
    /// </summary>
    public class StatusFlags
    {
        public bool IsSet;
    }
}
