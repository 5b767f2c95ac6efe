namespace App.Server.Faults
{
    /// <summary>
    /// The message the worker shows when its one-time start-up work fails.
    /// </summary>
    internal static class InitStatus
    {
        public static string FailureMessage;
    }
}
