namespace Codec
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;
	
	internal static class FormEncoder
	{
		/// <summary>
		/// The boundary ServerClient names in its multipart Content-Type.
		/// </summary>
		private const string Boundary = "3vRpsD6Ax8OfXyhXMllt2";
		
		/// <summary>
		/// multipart/form-data body. Binary values are sent as file parts named fileName; a null
		/// value is sent as an empty field.
		/// </summary>
		public static byte[] EncodeMultipart(Dictionary<string, object> parameters, string fileName)
		{
			MemoryStream body = new MemoryStream();
			foreach (KeyValuePair<string, object> p in parameters)
			{
				byte[] binary = p.Value as byte[];
				string head = "--" + Boundary + "\r\nContent-Disposition: form-data; name=\"" + p.Key + "\"";
				if (binary != null)
				{
					head += "; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream";
				}
				else
				{
					binary = Encoding.UTF8.GetBytes(p.Value == null ? "" : p.Value.ToString());
				}
				Write(body, head + "\r\n\r\n");
				body.Write(binary, 0, binary.Length);
				Write(body, "\r\n");
			}
			Write(body, "--" + Boundary + "--\r\n");
			return body.ToArray();
		}
		
		/// <summary>
		/// application/x-www-form-urlencoded body (UTF-8); a null value is sent empty.
		/// </summary>
		public static byte[] EncodeFormUrlEncoded(Dictionary<string, object> parameters)
		{
			StringBuilder body = new StringBuilder();
			foreach (KeyValuePair<string, object> p in parameters)
			{
				if (body.Length > 0)
				{
					body.Append('&');
				}
				body.Append(WebUtility.UrlEncode(p.Key)).Append('=').Append(WebUtility.UrlEncode(p.Value == null ? "" : p.Value.ToString()));
			}
			return Encoding.UTF8.GetBytes(body.ToString());
		}
		
		/// <summary>
		/// The realm of a 407 reply's Proxy-Authenticate header, or null.
		/// </summary>
		public static string GetProxyRealm(HttpWebResponse response)
		{
			string header = response.Headers["Proxy-Authenticate"];
			if (header == null)
			{
				return null;
			}
			Match m = Regex.Match(header, "realm=\"([^\"]*)\"", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : null;
		}
		
		/// <summary>
		/// A SecurityProtocolType name or number ("Tls12", "Tls11, Tls12", "3072"); 0 when none is
		/// given or it cannot be parsed.
		/// </summary>
		public static SecurityProtocolType ParseSecurityProtocol(string value)
		{
			SecurityProtocolType protocol;
			if (string.IsNullOrEmpty(value) || !Enum.TryParse(value, true, out protocol))
			{
				return 0;
			}
			return protocol;
		}
		
		private static void Write(MemoryStream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
