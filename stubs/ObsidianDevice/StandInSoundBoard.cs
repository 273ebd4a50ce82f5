// Stands in for the light-saber sound board (USB HID): its flash, where LightSaberConfigurator
// writes the sound files, and its motion/impact/lockup parameters.
using System;
using Obsidian.Services.Devices;
using Obsidian.Utils;

namespace ObsidianDevice
{
	public class StandInSoundBoard : StandInDevice
	{
		public const int SectorLength = 4096;
		public const int BlockLength = 1024;

		/// <summary>
		/// The seven parameter bytes in the order LightSaberDevice.WriteConfiguration sends them.
		/// </summary>
		readonly byte[] _parameters = new byte[7];

		public StandInSoundBoard(int hardwareId, Version firmware, string serialNumber, string securityKey, int flashSize)
			: base(hardwareId, firmware, serialNumber, securityKey)
		{
			Flash = new byte[flashSize];
			Erase(0, flashSize);
		}

		public byte[] Flash { get; private set; }

		protected override void Answer(byte command, byte[] data)
		{
			switch (command)
			{
				case LightSaberDevice.ClearFlashCommandCode:
					Erase(0, Flash.Length);
					Acknowledge(command);
					break;
				case LightSaberDevice.ClearSectorCommandCode:
					Erase(ToInt24(data, 0) / SectorLength * SectorLength, SectorLength);
					Acknowledge(command);
					break;
				case LightSaberDevice.Write1kCommandCode:
					Program(ToInt24(data, 0), data, 3, BlockLength);
					Acknowledge(command);
					break;
				case LightSaberDevice.WriteLessCommandCode:
					Program(ToInt24(data, 0), data, 6, ToInt24(data, 3));
					Acknowledge(command);
					break;
				case LightSaberDevice.CheckCrcSectorCommandCode:
					var crc = new CheckSum16Computer();
					crc.AddBytes(Flash, ToInt24(data, 0), ToInt24(data, 3));
					Reply(OBitConverter.GetBytes(crc.GetCrc()));
					break;
				case LightSaberDevice.GetParameterCommandCode:
					for (int i = 0; i < _parameters.Length; i += 2)
						Reply(_parameters[i], i + 1 < _parameters.Length ? _parameters[i + 1] : (byte) 0);
					break;
				case LightSaberDevice.SetParameterCommandCode:
					Buffer.BlockCopy(data, 0, _parameters, 0, _parameters.Length);
					Acknowledge(command);
					break;
				default:
					base.Answer(command, data);
					break;
			}
		}

		/// <summary>
		/// Erased flash reads 0xFF.
		/// </summary>
		void Erase(int address, int length)
		{
			for (int i = address; i < Math.Min(address + length, Flash.Length); i++)
				Flash[i] = 0xFF;
		}

		/// <summary>
		/// Programming only clears bits, so a range holds what was written only after an erase.
		/// </summary>
		void Program(int address, byte[] data, int offset, int length)
		{
			for (int i = 0; i < length; i++)
				Flash[address + i] &= data[offset + i];
		}
	}
}
