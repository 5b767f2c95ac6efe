using System;

namespace App.Server.Faults
{
	/// <summary>
	/// Programs locks with a lock programmer or a USB-C key, between the device and the server.
	/// </summary>
	public class KeyProgrammingSession
	{
		private Nordevel.WorkerContext context;

		private IProgrammer programmer;

		public KeyProgrammingSession(Nordevel.WorkerContext context, IProgrammer programmer)
		{
			this.context = context;
			this.programmer = programmer;
		}

		public void Run()
		{
			throw new NotImplementedException("Lock programming: the lock programmer and the USB-C key, first- and second-generation locks");
		}
	}
}
