// Stand-in for the single-file simple-json library the program was built with: the two calls
// its callers make, with the parsing handed to the framework's JavaScriptSerializer.
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SimpleJson
{
    public static class SimpleJson
    {
        /// <summary>
        /// Objects come back as JsonObject, arrays as JsonArray, numbers as int, long or decimal.
        /// </summary>
        public static object DeserializeObject(string json)
        {
            return Wrap(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json));
        }

        public static string SerializeObject(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }

        private static object Wrap(object value)
        {
            IDictionary<string, object> dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                JsonObject obj = new JsonObject();
                foreach (KeyValuePair<string, object> member in dictionary)
                {
                    obj[member.Key] = Wrap(member.Value);
                }
                return obj;
            }
            IList list = value as IList;
            if (list != null)
            {
                JsonArray array = new JsonArray();
                foreach (object item in list)
                {
                    array.Add(Wrap(item));
                }
                return array;
            }
            return value;
        }
    }
}
