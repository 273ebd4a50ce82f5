// Stands in for the USB HID hardware that Obsidian reaches through IRawDevice (HidDevice on
// Windows): it answers the command bytes that Obsidian.Services.Devices.Device writes with one
// 2-byte input report per reply, numbers big-endian as OBitConverter writes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obsidian.Services;
using Obsidian.Services.Devices;
using Obsidian.Services.Hid;
using Obsidian.Utils;

namespace ObsidianDevice
{
	/// <summary>
	/// What every board answers: its hardware id and firmware version, serial number and security
	/// key, all as BCD digits. Replies wait in a queue until they are read, as input reports do.
	/// </summary>
	public class StandInDevice : IRawDevice
	{
		/// <summary>
		/// Data bytes of an input report (the report ID byte left out).
		/// </summary>
		public const int ReportLength = 2;

		readonly Queue<byte[]> _replies = new Queue<byte[]>();

		public StandInDevice(int hardwareId, Version firmware, string serialNumber, string securityKey)
		{
			HardwareId = hardwareId;
			Firmware = firmware;
			SerialNumber = serialNumber;
			SecurityKey = securityKey;
			IsConnected = true;
		}

		public int HardwareId { get; private set; }
		public Version Firmware { get; private set; }
		/// <summary>
		/// Eight digits each, sent as two reports.
		/// </summary>
		public string SerialNumber { get; private set; }
		public string SecurityKey { get; private set; }

		/// <summary>
		/// The command codes received, in order.
		/// </summary>
		public List<byte> Commands { get; } = new List<byte>();

		public bool IsConnected { get; private set; }

		public event EventHandler<RawDeviceEventArgs> DataEvent;

		public Task WriteDataAsync(byte[] data, int length = -1, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (!IsConnected)
				throw new DeviceIsNotConnectedException();
			var report = BufferUtils.Section(data, 0, length == -1 ? data.Length : length);
			DataEvent?.Invoke(this, new RawDeviceEventArgs { Buffer = report, TransmisionType = TransmisionType.Write });
			Commands.Add(report[0]);
			Answer(report[0], BufferUtils.Section(report, 1, report.Length - 1));
			return Task.FromResult(0);
		}

		public Task<byte[]> ReadDataAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			if (!IsConnected)
				throw new DeviceIsNotConnectedException();
			if (_replies.Count == 0)
			{
				// Nothing to read: HidDevice gives up after its read timeout and drops the device.
				IsConnected = false;
				throw new ConnectionLostException();
			}
			var report = _replies.Dequeue();
			DataEvent?.Invoke(this, new RawDeviceEventArgs { Buffer = report, TransmisionType = TransmisionType.Read });
			return Task.FromResult(report);
		}

		public void Dispose()
		{
			IsConnected = false;
		}

		protected virtual void Answer(byte command, byte[] data)
		{
			switch (command)
			{
				case Device.ResetCommandCode:
					_replies.Clear();
					OnReset();
					break;
				case Device.ByeCommandCode:
					_replies.Clear();
					break;
				case Device.GetIdCommandCode:
					Reply(PackBcd(new[] { HardwareId, Firmware.Major, Firmware.Minor, Firmware.Build }));
					break;
				case Device.GetSerialNumberCommandCode:
					ReplyDigits(SerialNumber);
					break;
				case Device.GetSecurityKeyCommandCode:
					ReplyDigits(SecurityKey);
					break;
			}
		}

		protected virtual void OnReset()
		{
		}

		/// <summary>
		/// Queues one report: the bytes given, zero-padded to the report length.
		/// </summary>
		protected void Reply(params byte[] bytes)
		{
			var report = new byte[Math.Max(ReportLength, bytes.Length)];
			Buffer.BlockCopy(bytes, 0, report, 0, bytes.Length);
			_replies.Enqueue(report);
		}

		protected void Reply(short value)
		{
			Reply(OBitConverter.GetBytes(value));
		}

		/// <summary>
		/// A command that changes the board is answered with one report echoing its code.
		/// </summary>
		protected void Acknowledge(byte command)
		{
			Reply(new[] { command });
		}

		void ReplyDigits(string digits)
		{
			var bytes = PackBcd(digits.Select(c => c - '0').ToArray());
			for (int i = 0; i < bytes.Length; i += ReportLength)
				Reply(BufferUtils.Section(bytes, i, ReportLength));
		}

		/// <summary>
		/// Two digits a byte, high nibble first.
		/// </summary>
		static byte[] PackBcd(int[] digits)
		{
			var bytes = new byte[(digits.Length + 1) / 2];
			for (int i = 0; i < digits.Length; i++)
				bytes[i / 2] |= (byte) (i % 2 == 0 ? digits[i] << 4 : digits[i]);
			return bytes;
		}

		protected static int ToInt24(byte[] data, int offset)
		{
			return (data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2];
		}
	}
}
