// Stand-in for simple-json's JsonArray, with the typed getter the program's callers use.
using System;
using System.Collections.Generic;

namespace SimpleJson
{
    public class JsonArray : List<object>
    {
        public int GetInt(int index)
        {
            return Convert.ToInt32(this[index]);
        }
    }
}
