/*
 * Drives an encoder over a DeviceLink using frames of an 8-byte header (command, status, 16-bit
 * length, 16-bit address, CRC16 of those six bytes) plus an optional payload followed by its own
 * CRC16, split into 64-byte writes. Each command helper purges stale reports, sends a frame, reads
 * the reply frame, checks that it echoes the request, and turns nonzero result codes into
 * exceptions. Key memory is reached either through these frames (TransferLarge, in 2048-byte
 * chunks) or through a shorter 6-byte request format (TransferSmall), and the key ID's ProductId
 * decides which. The key ID is cached in keyId and re-read at most once per second through
 * idPollTimer, unless a caller stops that timer to force a read.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using App.Credentials;
using DeviceProtocol;
using NordeVel.KeyApi;
using Codec;
using Nordevel;

namespace App.Server.Faults
{
	/// <summary>
	/// SetEnabled, Configure and SetValidator do nothing here, and ReconnectsAfterFirmware and
	/// IsKeyWired return false.
	/// </summary>
	internal class IrEncoderDevice : IFrameSource, IFrameTransport, IDeviceIdProvider, IDeviceCallbacks, ILockSession, IFrameSink
	{
		/// <summary>
		/// The waiter is called with a wait in milliseconds: 0 before each packet attempt, 333
		/// after a denial, and 1333 while reconnecting. The stopwatches start stopped, so the first
		/// RefreshKeyId is never throttled.
		/// </summary>
		public IrEncoderDevice(DeviceLink link, CancelCallback waiter)
		{
			this.link = link;
			this.waiter = waiter;
			this.timer = new Stopwatch();
			this.sendTimer = new Stopwatch();
			this.idPollTimer = new Stopwatch();
		}

		public void Disconnect()
		{
			this.link.Close();
		}

		public void SetEnabled(bool enabled)
		{
		}

		public void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.None, int interval = 250)
		{
		}

		public bool ReconnectsAfterFirmware()
		{
			return false;
		}

		/// <summary>
		/// Example: a 10-byte payload gives a 20-byte frame, with the header CRC at bytes 6-7, the
		/// payload at 8-17 and the payload CRC at 18-19. A null or empty payload gives the bare
		/// 8-byte header.
		/// </summary>
		private void SendFrame(int command, int status, int address, byte[] payload)
		{
			ushort length = 0;
			if (payload != null)
			{
				length = (ushort)payload.Length;
			}
			byte[] frame = new byte[8 + length + ((length > 0) ? 2 : 0)];
			int offset = 0;
			frame[offset++] = (byte)command;
			frame[offset++] = (byte)status;
			ByteConverter.WriteUInt16(length, frame, offset);
			offset += 2;
			ByteConverter.WriteUInt16((ushort)address, frame, offset);
			offset += 2;
			// The header CRC covers only the six bytes written so far. It goes where a reply
			// carries its result code.
			ByteConverter.WriteUInt16(ByteConverter.Crc16(frame, 0, offset), frame, offset);
			offset += 2;
			if (length > 0)
			{
				Array.Copy(payload, 0, frame, offset, length);
				offset += length;
				// This CRC covers the payload alone, not the header.
				ByteConverter.WriteUInt16(ByteConverter.Crc16(payload, 0, length), frame, offset);
				offset += 2;
			}
			this.WritePackets(frame);
		}

		/// <summary>
		/// Splits data into 64-byte link writes, reusing one buffer. Example: a 2570-byte frame
		/// (2560 payload + 10) goes out as 40 full packets and a final one holding 10 bytes.
		/// </summary>
		private void WritePackets(byte[] data)
		{
			byte[] packet = new byte[64];
			int offset = 0;
			while (offset < data.Length)
			{
				int count = data.Length - offset;
				if (count > packet.Length)
				{
					count = packet.Length;
				}
				else
				{
					// Zero the unused tail of the last, short packet, because the reused buffer
					// still holds bytes from the previous one.
					for (int i = count; i < 64; i++)
					{
						packet[i] = 0;
					}
				}
				Array.Copy(data, offset, packet, 0, count);
				offset += count;
				this.sendTimer.Restart();
				this.link.Write(packet);
				// A write that finishes within 125 ms moves on. A slower one is checked for a
				// report the device sent meanwhile.
				if (this.sendTimer.ElapsedMilliseconds <= 125L)
				{
					continue;
				}
				// Any report seen here is an error. A result of StatusDenied at offset 6 becomes
				// AccessDeniedException, and any other report becomes ProtocolException with its
				// first 8 bytes in hex.
				byte[] reply = this.link.ReadReport(25);
				if (reply != null)
				{
					if (ByteConverter.ToUInt16(reply, 6) == StatusDenied)
					{
						throw new AccessDeniedException();
					}
					throw new ProtocolException("Got " + ByteConverter.ToHex(reply, false, 0, 8) + " while sending");
				}
			}
		}

		/// <summary>
		/// Header-only request in which the length field holds the number of bytes wanted back, not
		/// a payload length, so no payload CRC follows.
		/// </summary>
		private void SendReadFrame(int command, int status, int address, ushort length)
		{
			byte[] frame = new byte[8];
			int offset = 0;
			frame[offset++] = (byte)command;
			frame[offset++] = (byte)status;
			ByteConverter.WriteUInt16(length, frame, offset);
			offset += 2;
			ByteConverter.WriteUInt16((ushort)address, frame, offset);
			offset += 2;
			ByteConverter.WriteUInt16(ByteConverter.Crc16(frame, 0, offset), frame, offset);
			offset += 2;
			this.WritePackets(frame);
		}

		/// <summary>
		/// Parses the first report as a reply header whose bytes 6-7 are the result code. It then
		/// gathers length + 2 body bytes and checks the trailing CRC. It returns null if the rest
		/// of the body does not arrive within 250 ms, and callers turn that into
		/// NoResponseException.
		/// </summary>
		private DeviceFrame ReadFrame(int timeout)
		{
			byte[] header = this.link.ReadReport(timeout);
			if (header == null)
			{
				throw new NoResponseException();
			}
			DeviceFrame frame = new DeviceFrame();
			int offset = 0;
			frame.Command = header[offset++];
			frame.Status = header[offset++];
			ushort length = ByteConverter.ToUInt16(header, offset);
			offset += 2;
			frame.Address = ByteConverter.ToUInt16(header, offset);
			offset += 2;
			frame.Result = ByteConverter.ToUInt16(header, offset);
			offset += 2;
			// A header of eight zero bytes is rejected as malformed, even though its fields were
			// already parsed.
			bool allZero = true;
			for (offset = 0; offset < 8; offset++)
			{
				if (header[offset] != 0)
				{
					allZero = false;
					break;
				}
			}
			if (allZero)
			{
				throw new MalformedResponseException();
			}
			if (length > 16384)
			{
				throw new ProtocolException("Insane response size");
			}
			if (length == 0)
			{
				frame.Payload = new byte[0];
			}
			else
			{
				byte[] body = new byte[length + 2];
				// The first report may already carry the start of the body. Example: a 64-byte
				// report with length 100 gives a 102-byte body, 56 bytes copied here and 46 read
				// by TryRead.
				int received = header.Length - 8;
				if (received > body.Length)
				{
					received = body.Length;
				}
				Array.Copy(header, 8, body, 0, received);
				if (!this.link.TryRead(body, received, body.Length - received, 250))
				{
					return null;
				}
				ushort expected = ByteConverter.ToUInt16(body, body.Length - 2);
				ushort actual = ByteConverter.Crc16(body, 0, body.Length - 2);
				if (expected != actual)
				{
					throw new MalformedResponseException();
				}
				frame.Payload = new byte[length];
				Array.Copy(body, frame.Payload, frame.Payload.Length);
			}
			return frame;
		}

		/// <summary>
		/// Discards reports that are already queued, using a zero timeout. Up to 26 are dropped,
		/// and a 27th throws ProtocolException.
		/// </summary>
		private void Purge()
		{
			int attempts = 0;
			while (this.link.ReadReport(0) != null)
			{
				if (attempts++ > 25)
				{
					throw new ProtocolException("Purge failed");
				}
			}
		}

		/// <summary>
		/// Replies with any address are accepted, and AccessDeniedException becomes
		/// ConnectionException. Other exceptions pass through unchanged.
		/// </summary>
		public DeviceFrame SendCommand(int command, int status, int address, byte[] payload = null, int minLength = 0, int timeout = -1)
		{
			try
			{
				return this.ExecuteCommand(command, status, address, payload, minLength, timeout, true);
			}
			catch (AccessDeniedException)
			{
				throw new ConnectionException();
			}
		}

		/// <summary>
		/// Same exchange as ExecuteCommand but without the address and minimum-length checks. Here
		/// StatusDenied becomes RejectedException and StatusBusy gets no exception of its own.
		/// </summary>
		public DeviceFrame SendCommandShort(int command, int status, int address, byte[] payload = null, int timeout = -1)
		{
			this.Purge();
			this.SendFrame(command, status, address, payload);
			if (timeout < 1)
			{
				timeout = 1125;
			}
			DeviceFrame frame = this.ReadFrame(timeout);
			if (frame == null)
			{
				throw new NoResponseException();
			}
			if (frame.Command != command || frame.Status != status)
			{
				throw new MalformedResponseException();
			}
			if (frame.Result != 0)
			{
				if (frame.Result == StatusDenied)
				{
					throw new RejectedException();
				}
				if (frame.Result == StatusNoResponse)
				{
					throw new ProtocolException("no response from LandeRen");
				}
				throw new ProtocolException("FlashCmd expected confirm but got " + frame.Result.ToString());
			}
			else
			{
				return frame;
			}
		}

		/// <summary>
		/// The order matters. Purging first keeps a stale report from being read as this reply. The
		/// reply must echo command and status, and also address unless ignoreAddress is set. A
		/// result of 0 means success.
		/// </summary>
		private DeviceFrame ExecuteCommand(int command, int status, int address, byte[] payload = null, int minLength = 0, int timeout = -1, bool ignoreAddress = false)
		{
			this.Purge();
			this.SendFrame(command, status, address, payload);
			// A timeout below 1 means the default of 1125 ms.
			if (timeout < 1)
			{
				timeout = 1125;
			}
			DeviceFrame frame = this.ReadFrame(timeout);
			if (frame == null)
			{
				throw new NoResponseException();
			}
			if (frame.Command != command || frame.Status != status)
			{
				throw new MalformedResponseException();
			}
			if (!ignoreAddress && frame.Address != address)
			{
				throw new MalformedResponseException();
			}
			if (frame.Result != 0)
			{
				if (frame.Result == StatusDenied)
				{
					throw new AccessDeniedException();
				}
				if (frame.Result == StatusNoResponse)
				{
					throw new ProtocolException("no response from device");
				}
				if (frame.Result == StatusBusy)
				{
					throw new BusyException();
				}
				throw new ProtocolException("FlashCmd expected confirm but got " + frame.Result.ToString());
			}
			else
			{
				// This is checked only on success. minLength 0 accepts an empty payload.
				if (frame.Payload.Length < minLength)
				{
					throw new ProtocolException("FlashCmd response too short (expected " + minLength.ToString() + " but got " + frame.Payload.Length.ToString() + ")");
				}
				return frame;
			}
		}

		/// <summary>
		/// The device ID is fetched once and cached, and it is stored only when it parses as valid.
		/// </summary>
		public DeviceId GetVersion()
		{
			if (this.deviceId == null)
			{
				DeviceFrame frame = null;
				// Command 1 must return at least 12 bytes. Up to 3 tries, 125 ms apart.
				// CodedException and ProtocolException are retried, and the last one is rethrown
				// when no tries are left.
				int attempts = 3;
				while (attempts > 0)
				{
					attempts--;
					try
					{
						frame = this.ExecuteCommand(1, 0, 0, null, 12, -1, false);
						break;
					}
					catch (CodedException ex)
					{
						if (attempts == 0)
						{
							throw;
						}
						SupportLog.log("retry due to " + ex.Message, true, false);
					}
					catch (ProtocolException ex2)
					{
						if (attempts == 0)
						{
							throw;
						}
						SupportLog.log("retry due to " + ex2.Message, true, false);
					}
					Thread.Sleep(125);
				}
				// The ID starts at byte 4 of the payload.
				DeviceId id = new DeviceId(frame.Payload, 4);
				if (!id.IsValid())
				{
					throw new ProtocolException("Corrupt device ID");
				}
				this.deviceId = id;
			}
			return this.deviceId;
		}

		public void Poll()
		{
			// Reads and discards at most one report, waiting 1 ms.
			this.link.ReadReport(1);
		}

		public string GetName()
		{
			return "IR Encoder 10";
		}

		private string DescribeExchange(byte[] sent, byte[] received)
		{
			return "Sent " + ByteConverter.ToHex(sent, false, 0, 5) + "; Got " + ByteConverter.ToHex(received, false, 0, 5);
		}

		public int GetMaxPayload()
		{
			return MaxPayloadSize;
		}

		/// <summary>
		/// Sends up to MaxPayloadSize bytes starting at offset and returns the offset where the
		/// next chunk begins. Bits 16-23 of the position go in Status and the low 16 bits in
		/// Address. Example: offset 133120 gives bank 2 and address 2048.
		/// </summary>
		public int SendFirmwareChunk(byte[] firmware, int offset)
		{
			int position = offset;
			int count = firmware.Length - position;
			if (count > MaxPayloadSize)
			{
				count = MaxPayloadSize;
			}
			byte[] chunk = new byte[count];
			Array.Copy(firmware, position, chunk, 0, count);
			int bank = position >> 16 & 255;
			DeviceFrame frame = this.ExecuteCommand(6, bank, position & 65535, chunk, 0, -1, false);
			if (frame.Command != 6 || frame.Result != 0)
			{
				throw new ProtocolException("Bad response from firmware cmd: " + frame.Command.ToString() + ", " + frame.Result.ToString());
			}
			return position + count;
		}

		/// <summary>
		/// Request layout is area, the 16-bit address, a one-byte length and two zero bytes, then
		/// any write data. It is written in a single call without 64-byte splitting. Because length
		/// is a byte, one transfer moves at most 255 bytes.
		/// </summary>
		private byte[] TransferSmall(byte area, ushort address, byte length, bool read, byte[] data = null)
		{
			int dataLength = (data != null) ? data.Length : 0;
			byte[] request = new byte[6 + dataLength];
			request[0] = area;
			ByteConverter.WriteUInt16(address, request, 1);
			request[3] = length;
			request[4] = 0;
			request[5] = 0;
			if (dataLength > 0)
			{
				Array.Copy(data, 0, request, 6, dataLength);
			}
			this.link.Write(request, 0);
			byte[] reply = this.link.ReadReport(ResponseTimeout);
			if (reply == null)
			{
				throw new NoResponseException();
			}
			// The reply must echo the area, address and length bytes. Byte 5 holds the status.
			for (int i = 0; i < 4; i++)
			{
				if (reply[i] != request[i])
				{
					throw new MismatchException("MISMATCH", this.DescribeExchange(request, reply));
				}
			}
			byte status = reply[5];
			if (status != 0)
			{
				throw new CodedException(KeyCommandBuilder.StatusToMessage(status), this.DescribeExchange(request, reply));
			}
			// Read data starts at reply byte 6, and whatever the first report lacks is read within
			// 250 ms. Writes and zero-length reads return null.
			if (read && length > 0)
			{
				data = new byte[length];
				int received = reply.Length - 6;
				if (received > data.Length)
				{
					received = data.Length;
				}
				Array.Copy(reply, 6, data, 0, received);
				if (!this.link.TryRead(data, received, data.Length - received, 250))
				{
					throw new NoResponseException();
				}
				return data;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Waits 66, 132, 198... ms before successive retries. A CodedException is retried only
		/// when its IsTimeout() check holds and Reconnect finds the key again; otherwise it is
		/// rethrown at once.
		/// </summary>
		private byte[] TransferSmallWithRetry(byte area, ushort address, byte length, bool read, byte[] data = null, int attempts = 5)
		{
			// Only the first failure is kept. It is the message logged on each retry and the
			// exception thrown when all attempts fail.
			Exception ex = null;
			for (int i = 0; i < attempts; i++)
			{
				if (i > 0)
				{
					Thread.Sleep(i * 66);
					Console.WriteLine("Retrying due to: " + ex.Message);
				}
				try
				{
					return this.TransferSmall(area, address, length, read, data);
				}
				catch (ProtocolException ex2)
				{
					if (ex == null)
					{
						ex = ex2;
					}
				}
				catch (CodedException ex3)
				{
					if (!ex3.IsTimeout() || !this.Reconnect())
					{
						throw ex3;
					}
					if (ex == null)
					{
						ex = ex3;
					}
				}
			}
			throw ex;
		}

		/// <summary>
		/// Makes two rounds, each waiting 1333 ms through the waiter. Stopping idPollTimer makes
		/// RefreshKeyId skip its one-second throttle and really query the key.
		/// </summary>
		private bool Reconnect()
		{
			SupportLog.log("Reconnecting IR...", true, false);
			for (int i = 0; i < 2; i++)
			{
				this.waiter(1333);
				this.idPollTimer.Stop();
				this.RefreshKeyId();
				if (this.keyId != null)
				{
					return true;
				}
			}
			SupportLog.log("Failed to reconnect IR", true, false);
			return false;
		}

		/// <summary>
		/// When the key ID's ProductId value is 111, the endpoint calls use the framed memory
		/// transfer instead of small transfers.
		/// </summary>
		private bool IsFastLink()
		{
			return this.keyId != null && this.keyId.ProductId == 111;
		}

		/// <summary>
		/// Read requests use command 17 with the wanted length in the header. Writes use
		/// WriteCommand with data as the payload. Status is the area with bit 7 set in both cases.
		/// The reply has 500 ms and must echo command, status and address.
		/// </summary>
		private byte[] TransferLarge(byte area, ushort address, int length, bool read, byte[] data = null)
		{
			this.Purge();
			int command;
			int status;
			if (read)
			{
				command = 17;
				status = area | 128;
				this.SendReadFrame(command, status, address, (ushort)length);
			}
			else
			{
				command = WriteCommand;
				status = area | 128;
				this.SendFrame(command, status, address, data);
			}
			DeviceFrame frame = this.ReadFrame(500);
			if (frame == null)
			{
				throw new NoResponseException();
			}
			if (frame.Command != command || frame.Status != status || frame.Address != address)
			{
				string text = frame.Describe() + "; Sent Cmd 0x" + command.ToString("X") + " Sta 0x" + status.ToString("X") + " Addr " + address.ToString();
				throw new ProtocolException("ir32key_doCmd: wrong response: " + text);
			}
			if (frame.Result != 0)
			{
				// A nonzero result is reported as CodedException with the message from
				// KeyCommandBuilder.
				throw new CodedException(KeyCommandBuilder.StatusToMessage(frame.Result), frame.Describe());
			}
			// A read must return exactly the requested byte count.
			if (read && frame.Payload.Length != length)
			{
				throw new ProtocolException("Tried to read " + length.ToString() + " bytes but got " + frame.Payload.Length.ToString());
			}
			return frame.Payload;
		}

		/// <summary>
		/// Only ProtocolException is retried, with waits of 66, 132, 198 ms and so on. Other
		/// exceptions leave at once, and after the last attempt the first error is thrown.
		/// </summary>
		private byte[] TransferLargeWithRetry(byte area, ushort address, int length, bool read, byte[] data = null, int attempts = 5)
		{
			ProtocolException lastError = null;
			for (int i = 0; i < attempts; i++)
			{
				if (i > 0)
				{
					Thread.Sleep(i * 66);
					Console.WriteLine("Retrying due to: " + lastError.Message);
				}
				try
				{
					return this.TransferLarge(area, address, length, read, data);
				}
				catch (ProtocolException ex)
				{
					if (lastError == null)
					{
						lastError = ex;
					}
				}
			}
			throw lastError;
		}

		/// <summary>
		/// Example: 5000 bytes are read as 2048, 2048 and 904 bytes at address, address + 2048 and
		/// address + 4096.
		/// </summary>
		public byte[] ReadMemory(ConfigOption area, int address, int length)
		{
			if (length <= LargeChunkSize)
			{
				return this.TransferLargeWithRetry((byte)area, (ushort)address, length, true, null, 5);
			}
			byte[] result = new byte[length];
			int i = 0;
			while (i < length)
			{
				int count = length - i;
				if (count > LargeChunkSize)
				{
					count = LargeChunkSize;
				}
				byte[] chunk = this.TransferLargeWithRetry((byte)area, (ushort)(address + i), count, true, null, 5);
				Array.Copy(chunk, 0, result, i, count);
				i += count;
			}
			return result;
		}

		/// <summary>
		/// Progress is reported with the offset before each chunk, so 5000 bytes give (0, 5000),
		/// (2048, 5000) and (4096, 5000). A write that fits in one chunk reports no progress.
		/// </summary>
		private void WriteMemory(ConfigOption area, int address, byte[] data, ProgressCallback progress = null)
		{
			if (data.Length <= LargeChunkSize)
			{
				this.TransferLargeWithRetry((byte)area, (ushort)address, data.Length, false, data, 5);
				return;
			}
			byte[] chunk = new byte[LargeChunkSize];
			int offset = 0;
			while (offset < data.Length)
			{
				int count = data.Length - offset;
				if (count > LargeChunkSize)
				{
					count = LargeChunkSize;
				}
				// A new buffer is needed only for a shorter final chunk, because TransferLarge
				// sends the whole array as payload.
				if (chunk.Length != count)
				{
					chunk = new byte[count];
				}
				Array.Copy(data, offset, chunk, 0, count);
				this.TransferLargeWithRetry((byte)area, (ushort)(address + offset), count, false, chunk, 5);
				if (progress != null)
				{
					progress(offset, data.Length);
				}
				offset += count;
			}
		}

		/// <summary>
		/// On the small-transfer path, reads move in pieces of at most 56 bytes, so 120 bytes
		/// become 56, 56 and 8.
		/// </summary>
		public byte[] ReadEndpoint(ConfigOption area, int address, int length)
		{
			if (this.IsFastLink())
			{
				return this.ReadMemory(area, address, length);
			}
			this.Purge();
			if (length <= 56)
			{
				return this.TransferSmallWithRetry((byte)area, (ushort)address, (byte)length, true, null, 5);
			}
			byte[] result = new byte[length];
			int i = 0;
			while (i < length)
			{
				int count = length - i;
				if (count > 56)
				{
					count = 56;
				}
				byte[] chunk = this.TransferSmallWithRetry((byte)area, (ushort)(address + i), (byte)count, true, null, 5);
				Array.Copy(chunk, 0, result, i, count);
				i += count;
			}
			return result;
		}

		public void WriteEndpoint(ConfigOption area, int address, byte[] data, ProgressCallback progress = null)
		{
			if (this.IsFastLink())
			{
				this.WriteMemory(area, address, data, progress);
				return;
			}
			// The 255-byte limit comes from the one-byte length field. Example: 600 bytes go as
			// 255, 255 and 90, with progress at 0, 255 and 510.
			if (data.Length <= 255)
			{
				this.TransferSmallWithRetry((byte)area, (ushort)address, (byte)data.Length, false, data, 5);
				return;
			}
			byte[] chunk = new byte[255];
			int offset = 0;
			while (offset < data.Length)
			{
				int count = data.Length - offset;
				if (count > 255)
				{
					count = 255;
				}
				if (chunk.Length != count)
				{
					chunk = new byte[count];
				}
				Array.Copy(data, offset, chunk, 0, count);
				this.TransferSmallWithRetry((byte)area, (ushort)(address + offset), (byte)count, false, chunk, 5);
				if (progress != null)
				{
					progress(offset, data.Length);
				}
				offset += count;
			}
		}

		public bool IsKeyWired()
		{
			return false;
		}

		/// <summary>
		/// Within 1000 ms of the last refresh, the cached keyId is kept. Otherwise keyId is cleared
		/// and eight bytes are read from area 1 at address 0. Transfer errors are swallowed,
		/// leaving keyId null. Timeouts are dropped silently and other errors are only logged.
		/// </summary>
		private void RefreshKeyId()
		{
			if (this.idPollTimer.IsRunning && this.idPollTimer.ElapsedMilliseconds < 1000L)
			{
				return;
			}
			this.keyId = null;
			this.Purge();
			try
			{
				DeviceId id = new DeviceId(this.TransferSmall(1, 0, 8, true, null), 0);
				if (id.IsValid())
				{
					this.keyId = id;
				}
				else
				{
					throw new ProtocolException("Corrupt key ID");
				}
			}
			catch (CodedException ex)
			{
				if (!ex.IsTimeout())
				{
					Console.WriteLine("Ignoring " + ex.Message);
				}
			}
			catch (NoResponseException)
			{
			}
			catch (ProtocolException ex2)
			{
				Console.WriteLine("Ignoring " + ex2.Message);
			}
			// The throttle window restarts after each attempt, whether or not a key was found.
			this.idPollTimer.Restart();
		}

		/// <summary>
		/// Makes a single check for a key. When none is found, it sleeps out what is left of
		/// timeout, counted from entry. Example: timeout 500 with a 120 ms check sleeps 380 ms,
		/// then returns null.
		/// </summary>
		public DeviceId WaitForKey(int timeout)
		{
			this.timer.Restart();
			this.RefreshKeyId();
			if (this.keyId != null)
			{
				return this.keyId;
			}
			timeout -= (int)this.timer.ElapsedMilliseconds;
			if (timeout > 0)
			{
				Thread.Sleep(timeout);
			}
			return null;
		}

		public DeviceId GetKeyId(bool force = false)
		{
			if (force)
			{
				// Stopping the timer bypasses the one-second throttle in RefreshKeyId.
				this.idPollTimer.Stop();
			}
			this.RefreshKeyId();
			return this.keyId;
		}

		/// <summary>
		/// Removal counts only when two reads in a row find no key: the second comes 333 ms later
		/// and is forced past the throttle. Otherwise the method sleeps out the rest of timeout and
		/// returns false.
		/// </summary>
		public bool WaitForKeyRemoval(int timeout)
		{
			this.timer.Restart();
			this.RefreshKeyId();
			if (this.keyId == null)
			{
				Thread.Sleep(333);
				this.idPollTimer.Stop();
				this.RefreshKeyId();
				if (this.keyId == null)
				{
					return true;
				}
			}
			timeout -= (int)this.timer.ElapsedMilliseconds;
			if (timeout > 0)
			{
				Thread.Sleep(timeout);
			}
			return false;
		}

		public KeyClient CreateKeyClient(DeviceId id)
		{
			return new KeyClient(this, id);
		}

		public KeyDeviceRegisters CreateKeyRegisters(DeviceId id)
		{
			return new KeyDeviceRegisters(new StatusLogger(this), this);
		}

		/// <summary>
		/// For packet type 65337, the caller's payload is replaced by just the 2-byte type. Every
		/// other type must already supply at least 2 bytes. The reply needs at least 2 payload
		/// bytes within 1500 ms and must carry the same sequence in its address field.
		/// </summary>
		private byte[] SendSmartPacket(ushort packetType, ushort sequence, byte[] payload)
		{
			if (payload.Length > MaxPayloadSize)
			{
				throw new ArgumentException("SmartPacket over IrDA cannot exceed " + MaxPayloadSize.ToString());
			}
			if (packetType == 65337)
			{
				payload = new byte[2];
				ByteConverter.WriteUInt16(packetType, payload, 0);
			}
			else if (payload.Length < 2)
			{
				throw new ArgumentException("SmartPacket payload too short (packet type " + packetType.ToString() + ")");
			}
			byte smartCommand = 213;
			DeviceFrame frame = this.ExecuteCommand(WriteCommand, smartCommand, sequence, payload, 2, 1500, false);
			if (frame.Address != sequence)
			{
				throw new ProtocolException("FlashCmd SmartPacket response has wrong seqNum");
			}
			return frame.Payload;
		}

		/// <summary>
		/// The payload is a 32-bit address and a 32-bit length, then data, so data can be at most
		/// 2552 bytes. The frame address is the low 16 bits of address + 33. For example, address
		/// 65536 gives 33.
		/// </summary>
		private void SendFirmwarePacket(uint address, uint length, byte[] data)
		{
			if (data.Length + 8 > MaxPayloadSize)
			{
				throw new ArgumentException("Firwmare packet over IrDA cannot exceed " + 2552.ToString());
			}
			byte[] packet = new byte[8 + data.Length];
			ByteConverter.WriteUInt32(address, packet, 0);
			ByteConverter.WriteUInt32(length, packet, 4);
			Array.Copy(data, 0, packet, 8, data.Length);
			byte firmwareCommand = 208;
			ushort sequence = (ushort)(address + 33U & 65535U);
			this.ExecuteCommand(WriteCommand, firmwareCommand, sequence, packet, 0, 1500, false);
		}

		/// <summary>
		/// Type 80 with Sequence 0 sends a firmware packet and returns a type-32 response echoing
		/// the request's fields. Type 85 sends a smart packet, and the first two reply bytes become
		/// response.Sequence. Any other request throws NotImplementedException, which this loop
		/// does not catch.
		/// </summary>
		public Packet SendCommand(Packet request, int attempts = -1)
		{
			Packet response = new Packet(0, 0);
			Exception ex = null;
			// The default is 3 attempts. The loop also stops once more than 5000 ms have passed
			// since entry, and then the most recent caught error is thrown.
			if (attempts < 1)
			{
				attempts = 3;
			}
			this.timer.Restart();
			for (int i = 0; i < attempts; i++)
			{
				this.waiter(0);
				try
				{
					switch (request.Type)
					{
					case 80:
						if (request.Sequence == 0)
						{
							this.SendFirmwarePacket(request.Param1, request.Param2, request.Payload);
							response.Type = 32;
							response.Timeout = request.Type;
							response.Param1 = request.Param1;
							response.Param2 = request.Param2;
							response.Sequence = request.Sequence;
							response.SmartSequence = request.SmartSequence;
							return response;
						}
						break;
					case 85:
					{
						if (request.Payload == null)
						{
							request.Payload = new byte[0];
						}
						response.Payload = this.SendSmartPacket(request.Sequence, request.SmartSequence, request.Payload);
						ushort replyType = ByteConverter.ToUInt16(response.Payload, 0);
						response.Type = 32;
						response.Sequence = replyType;
						response.SmartSequence = request.SmartSequence;
						return response;
					}
					}
					throw new NotImplementedException("WebHead Cmd " + request.Type.ToString() + " not implemented for the Encoder 10");
				}
				catch (AccessDeniedException ex2)
				{
					ex = ex2;
					this.waiter(333);
				}
				catch (ProtocolException ex3)
				{
					ex = ex3;
				}
				if (this.timer.ElapsedMilliseconds > 5000L)
				{
					break;
				}
			}
			throw ex;
		}

		public void SetValidator(ResponseValidator validator)
		{
		}

		public CancelCallback GetStep()
		{
			return this.waiter;
		}

		/// <summary>
		/// Public product identifier for this encoder.
		/// </summary>
		public const int ProductId = 324;

		/// <summary>
		/// Largest payload accepted for firmware chunks, smart packets and firmware packets
		/// (including their 8-byte prefix).
		/// </summary>
		public const int MaxPayloadSize = 2560;

		private const int ResponseTimeout = 1000;

		private const bool DebugEnabled = false;

		/// <summary>
		/// Largest transfer per framed memory request.
		/// </summary>
		private const int LargeChunkSize = 2048;

		/// <summary>
		/// Command byte for framed memory writes, smart packets and firmware packets.
		/// </summary>
		private const byte WriteCommand = 16;

		/// <summary>
		/// Result codes with their own exceptions in ExecuteCommand.
		/// </summary>
		private const int StatusBusy = 7;

		private const int StatusDenied = 8;

		private const int StatusNoResponse = 15;

		private DeviceLink link;

		/// <summary>
		/// Cached by GetVersion after the first valid read.
		/// </summary>
		private DeviceId deviceId;

		/// <summary>
		/// Shared by SendCommand(Packet), WaitForKey and WaitForKeyRemoval, each of which restarts
		/// it on entry.
		/// </summary>
		private Stopwatch timer;

		/// <summary>
		/// Marks the last key ID refresh. Stopping it forces the next refresh.
		/// </summary>
		private Stopwatch idPollTimer;

		/// <summary>
		/// Times each 64-byte write in WritePackets.
		/// </summary>
		private Stopwatch sendTimer;

		/// <summary>
		/// Last key ID read, or null when no valid key answered.
		/// </summary>
		private DeviceId keyId;

		private CancelCallback waiter;
	}
}
