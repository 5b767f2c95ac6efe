namespace Codec
{
	using System;
	using App.Credentials;
	
	internal static class KeyCommandBuilder
	{
		/// <summary>
		/// The status report of a device (sendStatusReport.do): its full id, then the full id of
		/// the key on it when one is given.
		/// </summary>
		public static byte[] BuildKeyPacket(DeviceId device, DeviceId key)
		{
			byte[] packet = device.GetFullId();
			if ((object)key != null)
			{
				packet = ByteConverter.Concat(packet, key.GetFullId());
			}
			return packet;
		}
		
		public static byte[] BuildCommandPacket(int command, KstFileInfo kstInfo, byte[] data, uint code, byte[] extra)
		{
			throw new NotImplementedException("Stations seen as USB drives, drive transfer, and the RFID card reader");
		}
		
		/// <summary>
		/// The error code of a key status byte other than 0.
		/// </summary>
		public static string StatusToMessage(int status)
		{
			return "KEY_STATUS_" + status;
		}
	}
}
