/*
 * Carries an event that synchronous handling defers, so workerRun can act on it between devices.
 */
namespace Codec
{
	using global::System;
	
	internal class AppEventException : Exception
	{
		public AppEvent Event;
		
		public AppEventException(AppEvent ev)
		{
			this.Event = ev;
		}
	}
}
