using System;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// An error reported by the key script, with the key's error code.
    /// </summary>
    public class KeyScriptException : Exception
    {
        public int Code;

        public KeyScriptException(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
