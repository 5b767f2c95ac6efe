/*
 * errToString shows its message to the user unchanged.
 */
namespace Codec
{
	using global::System;
	
	internal class UserFacingException : Exception
	{
		public UserFacingException(String message) : base(message)
		{
		}
	}
}
