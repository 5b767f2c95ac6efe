namespace Codec
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	
	/// <summary>
	/// The server's answer to a RequestDescriptor, relayed to the key as it came: status line,
	/// lower-case headers and body.
	/// </summary>
	internal class RawHttpResponse
	{
		public string URL;
		public int httpStatus;
		public string httpStatusText;
		public Dictionary<string, string> headers = new Dictionary<string, string>();
		public byte[] data;
		
		/// <summary>
		/// The message of an error reply: its body when that is plain text, else null.
		/// </summary>
		public string GetErrorMessage()
		{
			return this.IsContentType("text/plain") ? this.GetText() : null;
		}
		
		/// <summary>
		/// The body as text, or null when it is empty or not text.
		/// </summary>
		public string GetText()
		{
			if (this.data == null || this.data.Length == 0 || !(this.IsContentType("text/") || this.IsContentType("application/json")))
			{
				return null;
			}
			return Encoding.UTF8.GetString(this.data);
		}
		
		private bool IsContentType(string type)
		{
			string contentType;
			return this.headers.TryGetValue("content-type", out contentType) && contentType.StartsWith(type, StringComparison.OrdinalIgnoreCase);
		}
	}
}
