/*
 * Signals for the worker loop: a cancel repolls at once, and a retry-later pauses 250 ms.
 */
namespace Codec
{
	using System;
	
	internal class CanceledException : Exception
	{
		public CanceledException()
		{
		}
	}

	internal class RetryLaterException : Exception
	{
		public RetryLaterException()
		{
		}
	}
}
