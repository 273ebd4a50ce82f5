namespace Obsidian.Utils
{
	/// <summary>
	/// CRC-16/CCITT-FALSE (polynomial 0x1021, initial value 0xFFFF, no reflection, no final XOR)
	/// of the bytes added since construction or the last Reset; the sound board answers its CRC
	/// check of a flash range with the same sum.
	/// </summary>
	public class CheckSum16Computer
	{
		const ushort Polynomial = 0x1021;
		const ushort InitialValue = 0xFFFF;

		ushort _crc = InitialValue;

		public void Reset()
		{
			_crc = InitialValue;
		}

		public void AddBytes(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				_crc ^= (ushort) (buffer[i] << 8);
				for (int bit = 0; bit < 8; bit++)
				{
					_crc = (_crc & 0x8000) != 0 ? (ushort) ((_crc << 1) ^ Polynomial) : (ushort) (_crc << 1);
				}
			}
		}

		public ushort GetCrc()
		{
			return _crc;
		}
	}
}
