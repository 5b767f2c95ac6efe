/*
 * Encodes a fixed 16-byte setting: two 16-bit limits at 0 and 2, two 5-byte blocks at 4 to 8 and 9
 * to 13, and a 16-bit Delay at 14. Parse, WriteTo and ToBytes share these offsets.
 */
using Codec;
using System;

namespace App.Server
{
	public class LockOtherConfig
	{
		public ushort FirstLimit;

		public ushort SecondLimit;

		public byte[] FirstBlock;

		public byte[] SecondBlock;

		public ushort Delay;

		public const int Size = 16;

		public LockOtherConfig()
		{
			FirstBlock = new byte[5];
			SecondBlock = new byte[5];
		}

		public static LockOtherConfig Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 16)
			{
				throw new StateException("data too small for LCOtherConfig");
			}
			LockOtherConfig result = new LockOtherConfig();
			result.FirstLimit = ByteCodec.ReadUInt16(data, offset);
			result.SecondLimit = ByteCodec.ReadUInt16(data, offset + 2);
			Array.Copy(data, offset + 4, result.FirstBlock, 0, result.FirstBlock.Length);
			// The second block starts at 9, right after the first block's 5 bytes, and ends at 13,
			// so Delay starts at 14.
			Array.Copy(data, offset + 9, result.SecondBlock, 0, result.SecondBlock.Length);
			result.Delay = ByteCodec.ReadUInt16(data, offset + 14);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			ByteCodec.WriteUInt16(FirstLimit, data, offset);
			ByteCodec.WriteUInt16(SecondLimit, data, offset + 2);
			// Each block must hold at least 5 bytes if replaced, or the copy throws.
			Array.Copy(FirstBlock, 0, data, offset + 4, 5);
			Array.Copy(SecondBlock, 0, data, offset + 9, 5);
			ByteCodec.WriteUInt16(Delay, data, offset + 14);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[16];
			WriteTo(data, 0);
			return data;
		}
	}
}
