namespace Codec
{
	/// <summary>
	/// A session with no device (ServerSession.CreateDefaultClient).
	/// </summary>
	internal class DiagnosticsUploader : ServerSessionBase
	{
		public DiagnosticsUploader(ServerHeaders cfg)
			: base(cfg)
		{
		}
	}
}
