// Stands in for the LED driver board (USB HID): its config, LED parameters and idle/impact pulses.
using System;
using System.Collections.Generic;
using Obsidian.Services.Devices;
using Obsidian.Utils;

namespace ObsidianDevice
{
	public class StandInLedDriver : StandInDevice
	{
		public const int LedCount = 4;
		/// <summary>
		/// Per LED: intensity Low and High (a byte each), Low.On, Low.Off, High.On, High.Off;
		/// then Rise, On, Fall, Off and Repetitions. The layout LedDevice.SetPulses sends.
		/// </summary>
		const int LedBlockLength = 10;
		const int PulseLength = LedCount * LedBlockLength + 10;

		/// <summary>
		/// UID, VBat, Overdrive.
		/// </summary>
		readonly short[] _config = new short[3];
		/// <summary>
		/// Period, then On and Off of each LED.
		/// </summary>
		readonly short[] _parameters = new short[1 + 2 * LedCount];
		/// <summary>
		/// The pulses in use, by pulse type, and those stored to survive a reset.
		/// </summary>
		Dictionary<byte, byte[]> _pulses = new Dictionary<byte, byte[]>();
		Dictionary<byte, byte[]> _storedPulses = new Dictionary<byte, byte[]>();

		public StandInLedDriver(int hardwareId, Version firmware, string serialNumber, string securityKey)
			: base(hardwareId, firmware, serialNumber, securityKey)
		{
		}

		/// <summary>
		/// The pulse type last started, if any.
		/// </summary>
		public byte? RunningPulse { get; private set; }

		protected override void Answer(byte command, byte[] data)
		{
			switch (command)
			{
				case LedDevice.GetConfigCommandCode:
					foreach (var value in _config)
						Reply(value);
					break;
				case LedDevice.SetConfigCommandCode:
					for (int i = 0; i < _config.Length; i++)
						_config[i] = data.ToInt16(i * 2);
					Acknowledge(command);
					break;
				case LedDevice.GetParametersCommandCode:
					foreach (var value in _parameters)
						Reply(value);
					break;
				case LedDevice.SetParametersCommandCode:
					for (int i = 0; i < Math.Min(_parameters.Length, data.Length / 2); i++)
						_parameters[i] = data.ToInt16(i * 2);
					Acknowledge(command);
					break;
				case LedDevice.GetPulsesCommandCode:
					var pulse = Pulse(_pulses, data[0]);
					for (int i = 0; i < LedCount; i++)
						Reply(pulse[i * LedBlockLength + 1], pulse[i * LedBlockLength]);
					for (int i = LedCount * LedBlockLength; i < PulseLength; i += 2)
						Reply(pulse.ToInt16(i));
					break;
				case LedDevice.SetPulsesCommandCode:
					var leds = (data.Length - 1 - 10) / LedBlockLength;
					var target = Pulse(_pulses, data[0]);
					Buffer.BlockCopy(data, 1, target, 0, Math.Min(leds, LedCount) * LedBlockLength);
					Buffer.BlockCopy(data, 1 + leds * LedBlockLength, target, LedCount * LedBlockLength, 10);
					Acknowledge(command);
					break;
				case LedDevice.StorePulsesCommandCode:
					_storedPulses = Copy(_pulses);
					Acknowledge(command);
					break;
				case LedDevice.StartPulsesCommandCode:
					RunningPulse = data[0];
					break;
				default:
					base.Answer(command, data);
					break;
			}
		}

		/// <summary>
		/// The board restarts with the pulses last stored.
		/// </summary>
		protected override void OnReset()
		{
			_pulses = Copy(_storedPulses);
			RunningPulse = null;
		}

		static byte[] Pulse(Dictionary<byte, byte[]> pulses, byte pulseType)
		{
			byte[] pulse;
			if (!pulses.TryGetValue(pulseType, out pulse))
				pulses[pulseType] = pulse = new byte[PulseLength];
			return pulse;
		}

		static Dictionary<byte, byte[]> Copy(Dictionary<byte, byte[]> pulses)
		{
			var copy = new Dictionary<byte, byte[]>();
			foreach (var pair in pulses)
				copy[pair.Key] = (byte[]) pair.Value.Clone();
			return copy;
		}
	}
}
