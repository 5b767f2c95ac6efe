/*
 * Encodes a fixed 24-byte record laid out like FobOpenRequest for its first 22 bytes, with the
 * clock at 0 and 14 opaque bytes at 8. A signed 16-bit Offset at 22 takes the place of the flag
 * and slot. Parse, WriteTo and ToBytes share these offsets.
 */
using Codec;
using System;

namespace App.Server
{
	public class KnobAdjustClock
	{
		public LockDateTime Clock;

		public byte[] Data;

		public short Offset;

		public const int Size = 24;

		public KnobAdjustClock()
		{
			Clock = new LockDateTime();
			Data = new byte[14];
		}

		public static KnobAdjustClock Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 24)
			{
				throw new StateException("data too small for KnobAdjustClock");
			}
			KnobAdjustClock result = new KnobAdjustClock();
			result.Clock = LockDateTime.Parse(data, offset);
			Array.Copy(data, offset + 8, result.Data, 0, result.Data.Length);
			// Offset is read as signed (ReadInt16), so a negative adjustment is kept, whereas the
			// other 16-bit fields here are unsigned.
			result.Offset = ByteCodec.ReadInt16(data, offset + 22);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			Clock.WriteTo(data, offset);
			Array.Copy(Data, 0, data, offset + 8, 14);
			// Uses the signed writer to match Parse, so negative values round-trip.
			ByteCodec.WriteInt16(Offset, data, offset + 22);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[24];
			WriteTo(data, 0);
			return data;
		}
	}
}
