using System;

using Nordevel;

namespace App.Server.Faults {
/// <summary>
/// Brings a looked-up fob up to what the server's lookup reply asks before its status is read
/// and reported.
/// </summary>
internal class FobUpdater {

	private WorkerUpdateUI ui;
	private DesfireTransport transport;
	private FobInfo fobInfo;

	public FobUpdater(WorkerUpdateUI ui, DesfireTransport transport, FobInfo fobInfo) {
		this.ui = ui;
		this.transport = transport;
		this.fobInfo = fobInfo;
	}

	public OperationResult Run(ServerResponse response) {
		throw new NotImplementedException(DesfireTransport.Issue);
	}

	public static FobStatus ReadStatus(FobInfo fobInfo) {
		return new FobStatus(fobInfo);
	}
}

}
