using System;

namespace App.Credentials
{
    /// <summary>
    /// A HID failure whose message is shown to the user as it is.
    /// </summary>
    public class HidApiException : Exception
    {
        public HidApiException(string message) : base(message)
        {
        }
    }
}
