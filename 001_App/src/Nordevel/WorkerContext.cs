namespace Nordevel
{
    using Codec;

    /// <summary>
    /// What device work sees of the worker that runs it: the window, the settings, the version
    /// and the queue of UI events.
    /// </summary>
    public interface WorkerContext : CancelChecker, SettingsFromUIFetcher
    {
        WorkerUpdateUI getWUI();

        /// <summary>
        /// The program version given to the worker at its start.
        /// </summary>
        string getNordeVelVersionString();

        /// <summary>
        /// The next UI event, waiting up to maxWaitms ms (-1: no limit, 0: no wait); null when
        /// none came.
        /// </summary>
        AppEvent CheckAppEvent(int maxWaitms);

        /// <summary>
        /// Acts on an event nobody waited for; may throw to cancel or stop the work.
        /// </summary>
        void HandleAppEvent(AppEvent e);

        /// <summary>
        /// Blocks until an event of the wanted category comes, handling any other meanwhile.
        /// </summary>
        AppEvent WaitForAppEvent(Category wantEvent);
    }
}
