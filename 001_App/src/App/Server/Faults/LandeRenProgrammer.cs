/*
 * Talks to a programmer device over a DeviceLink in two framings. Raw 8-byte-header frames go
 * through SendCommand and ReadResponse, and ExecuteNamed wraps them with input draining and up to
 * five attempts. PacketFrame objects go through SendFrameWithRetry, which the firmware upload
 * uses. Lock operations either issue named commands or hand this object to LockController. Reports
 * the device sends on its own, such as lock in and out events, are consumed while input is
 * drained, or watched for directly by TryReadLock and IsLockRemoved.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using App.Credentials;
using DeviceProtocol;
using NordeVel.KeyApi;
using Codec;
using Nordevel;

namespace App.Server.Faults
{
	public class LandeRenProgrammer : IKnobDevice, IProgrammer
	{
		/// <summary>
		/// With no waiter given, Thread.Sleep is used, so waiter calls really block for the given
		/// milliseconds.
		/// </summary>
		public LandeRenProgrammer(DeviceLink link)
		{
			this.link = link;
			this.waiter = Thread.Sleep;
		}

		public LandeRenProgrammer(DeviceLink link, CancelCallback waiter)
		{
			this.link = link;
			this.waiter = waiter;
		}

		public void Disconnect()
		{
			this.link.Close();
		}

		/// <summary>
		/// Reads until one read waits the full timeout and gets nothing, so even a quiet link costs
		/// one timeout. The 102nd read throws ProtocolException.
		/// </summary>
		public void DrainInput(int timeout = 1000)
		{
			int attempts = 0;
			byte[] data = null;
			do
			{
				this.waiter(0);
				data = this.link.ReadReport(timeout);
				if (data != null)
				{
					this.HandleUnsolicited(data);
				}
				if (attempts++ > 100)
				{
					throw new ProtocolException("Purge failed");
				}
			}
			while (data != null);
		}

		/// <summary>
		/// Only reports whose first byte is 2 are parsed. Lock in and out events with a 12-byte
		/// payload, address 0 and no error are logged. The report is discarded in every case.
		/// </summary>
		private void HandleUnsolicited(byte[] data)
		{
			if (data[0] == 2)
			{
				EventFrame frame = EventFrame.Parse(data, 0);
				if (frame.PayloadLength == 12 && frame.Address == 0 && frame.ErrorCode == 0)
				{
					if (frame.Status == LandeRenProgrammer.EventLockIn)
					{
						SupportLog.log("Ignore lock IN event", true, false);
						return;
					}
					if (frame.Status == LandeRenProgrammer.EventLockOut)
					{
						SupportLog.log("Ignore lock OUT event", true, false);
					}
				}
			}
		}

		/// <summary>
		/// Errors from ExecuteNamed propagate. Only a LockException from parsing is retried, once,
		/// after draining input for 250 ms.
		/// </summary>
		public LockResponse ReadLockId()
		{
			int attempts = 0;
			LockResponse result;
			for (;;)
			{
				attempts++;
				DeviceFrame frame = this.ExecuteNamed("readLockID", LandeRenProgrammer.LockCommandClass, LandeRenProgrammer.CommandReadLockId, 0, null, null);
				try
				{
					result = LockResponse.FromBytes(frame.Payload);
				}
				catch (LockException ex)
				{
					if (attempts >= 2)
					{
						throw ex;
					}
					SupportLog.log("retrying due to corrupt lock ID", true, false);
					this.DrainInput(250);
					continue;
				}
				break;
			}
			return result;
		}

		public void ThrowNotSupported()
		{
			throw new ArgumentException();
		}

		/// <summary>
		/// Nothing is sent here. It waits for one report matching command, so it can catch
		/// device-initiated lock events. A status of -1 keeps ReadResponse on its ordinary body
		/// path. No response or a malformed one gives null.
		/// </summary>
		public DeviceFrame ExecuteQuick(int command, int timeout = 500)
		{
			try
			{
				return this.ReadResponse(command, -1, timeout, null);
			}
			catch (NoResponseException)
			{
				return null;
			}
			catch (MalformedResponseException)
			{
				return null;
			}
		}

		private void SendFrame(PacketFrame frame)
		{
			this.link.Write(frame.ToBytes(), 0);
		}

		/// <summary>
		/// After the 8-byte header, the body wait is capped at 100 ms. A body is read only when
		/// ErrorCode is zero and the length is positive.
		/// </summary>
		private PacketFrame ReceiveFrame(int timeout)
		{
			ByteStream stream = new ByteStream(this.link, timeout);
			byte[] header = new byte[8];
			stream.Read(header, 0, header.Length);
			PacketFrame frame = new PacketFrame("response", 0, 0);
			// ReadHeader fills the frame's fields and returns the body length. The CRC follows the
			// body as two more bytes.
			int length = frame.ReadHeader(header);
			if (frame.ErrorCode == 0 && length > 0)
			{
				byte[] body = new byte[length + 2];
				if (stream.TimeoutMs > 100)
				{
					stream.TimeoutMs = 100;
				}
				stream.Read(body, 0, body.Length);
				ushort actual = ByteConverter.Crc16(body, 0, length);
				ushort expected = ByteConverter.ToUInt16(body, length);
				if (actual != expected)
				{
					throw new MalformedResponseException();
				}
				frame.Payload = new byte[length];
				Array.Copy(body, 0, frame.Payload, 0, length);
			}
			else
			{
				frame.Payload = new byte[0];
			}
			return frame;
		}

		/// <summary>
		/// Tries up to request.MaxAttempts times within 5 s overall, draining input before each
		/// retry. Malformed replies are always retried. PacketFrame.CheckResponse decides whether a
		/// reply is an error and whether it may be retried.
		/// </summary>
		public PacketFrame SendFrameWithRetry(PacketFrame request, int mode)
		{
			if (request.DebugName == "")
			{
				throw new ArgumentException("DebugName was not set!");
			}
			// This placeholder is thrown unchanged when MaxAttempts is zero or less.
			Exception ex = new ProtocolException("unknown error");
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Restart();
			for (int i = 0; i < request.MaxAttempts; i++)
			{
				this.waiter(0);
				if (stopwatch.ElapsedMilliseconds >= 5000L)
				{
					SupportLog.log("Taking too long. Lock was probably removed", true, false);
					throw new CommunicationException();
				}
				if (i > 0)
				{
					SupportLog.log(string.Format("Retrying {0} (attempt {1} of {2}) due to {3} {4}", new object[]
					{
						request.DebugName,
						i + 1,
						request.MaxAttempts,
						ex.GetType().Name,
						ex.Message
					}), true, false);
					this.DrainInput(250);
				}
				this.SendFrame(request);
				PacketFrame response;
				try
				{
					// Each attempt waits up to 6000 ms for the reply header. The overall 5 s check
					// is made only at the start of each attempt.
					response = this.ReceiveFrame(6000);
				}
				catch (MalformedResponseException ex2)
				{
					ex = ex2;
					continue;
				}
				bool canRetry;
				(ex, canRetry) = PacketFrame.CheckResponse(request, response, mode);
				if (ex == null)
				{
					if (i > 1)
					{
						SupportLog.log(string.Format("{0} succeeded after retry", request.DebugName), true, false);
					}
					return response;
				}
				if (!canRetry)
				{
					break;
				}
			}
			throw ex;
		}

		/// <summary>
		/// Each of 5 attempts calls the waiter with 0, drains input for 125 ms, sends, and reads
		/// the reply with a 3000 ms limit. ProtocolException is logged under name and retried. When
		/// all attempts fail, CommunicationException is thrown.
		/// </summary>
		public DeviceFrame ExecuteNamed(string name, int command, int status, int address, byte[] payload = null, ProgressCallback progress = null)
		{
			DeviceFrame frame = null;
			for (int i = 5; i > 0; i--)
			{
				this.waiter(0);
				this.DrainInput(125);
				if (progress != null)
				{
					progress(0, 100);
				}
				this.SendCommand(command, status, address, payload);
				try
				{
					frame = this.ReadResponse(command, status, 3000, progress);
				}
				catch (ProtocolException ex)
				{
					SupportLog.log(string.Concat(new string[]
					{
						name,
						" failed due to: ",
						ex.GetType().Name,
						" ",
						ex.Message
					}), true, false);
				}
				if (frame != null)
				{
					break;
				}
			}
			if (frame == null)
			{
				throw new CommunicationException();
			}
			return frame;
		}

		/// <summary>
		/// Same layout as the encoder frames: six header bytes, their CRC16, then payload and
		/// payload CRC. It is written to the link in a single call.
		/// </summary>
		private void SendCommand(int command, int status, int address, byte[] payload)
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
			ByteConverter.WriteUInt16(ByteConverter.Crc16(frame, 0, offset), frame, offset);
			offset += 2;
			if (payload != null)
			{
				Array.Copy(payload, 0, frame, offset, length);
				offset += length;
				ByteConverter.WriteUInt16(ByteConverter.Crc16(payload, 0, length), frame, offset);
				offset += 2;
			}
			this.link.Write(frame, 0);
		}

		/// <summary>
		/// Checks run in this order: the command echo, the result code (15 means no response), an
		/// all-zero header, then the size limit. Status is used only to pick how the body is
		/// collected.
		/// </summary>
		private DeviceFrame ReadResponse(int command, int status, int timeout, ProgressCallback progress = null)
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
			ByteConverter.ToHex(header, true, -1, 8);
			bool allZero = true;
			for (offset = 0; offset < 8; offset++)
			{
				if (header[offset] != 0)
				{
					allZero = false;
					break;
				}
			}
			if (frame.Command != command)
			{
				throw new MalformedResponseException();
			}
			if (frame.Result != 0)
			{
				if (frame.Result == 15)
				{
					throw new NoResponseException();
				}
				throw new MalformedResponseException();
			}
			else
			{
				if (allZero)
				{
					throw new MalformedResponseException();
				}
				if (length > 16384)
				{
					throw new ProtocolException("Insane response size: " + length.ToString());
				}
				if (length > 0)
				{
					byte[] body = new byte[length + 2];
					int position = 56;
					// Lock block reads and key writes arrive as 7-byte pieces, one per report,
					// starting at body offset 0. Other replies start at 56 and advance by
					// PacketSize per report.
					if (command == LandeRenProgrammer.LockCommandClass && (status == LandeRenProgrammer.CommandReadBlock || status == LandeRenProgrammer.CommandSetKey))
					{
						position = 0;
					}
					while (position < body.Length)
					{
						if (progress != null)
						{
							progress(position, body.Length);
						}
						byte[] packet = this.link.ReadReport(1000);
						if (packet == null)
						{
							throw new NoResponseException();
						}
						if (command == LandeRenProgrammer.LockCommandClass && (status == LandeRenProgrammer.CommandReadBlock || status == LandeRenProgrammer.CommandSetKey))
						{
							Array.Copy(packet, 0, body, position, 7);
							// Collection stops at a piece whose first byte is EndMarker for
							// ReadBlock or KeyEndMarker for SetKey, or at position 42 for SetKey.
							// Example: SetKey with no marker stops at 42 and returns 49 bytes,
							// with no CRC check.
							if ((command == LandeRenProgrammer.LockCommandClass && status == LandeRenProgrammer.CommandReadBlock && body[position] == LandeRenProgrammer.EndMarker) || (status == LandeRenProgrammer.CommandSetKey && body[position] == LandeRenProgrammer.KeyEndMarker) || (status == LandeRenProgrammer.CommandSetKey && position == 42))
							{
								frame.Payload = new byte[position + 7];
								Array.Copy(body, frame.Payload, frame.Payload.Length);
								return frame;
							}
							position += 7;
						}
						else
						{
							Array.Copy(packet, 0, body, position, packet.Length);
							position += LandeRenProgrammer.PacketSize;
						}
					}
					// Progress gets the position for each report, and one final call with the full
					// body length.
					if (progress != null)
					{
						progress(body.Length, body.Length);
					}
					// The bytes after the 8-byte header are copied to the start of body, and
					// TryRead has 1000 ms for the rest before the trailing CRC is checked.
					int received = header.Length - 8;
					if (received > body.Length)
					{
						received = body.Length;
					}
					Array.Copy(header, 8, body, 0, received);
					if (!this.link.TryRead(body, received, body.Length - received, 1000))
					{
						throw new NoResponseException();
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
				else
				{
					frame.Payload = new byte[0];
				}
				return frame;
			}
		}

		/// <summary>
		/// Uses command class 1, command 0. The ID starts at payload byte 4 and is cached only when
		/// valid.
		/// </summary>
		public DeviceId GetDeviceId()
		{
			if (this.deviceId == null)
			{
				DeviceFrame frame = this.ExecuteNamed("driveStatus", LandeRenProgrammer.StatusCommandClass, LandeRenProgrammer.StatusCommand, 0, null, null);
				DeviceId id = new DeviceId(frame.Payload, 4);
				if (!id.IsValid())
				{
					throw new ProtocolException("Corrupt device ID");
				}
				this.deviceId = id;
			}
			return this.deviceId;
		}

		public string GetName()
		{
			return "LandeRen Programmer II";
		}

		public void Flush()
		{
		}

		/// <summary>
		/// The image must be 131586 bytes with the expected header and product bytes. It is sent in
		/// 2560-byte frames (51 full and one of 1026) with the bank in Status and the low 16 bits in
		/// Address.
		/// </summary>
		public void ProgramFirmware(byte[] firmware, ProgressCallback progress, CancelCallback waiter)
		{
			if (firmware.Length != 131586)
			{
				throw new Exception("wrong KCG size");
			}
			if (firmware[0] != 63 || firmware[1] != 1)
			{
				throw new Exception("wrnog KCG header");
			}
			if (firmware[2] != 67)
			{
				throw new Exception("KCG header has wrong product ID");
			}
			// Drains input first so an old report is not taken as a reply to the first chunk.
			this.DrainInput(125);
			PacketFrame request = new PacketFrame("SendProgrammerFW", 6, 0);
			request.Payload = new byte[2560];
			int offset = 0;
			int total = firmware.Length;
			progress(0, total);
			while (offset < total)
			{
				waiter(0);
				int count = total - offset;
				if (count > 2560)
				{
					count = 2560;
				}
				// The offset is split into a bank in Status and the low 16 bits in Address.
				// Example: offset 130560 gives Status 1 and Address 65024.
				request.Address = (offset & 65535);
				request.Status = (offset >> 16 & 255);
				// The buffer is reallocated only for the short final chunk, since the whole
				// payload array is sent.
				if (request.Payload.Length != count)
				{
					request.Payload = new byte[count];
				}
				Array.Copy(firmware, offset, request.Payload, 0, request.Payload.Length);
				this.SendFrameWithRetry(request, 0);
				offset += count;
				progress(offset, total);
			}
		}

		/// <summary>
		/// Returns null when the lock's reply is a locked reply.
		/// </summary>
		public LockSummary ReadLockSummary()
		{
			LockResponse response = this.ReadLockId();
			if (response.IsLockedReply())
			{
				return null;
			}
			return LandeRenProgrammer.ToSummary(response);
		}

		/// <summary>
		/// IsUnconfigured is the opposite of HasFlag.
		/// </summary>
		private static LockSummary ToSummary(LockResponse response)
		{
			return new LockSummary
			{
				Serial = response.Serial.GetSerialBytes(),
				IsUnconfigured = !response.HasFlag(),
				LockType = response.Serial.GetLockType()
			};
		}

		/// <summary>
		/// Waits 500 ms for a lock-in event. If its payload does not parse, it drains input for 50
		/// ms and falls back to an explicit ReadLockSummary. It returns null when no lock-in event
		/// arrives or the reply is a locked reply.
		/// </summary>
		public LockSummary TryReadLock()
		{
			DeviceFrame frame = this.ExecuteQuick(LandeRenProgrammer.LockCommandClass, 500);
			if (frame != null && frame.Status == LandeRenProgrammer.EventLockIn)
			{
				try
				{
					LockResponse response = LockResponse.FromBytes(frame.Payload);
					if (!response.IsLockedReply())
					{
						return LandeRenProgrammer.ToSummary(response);
					}
				}
				catch (LockException)
				{
					this.DrainInput(50);
					return this.ReadLockSummary();
				}
			}
			return null;
		}

		public bool IsLockRemoved()
		{
			DeviceFrame frame = this.ExecuteQuick(LandeRenProgrammer.LockCommandClass, 500);
			// True only when a lock-out event arrives within 500 ms.
			return frame != null && frame.Status == LandeRenProgrammer.EventLockOut;
		}

		public void ReloadLock()
		{
			// The reply must carry at least 12 bytes. Any reports that follow are then drained for
			// 250 ms.
			DeviceFrame frame = this.ExecuteNamed("reloadLock", 2, LandeRenProgrammer.CommandReloadLock, 0, null, null);
			if (frame.Payload == null || frame.Payload.Length < 12)
			{
				SupportLog.log("reloadLandeRen response too short", true, false);
				throw new CommunicationException();
			}
			this.DrainInput(250);
		}

		public void Pause(int timeout = -1)
		{
			// The wait is at least 20 ms. Because DrainInput restarts its wait after each report,
			// it can take longer while reports keep arriving.
			if (timeout < 20)
			{
				timeout = 20;
			}
			this.DrainInput(timeout);
		}

		public byte[] ReadLockEvents(byte[] password, ProgressCallback progress)
		{
			return new LockController(this, this.GetDeviceId()).ReadEvents(password, progress);
		}

		public LockCommandResult ConfigureLockWithPassword(byte[] password, byte[] config)
		{
			LockController controller = new LockController(this, this.GetDeviceId());
			LockResponse response = controller.WriteConfig(password, config);
			SupportLog.log("gen1Configure lockResp=" + response.SubKind.ToString() + "; result=" + response.Kind.ToString(), true, false);
			// Acknowledged means success. SubKind WrongPasswordCode maps to Code189, and any other
			// SubKind maps to Code85 with the value in the message.
			if (response.IsAcknowledged())
			{
				return new LockCommandResult(LockCommandResult.ResultCode.Success, "");
			}
			if (response.SubKind == LandeRenProgrammer.WrongPasswordCode)
			{
				return new LockCommandResult(LockCommandResult.ResultCode.Code189, "WrongPassword");
			}
			return new LockCommandResult(LockCommandResult.ResultCode.Code85, "lockResp=" + response.SubKind.ToString());
		}

		public ResponseData ReadLockStatus(byte[] password)
		{
			return new LockController(this, this.GetDeviceId()).ReadStatus(password);
		}

		public void SetClock(DateTime time)
		{
		}

		public void ApplyLockSummary(LockSummary summary)
		{
		}

		public void Release()
		{
		}

		public const int ResponseLockCode = 323;

		public const int ProductId = 67;

		private const bool DebugEnabled = false;

		private const int StatusCommandClass = 1;

		private const int StatusCommand = 0;

		/// <summary>
		/// Command class for lock operations. Unsolicited lock events also arrive under this class.
		/// </summary>
		public const int LockCommandClass = 2;

		public const int EventLockIn = 16;

		public const int EventLockOut = 17;

		private const int CommandReadLockId = 18;

		public const int CommandConfigure = 20;

		public const int CommandSetPassword = 21;

		public const int CommandReadBlock = 22;

		public const int CommandSetKey = 23;

		private const int CommandReloadLock = 24;

		/// <summary>
		/// First byte of the 7-byte piece that ends a SetKey reply.
		/// </summary>
		private const int KeyEndMarker = 32;

		/// <summary>
		/// First byte of the 7-byte piece that ends a ReadBlock reply.
		/// </summary>
		private const int EndMarker = 50;

		public const int WrongPasswordCode = 14;

		public const int ResultOk = 7;

		/// <summary>
		/// Step by which ordinary multi-report bodies advance in ReadResponse.
		/// </summary>
		private const int PacketSize = 64;

		private DeviceLink link;

		private CancelCallback waiter;

		/// <summary>
		/// Cached by GetDeviceId after the first valid read.
		/// </summary>
		private DeviceId deviceId;
	}
}
