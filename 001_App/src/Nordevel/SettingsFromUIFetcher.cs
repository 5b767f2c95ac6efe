namespace Nordevel
{
    /// <summary>
    /// Hands out the settings the user made in the window. Called from worker threads.
    /// </summary>
    public interface SettingsFromUIFetcher
    {
        /// <summary>
        /// A snapshot: later changes in the window do not alter the object returned.
        /// </summary>
        SettingsFromUI getSettingsFromUI();
    }
}
