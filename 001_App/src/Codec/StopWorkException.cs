/*
 * Ends the worker loop; raised for stop requests and the exit-to-install choice.
 */
namespace Codec
{
	using global::System;
	
	internal class StopWorkException : Exception
	{
		public StopWorkException()
		{
		}
	}
}
