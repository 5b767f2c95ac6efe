namespace Nordevel
{
    /// <summary>
    /// Lets long device work give a UI event, such as the user's cancel, the chance to stop it.
    /// </summary>
    public interface CancelChecker
    {
        /// <summary>
        /// Waits up to msToInsertWait ms for a UI event and acts on it; throws when the event
        /// cancels or stops the work.
        /// </summary>
        void CheckCancel(int msToInsertWait = 0);
    }
}
