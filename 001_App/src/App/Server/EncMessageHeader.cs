/*
 * Encodes a fixed 24-byte message header: a 16-byte nonce at 0, a channel byte at 16, a flags byte
 * at 17, a 16-bit sequence at 18 and a 32-bit counter at 20. Parse, WriteTo and ToBytes use the
 * same offsets, so a parse followed by a write reproduces the 24 bytes.
 */
using Codec;
using System;

namespace App.Server
{
	public class EncMessageHeader
	{
		public byte[] Nonce;

		public byte Channel;

		public byte Flags;

		public ushort Sequence;

		public uint Counter;

		public const int Size = 24;

		public EncMessageHeader()
		{
			Nonce = new byte[16];
		}

		public static EncMessageHeader Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 24)
			{
				throw new StateException("data too small for EncMessageHeader");
			}
			EncMessageHeader result = new EncMessageHeader();
			// The nonce is copied into the header's own array, so later changes to the input
			// buffer do not affect it.
			Array.Copy(data, offset, result.Nonce, 0, result.Nonce.Length);
			result.Channel = ByteCodec.ReadByte(data, offset + 16);
			result.Flags = ByteCodec.ReadByte(data, offset + 17);
			result.Sequence = ByteCodec.ReadUInt16(data, offset + 18);
			result.Counter = ByteCodec.ReadUInt32(data, offset + 20);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			// Copies exactly 16 bytes, so Nonce must hold at least 16 if it is replaced.
			Array.Copy(Nonce, 0, data, offset, 16);
			ByteCodec.WriteByte(Channel, data, offset + 16);
			ByteCodec.WriteByte(Flags, data, offset + 17);
			ByteCodec.WriteUInt16(Sequence, data, offset + 18);
			ByteCodec.WriteUInt32(Counter, data, offset + 20);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[24];
			WriteTo(data, 0);
			return data;
		}
	}
}
