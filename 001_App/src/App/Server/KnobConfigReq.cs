/*
 * Encodes a 48-byte request made of a 24-byte header and a 24-byte KnobConfig at 24 to 47. The
 * header holds a LockDateTime at 0, 14 opaque bytes at 8 and a 16-bit sequence at 22. Parse and
 * WriteTo walk these parts in the same order, delegating the clock and the config to their own
 * types.
 */
using Codec;
using System;

namespace App.Server
{
	public class KnobConfigReq
	{
		public LockDateTime Clock;

		public byte[] Data;

		public ushort Sequence;

		public KnobConfig Config;

		public const int Size = 48;

		public KnobConfigReq()
		{
			Clock = new LockDateTime();
			Data = new byte[14];
			Config = new KnobConfig();
		}

		public static KnobConfigReq Parse(byte[] data, int offset)
		{
			// 48 is the 24-byte header plus KnobConfig.Size (24).
			if (data.Length - offset < 48)
			{
				throw new StateException("data too small for KnobConfigReq");
			}
			KnobConfigReq result = new KnobConfigReq();
			result.Clock = LockDateTime.Parse(data, offset);
			Array.Copy(data, offset + 8, result.Data, 0, result.Data.Length);
			result.Sequence = ByteCodec.ReadUInt16(data, offset + 22);
			// The config starts at 24, right after the 2-byte sequence at 22 and 23.
			result.Config = KnobConfig.Parse(data, offset + 24);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			Clock.WriteTo(data, offset);
			Array.Copy(Data, 0, data, offset + 8, 14);
			ByteCodec.WriteUInt16(Sequence, data, offset + 22);
			Config.WriteTo(data, offset + 24);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[48];
			WriteTo(data, 0);
			return data;
		}
	}
}
