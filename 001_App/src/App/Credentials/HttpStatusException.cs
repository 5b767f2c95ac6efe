using System;

namespace App.Credentials
{
	/// <summary>
	/// A failed server request. HttpStatus is -1 when no status came back.
	/// </summary>
	public class HttpStatusException : Exception
	{
		public readonly string Url;
		public readonly int HttpStatus;

		public HttpStatusException(string url, string message, int httpStatus = -1)
			: base(message)
		{
			this.Url = url;
			this.HttpStatus = httpStatus;
		}
	}
}
