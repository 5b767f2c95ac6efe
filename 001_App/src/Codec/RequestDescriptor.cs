namespace Codec
{
	using System.Collections.Generic;
	
	/// <summary>
	/// An HTTP request a key hands over for the server (KeyServiceClient.ExecuteRequest): method,
	/// path from the server root with its leading "/", lower-case headers and the body.
	/// </summary>
	internal class RequestDescriptor
	{
		public string method;
		public string Path;
		public Dictionary<string, string> headers = new Dictionary<string, string>();
		public byte[] data;
	}
}
