namespace App.Credentials
{
    /// <summary>
    /// Waits up to waitMs for a user event and throws when the work is to stop; 0 only checks.
    /// </summary>
    public delegate void CancelCallback(int waitMs);

    public delegate void ProgressCallback(int done, int total);

    /// <summary>
    /// Returns null when the reply answers the request, else the reason it does not.
    /// </summary>
    public delegate string ResponseValidator(Packet request, Packet response);

    /// <summary>
    /// Returns the device status text a reply carries, or null.
    /// </summary>
    public delegate string MessageFormatter(Packet packet);

    public delegate bool RetryPredicate(string error);

    public delegate bool MessagePredicate(Packet packet);

    public delegate void EventNotifier(Packet packet);
}
