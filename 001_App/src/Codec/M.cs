namespace Codec
{
	using System;
	
	/// <summary>
	/// The getKeyConfig2 reply (ServerClient.GetKeyConfig, which nothing calls). Its layout is not
	/// in the tree.
	/// </summary>
	internal class M
	{
		public byte[] d;
		
		public void A(byte[] reply)
		{
			throw new NotImplementedException("getKeyConfig2 reply layout");
		}
		
		public byte[] a(byte[] reply)
		{
			throw new NotImplementedException("getKeyConfig2 reply layout");
		}
	}
}
