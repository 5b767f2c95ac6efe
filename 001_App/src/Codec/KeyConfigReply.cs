namespace Codec
{
	using System;
	
	/// <summary>
	/// The getKeyConfig2 reply (ServerClient.GetKeyConfig, which nothing calls). Its layout is not
	/// in the tree.
	/// </summary>
	internal class KeyConfigReply
	{
		public byte[] Data;
		
		public void Parse(byte[] reply)
		{
			throw new NotImplementedException("getKeyConfig2 reply layout");
		}
		
		public byte[] ExtractData(byte[] reply)
		{
			throw new NotImplementedException("getKeyConfig2 reply layout");
		}
	}
}
