namespace Codec
{
	using System;
	using System.Net;
	using App.Credentials;
	using NordeVel.KeyApi;
	
	/// <summary>
	/// The answer to an ApiRequest: status, headers and the whole body, also decoded as UTF-8.
	/// </summary>
	public class ServerResponse
	{
		public string Url;
		public int StatusCode;
		public string ContentType;
		public WebHeaderCollection Headers;
		public byte[] Data;
		public string Text;
		
		public bool IsSuccess()
		{
			return this.StatusCode >= 200 && this.StatusCode < 300;
		}
		
		public bool IsBinary()
		{
			return this.HasContentType("application/octet-stream");
		}
		
		public bool IsJson()
		{
			return this.HasContentType("application/json");
		}
		
		public bool HasText()
		{
			return this.HasContentType("text/") && this.Text.Length > 0;
		}
		
		/// <summary>
		/// A failure whose JSON body names an "Error" becomes ApiErrorException with that code; any
		/// other failure becomes HttpStatusException with the status.
		/// </summary>
		public void ThrowIfError()
		{
			if (this.IsSuccess())
			{
				return;
			}
			SimpleJson.JsonObject json = null;
			if (this.IsJson())
			{
				try
				{
					json = SimpleJson.SimpleJson.DeserializeObject(this.Text) as SimpleJson.JsonObject;
				}
				catch (Exception)
				{
				}
			}
			if (json != null && json.ContainsKey("Error"))
			{
				throw new ApiErrorException(this.Url, this.StatusCode, (string)json["Error"], json);
			}
			throw new HttpStatusException(this.Url, "HTTP " + this.StatusCode, this.StatusCode);
		}
		
		private bool HasContentType(string type)
		{
			return this.ContentType != null && this.ContentType.StartsWith(type, StringComparison.OrdinalIgnoreCase);
		}
	}
}
