/*
 * Holds one HTTP call as it is built: callers add query parameters, form fields and headers, and
 * GetFullUrl turns the parameter list into the query string.
 */
namespace Codec
{
	using System.Collections.Generic;
	using System.Net;
	
	/// <summary>
	/// One request for ServerSessionBase.Send. Parameters go into the query string, form fields
	/// into an x-www-form-urlencoded body; with no form fields, Body is sent as it is.
	/// </summary>
	public class ApiRequest
	{
		public string Url;
		public string Method = "GET";
		public string ContentType;
		public byte[] Body;
		/// <summary>
		/// Kept as a list, so a repeated name is sent once per call, in order; FormFields and
		/// Headers are dictionaries, where a repeated name replaces the earlier value.
		/// </summary>
		internal readonly List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>();
		internal readonly Dictionary<string, object> FormFields = new Dictionary<string, object>();
		internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
		
		public ApiRequest(string url)
		{
			this.Url = url;
		}
		
		public void AddParameter(string name, object value)
		{
			// A null value still sends the name, as "name=".
			this.Parameters.Add(new KeyValuePair<string, string>(name, value == null ? "" : value.ToString()));
		}
		
		public void SetParameter(string name, string value)
		{
			// Appends like AddParameter, so an earlier value under the same name stays.
			this.AddParameter(name, value);
		}
		
		public void AddFormField(string name, string value)
		{
			this.FormFields[name] = value;
		}
		
		public void SetHeader(string name, string value)
		{
			this.Headers[name] = value;
		}
		
		internal string GetFullUrl()
		{
			string url = this.Url;
			// If the URL already has a query, the first parameter joins with '&': "h/x?a=1" plus
			// ("b", "2 3") gives "h/x?a=1&b=2+3".
			char separator = url.Contains("?") ? '&' : '?';
			foreach (KeyValuePair<string, string> p in this.Parameters)
			{
				url += separator + WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value);
				separator = '&';
			}
			return url;
		}
	}
}
