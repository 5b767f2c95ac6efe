namespace NordeVel.KeyApi
{
	using Codec;
	
	/// <summary>
	/// Raised for a UserCancel event. It is a CanceledException, so the worker loop treats it
	/// like any other cancel.
	/// </summary>
	internal class UserCanceledException : CanceledException
	{
		public UserCanceledException()
		{
		}
	}
}
