namespace NordeVel.KeyApi
{
    /// <summary>
    /// Result of a pass-through run.
    /// </summary>
    public class StatusFlags
    {
        public bool IsDisabled;
    }
}
