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
			byte[] packet = device.GetBytes();
			if ((object)key != null)
			{
				packet = ByteConverter.Concat(packet, key.GetBytes());
			}
			return packet;
		}
		
		/// <summary>
		/// A command for the station of a key file: [0] command, [1..4] code, [5..28] the key
		/// file's header, [29..30] the data length, then the data and extra (when given), and last
		/// the CRC-16 of all before it. Numbers are little-endian.
		/// </summary>
		public static byte[] BuildCommandPacket(int command, KstFileInfo kstInfo, byte[] data, uint code, byte[] extra)
		{
			if (extra == null)
			{
				extra = new byte[0];
			}
			byte[] packet = new byte[31 + data.Length + extra.Length + 2];
			packet[0] = (byte)command;
			ByteConverter.WriteUInt32(code, packet, 1);
			Array.Copy(kstInfo.RawHeader, 0, packet, 5, KstFileInfo.HeaderLength);
			ByteConverter.WriteUInt16((ushort)data.Length, packet, 29);
			int idx = 31;
			ByteConverter.WriteBytes(packet, data, ref idx);
			ByteConverter.WriteBytes(packet, extra, ref idx);
			ByteConverter.WriteUInt16(ByteConverter.Crc16(packet, 0, idx), packet, idx);
			return packet;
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
