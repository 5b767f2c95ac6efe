namespace NordeVel.KeyApi
{
	using App.Server.Faults;
	using Codec;
	
	/// <summary>
	/// Waits for a UI event while a card reader is open. The reader is polled after every 2 s wait
	/// and after each other event that is handled.
	/// </summary>
	internal class AppEventWaiter : IEventWaiter
	{
		private Nordevel.WorkerContext wrkCtx;
		private IFrameSource cardReader;
		
		public AppEventWaiter(Nordevel.WorkerContext wrkCtx, IFrameSource cardReader)
		{
			this.wrkCtx = wrkCtx;
			this.cardReader = cardReader;
		}
		
		public AppEvent WaitFor(Category wantEvent)
		{
			while (true)
			{
				AppEvent ev = wrkCtx.CheckAppEvent(2000);
				
				if (ev != null)
				{
					if (ev.Type == wantEvent)
					{
						return ev;
					}
					else
					{
						wrkCtx.HandleAppEvent(ev);
					}
				}
				
				cardReader.Poll();
			}
		}
	}
}
