/*
 * Encodes a fixed 24-byte record: an 8-byte LockDateTime at 0, 14 opaque bytes at 8 to 21, a
 * confirmation flag at 22 and a slot byte at 23. Parse, WriteTo and ToBytes share these offsets.
 */
using Codec;
using System;

namespace App.Server
{
	public class FobOpenRequest
	{
		public LockDateTime Clock;

		public byte[] Data;

		public bool Confirmed;

		public byte Slot;

		public const int Size = 24;

		public FobOpenRequest()
		{
			Clock = new LockDateTime();
			Data = new byte[14];
		}

		public static FobOpenRequest Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 24)
			{
				throw new StateException("data too small for FobOpenRequest");
			}
			FobOpenRequest result = new FobOpenRequest();
			// Replaces the Clock set by the constructor; the 24-byte check above already covers
			// LockDateTime's own 8-byte check.
			result.Clock = LockDateTime.Parse(data, offset);
			Array.Copy(data, offset + 8, result.Data, 0, result.Data.Length);
			result.Confirmed = ByteCodec.ReadBool(data, offset + 22);
			result.Slot = ByteCodec.ReadByte(data, offset + 23);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			Clock.WriteTo(data, offset);
			// Copies exactly 14 bytes, so Data must hold at least 14 if it is replaced.
			Array.Copy(Data, 0, data, offset + 8, 14);
			ByteCodec.WriteBool(Confirmed, data, offset + 22);
			ByteCodec.WriteByte(Slot, data, offset + 23);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[24];
			WriteTo(data, 0);
			return data;
		}
	}
}
