/*
 * Exception types thrown by the codec and device layers; each constructor only passes its message
 * to the base class, and AbortException carries none.
 */
using System;

namespace Codec
{
    internal class AbortException : Exception
    {
        public AbortException()
        {
        }
    }

    internal class StateException : Exception
    {
        public StateException(string message) : base(message)
        {
        }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }
    }
}

namespace NordeVel.KeyApi
{
    public partial class NativeMethods : Codec.DeviceException
    {
        public NativeMethods(string message) : base(message)
        {
        }
    }
}
