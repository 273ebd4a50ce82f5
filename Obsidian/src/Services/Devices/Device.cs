/*
 * Wraps a raw HID device and speaks a one-byte command protocol to it. Each request is a command
 * code followed by optional payload bytes, written through the raw device, and replies are read as
 * packets whose bytes are split into BCD nibbles and joined as digits. The update methods cache
 * serial number, security key, hardware id and firmware version in properties, and the copy
 * constructor carries these values over to a new wrapper on the same raw device. Bye lets
 * subclasses veto the final command, and Dispose releases the raw device only when this instance
 * owns it.
 */
namespace Obsidian.Services.Devices {
  using Obrivan.Utils;
  using Obsidian.Services.Hid;
  using Obsidian.Utils;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Threading.Tasks;

  public class Device : IDisposable {
    public const byte ResetCommandCode = 0;
    public const byte GetSerialNumberCommandCode = 1;
    public const byte GetSecurityKeyCommandCode = 2;
    public const byte GetIdCommandCode = 3;
    public const byte ByeCommandCode = 7;

    private readonly bool _hidDeviceOwner;
    /// <summary>
    /// Holds the second byte of the last packet read by ReadByte, so two consecutive ReadByte calls
    /// consume one packet; null means the next call reads a new packet.
    /// </summary>
    private byte? availableByte = null;
    private IRawDevice _RawDevice;
    private string _SerialNumber;
    private double _SecurityKey;
    private Version _FirmwareVersion;
    private int _HardwareId;

    public IRawDevice RawDevice { get => _RawDevice; set => _RawDevice = value; }

    public Device(IRawDevice rawDevice, bool hidDeviceOwner = true) {
      this._hidDeviceOwner = hidDeviceOwner;
      this.RawDevice = rawDevice;
    }
    /// <summary>
    /// Shares the same raw device and copies its cached identity; choose hidDeviceOwner so that one
    /// wrapper disposes it.
    /// </summary>
    public Device(Device preDevice, bool hidDeviceOwner) : this(preDevice.RawDevice, hidDeviceOwner) {
      this.FirmwareVersion = preDevice.FirmwareVersion;
      this.HardwareId = preDevice.HardwareId;
      this.SerialNumber = preDevice.SerialNumber;
      this.SecurityKey = preDevice.SecurityKey;
    }
    public async Task Reset() {
      await this.RawDevice.WriteDataAsync(this.BuildBuffer(ResetCommandCode));
    }

    public string SerialNumber { get => _SerialNumber; set => _SerialNumber = value; }
    public async Task UpdateSerialNumbar() {
      await this.RawDevice.WriteDataAsync(this.BuildBuffer(GetSerialNumberCommandCode));
      // Both reads are started before awaiting, and their digits are joined in packet order, e.g.
      // packets {0x12,0x34} and {0x56} give "123456".
      var reads = this.ReadAll(2);
      await Task.WhenAll(reads);
      this.SerialNumber = reads.SelectMany(b => this.UnpackBcd(b.Result)).Select(b => b.ToString(CultureInfo.InvariantCulture)).Aggregate("");
      // This check reads HardwareId and FirmwareVersion as set by UpdateId, so it only matches if
      // UpdateId ran first and stored 15 in every field.
      if (this.SerialNumber.StartsWith("1212") && this.HardwareId == 0xF && this.FirmwareVersion == new Version(0xF, 0xF, 0xF)) {
        this.HardwareId = 2;
        this.FirmwareVersion = new Version(1, 3, 0);
      }
    }
    public Task<byte[]>[] ReadAll(int packets) {
      return Enumerable.Range(0, packets).Select(_ => this.RawDevice.ReadDataAsync()).ToArray();
    }
    protected async Task<Int16> ReadInt16() {
      var buffer = await this.RawDevice.ReadDataAsync();
      return buffer.ToInt16(0);
    }
    protected async Task<byte> ReadByte() {
      if (this.availableByte == null) {
        var buffer = await this.RawDevice.ReadDataAsync();
        this.availableByte = buffer[1];
        return buffer[0];
      }
      var b = this.availableByte.Value;
      this.availableByte = null;
      return b;
    }

    public double SecurityKey { get => _SecurityKey; set => _SecurityKey = value; }

    public async Task UpdateSecurityKey() {
      await this.RawDevice.WriteDataAsync(this.BuildBuffer(0x02));
      var buffer = new byte[2][];
      buffer[0] = await this.RawDevice.ReadDataAsync();
      buffer[1] = await this.RawDevice.ReadDataAsync();
      // Digits are joined in read order and parsed, e.g. bytes 0x01 and 0x50 give "0150", which
      // parses as 150.
      this.SecurityKey = double.Parse(buffer.SelectMany(this.UnpackBcd).Select(b => b.ToString(CultureInfo.InvariantCulture)).Aggregate(""));
    }

    public Version FirmwareVersion { get => _FirmwareVersion; set => _FirmwareVersion = value; }
    public int HardwareId { get => _HardwareId; set => _HardwareId = value; }

    public async Task UpdateId() {
      await this.RawDevice.WriteDataAsync(this.BuildBuffer(GetIdCommandCode));
      var buffer = await this.RawDevice.ReadDataAsync();
      // Only the first four nibbles are used: the high nibble of byte 0 is the hardware id, and
      // the next three are major, minor and build; a reply shorter than two bytes throws.
      var id = this.UnpackBcd(buffer);
      this.HardwareId = id[0];
      this.FirmwareVersion = new Version(id[1], id[2], id[3]);
    }

    private IEnumerable<byte> UnpackBcd(Task<byte[]> b) => this.UnpackBcd(b.Result);
    /// <summary>
    /// Splits each byte into its high nibble, then its low nibble, so 0x4F becomes {4, 15}; no
    /// nibble is checked to be below 10.
    /// </summary>
    private byte[] UnpackBcd(byte[] rawData) {
      var ret = new byte[rawData.Length * 2];
      for (int i = 0; i < rawData.Length; i++) {
        ret[i * 2] = (byte)((rawData[i] & 0xF0) >> 4);
        ret[(i * 2) + 1] = (byte)(rawData[i] & 0x0F);
      }
      return ret;
    }

    /// <summary>
    /// Places the command code at index 0 and appends payloads in argument order, e.g.
    /// BuildBuffer(3, {0xA}, {0xB,0xC}) gives {3,0xA,0xB,0xC}.
    /// </summary>
    public byte[] BuildBuffer(byte commandCode, params byte[][] data) {
      var buffer = new byte[1 + data.Sum(b => b.Length)];
      var offset = 1;
      buffer[0] = commandCode;
      foreach (var b in data) {
        Buffer.BlockCopy(b, 0, buffer, offset, b.Length);
        offset += b.Length;
      }
      return buffer;
    }
    public async Task Bye() {
      if (await this.OnBye()) {
        await this.RawDevice.WriteDataAsync(this.BuildBuffer(ByeCommandCode));
      }
    }
    /// <summary>
    /// Subclasses can override this to return false, which skips sending the bye command.
    /// </summary>
    protected virtual Task<bool> OnBye() {
      return Task.FromResult(true);
    }

    #region IDisposable Members

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Wrappers created with hidDeviceOwner false leave the raw device open for its owner.
    /// </summary>
    protected virtual void Dispose(bool bDisposing) {
      if (this._hidDeviceOwner) {
        this.RawDevice.Dispose();
      }
    }
    #endregion
  }
}
