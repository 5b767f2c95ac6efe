// Stand-in for simple-json's JsonObject, with the typed getters the program's callers use.
using System;
using System.Collections.Generic;

namespace SimpleJson
{
    public class JsonObject : Dictionary<string, object>
    {
        /// <summary>
        /// A missing member gives dflt, or throws when it is required.
        /// </summary>
        public int GetInt(string key, bool required, int dflt)
        {
            return this.Has(key, required) ? Convert.ToInt32(this[key]) : dflt;
        }

        public uint GetUint(string key, bool required)
        {
            return this.Has(key, required) ? Convert.ToUInt32(this[key]) : 0u;
        }

        public string GetString(string key, bool required)
        {
            return this.Has(key, required) ? (string)this[key] : null;
        }

        /// <summary>
        /// The bytes of a base64 member, or null when it is missing.
        /// </summary>
        public byte[] GetBase64(string key)
        {
            return this.Has(key, false) ? Convert.FromBase64String((string)this[key]) : null;
        }

        private bool Has(string key, bool required)
        {
            if (this.ContainsKey(key) && this[key] != null)
            {
                return true;
            }
            if (required)
            {
                throw new KeyNotFoundException("missing JSON member " + key);
            }
            return false;
        }
    }
}
