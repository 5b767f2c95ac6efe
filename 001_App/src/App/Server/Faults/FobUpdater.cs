using System;

using App.Credentials;
using Nordevel;

namespace App.Server.Faults {
/// <summary>
/// Brings a looked-up fob up to what the server's lookup reply asks before its status is read
/// and reported: after a firmware upgrade the fob has restarted, and it must answer again as the
/// fob that was looked up.
/// </summary>
internal class FobUpdater {

	private DesfireTransport transport;
	private FobInfo fobInfo;

	public FobUpdater(WorkerUpdateUI ui, DesfireTransport transport, FobInfo fobInfo) {
		this.transport = transport;
		this.fobInfo = fobInfo;
	}

	public OperationResult Run(ServerResponse response) {
		OperationResult result = new OperationResult();
		FobInfo current = null;
		try {
			current = transport.ReadFobInfo();
		} catch (ProtocolException ex) {
			SupportLog.log(ex);
		}
		if (current == null || current.GetDeviceId().GetSerialNumber() != fobInfo.GetDeviceId().GetSerialNumber()) {
			result.SetSuccess(false);
			result.SetMessage(I18N._T("flock.fob.error.failedToSync"));
		}
		return result;
	}

	public static FobStatus ReadStatus(FobInfo fobInfo) {
		return new FobStatus(fobInfo);
	}
}

}
