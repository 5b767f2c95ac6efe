namespace Codec
{
    /// <summary>
    /// Waits for the user's answer to a prompt, of the category asked for, while the device in use
    /// is kept serviced.
    /// </summary>
    public interface IEventWaiter
    {
        AppEvent WaitFor(Category category);
    }
}
