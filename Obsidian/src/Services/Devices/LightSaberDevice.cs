/*
 * Sends flash-programming and parameter commands to a light saber through the raw HID device held
 * by the Device base class. Each operation writes one buffer, built by BuildBuffer from a command
 * code and its arguments, and then awaits a reply, so every call follows a write-then-read order.
 * Reading parameters takes four reads after a single request. Addresses and lengths pass through
 * BufferUtils.TrimStart before they are sent. No state is kept here beyond the shared raw device,
 * so overlapping calls on one device could pair a reply with the wrong command.
 */
namespace Obsidian.Services.Devices
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Obrivan.Utils;
    using Obsidian.Services.Hid;
    using Obsidian.Solution;
    using Obsidian.Utils;

    public class LightSaberDevice : Device
    {
        public const int ClearFlashCommandCode = 10;
        public const int ClearSectorCommandCode = 11;
        public const int CheckCrcSectorCommandCode = 30;
        public const int Write1kCommandCode = 20;
        public const int WriteLessCommandCode = 21;
        public const int GetParameterCommandCode = 41;
        public const int SetParameterCommandCode = 42;
        public LightSaberDevice(IRawDevice rawDevice, bool hidDeviceOwner = true)
            : base(rawDevice, hidDeviceOwner)
        { }

        public LightSaberDevice(Device preDevice, bool hidDeviceOwner = true)
            : base(preDevice, hidDeviceOwner)
        { }

        /// <summary>
        /// Returns true for every instance, matching the ClearSector implementation below.
        /// </summary>
        public bool IsClearSectorSupported
        {
            get { return true; }
        }

        public async Task ClearFlash()
        {
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(ClearFlashCommandCode), -1);
            // The reply is read and discarded; awaiting it keeps the next command from being sent
            // before the device has answered.
            await this.RawDevice.ReadDataAsync();
        }

        public async Task ClearSector(int address, CancellationToken cancelToken = new CancellationToken())
        {
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(ClearSectorCommandCode, BufferUtils.TrimStart(OBitConverter.GetBytes(address), 3)));
            await this.RawDevice.ReadDataAsync();
        }

        public async Task<ushort> CheckCrc(int address, int length)
        {
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(CheckCrcSectorCommandCode, BufferUtils.TrimStart(OBitConverter.GetBytes(address), 3), BufferUtils.TrimStart(OBitConverter.GetBytes(length), 3)));
            var data = await this.RawDevice.ReadDataAsync();
            // The first two bytes of the reply are converted with OBitConverter.ToUInt16 and
            // returned as the checksum for the given address range.
            return OBitConverter.ToUInt16(data, 0);
        }

        public async Task WriteLess(int address, byte[] bytes)
        {
            Trace.WriteLine("{0},{1}".FormatStr(address, bytes.Length));
            // Unlike Write1k, this request carries the byte count, so blocks of any length can be
            // described.
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(WriteLessCommandCode, BufferUtils.TrimStart(OBitConverter.GetBytes(address), 3), BufferUtils.TrimStart(OBitConverter.GetBytes(bytes.Length), 3), bytes));
            await this.RawDevice.ReadDataAsync();
        }

        public async Task Write1k(int address, byte[] bytes)
        {
            Trace.WriteLine("{0},{1}".FormatStr(address, bytes.Length));
            // Only the address and data are sent, with no length field, in contrast to WriteLess.
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(Write1kCommandCode, BufferUtils.TrimStart(OBitConverter.GetBytes(address), 3), bytes));
            await this.RawDevice.ReadDataAsync();
        }

        public async Task UpdateParameters(LightSaberConfiguration config)
        {
            // A single GetParameter request is answered by four reads, and each read supplies two
            // settings.
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(GetParameterCommandCode));
            var bytes = await this.RawDevice.ReadDataAsync();
            config.MotionThreshold = bytes[0];
            config.MotionIntegrationTime = bytes[1];
            bytes = await this.RawDevice.ReadDataAsync();
            config.ImpactThreshold = bytes[0];
            config.ImpactDebouncingTime = bytes[1];
            bytes = await this.RawDevice.ReadDataAsync();
            config.MinimumTimeBetweenImpacts = bytes[0];
            // The byte is scaled by four, so a byte of 25 reads as 100.
            config.LockupFlashTime = bytes[1]*4;
            bytes = await this.RawDevice.ReadDataAsync();
            // Both flags share one byte: bit 0x80 enables flash on crash and bit 0x40 enables
            // lockup.
            config.EnableFlashOnCrash = (bytes[0] & 128) == 128;
            config.EnableLockup = (bytes[0] & 64) == 64;
        }
        public async Task WriteConfiguration(LightSaberConfiguration cfg)
        {
            // The field order mirrors the four reads in UpdateParameters. LockupFlashTime is
            // divided by four with integer division, so 102 is sent as 25 and reads back as 100.
            // When both flags are true, the flag byte is 0xC0.
            await this.RawDevice.WriteDataAsync(this.BuildBuffer(SetParameterCommandCode,
                new[]
                    {
                        new []{cfg.MotionThreshold, cfg.MotionIntegrationTime, cfg.ImpactThreshold,cfg.ImpactDebouncingTime,cfg.MinimumTimeBetweenImpacts,(byte)(cfg.LockupFlashTime/4),(byte)((cfg.EnableFlashOnCrash?0x80:0)|(cfg.EnableLockup?0x40:0))}
                 }
                )
            );
            await this.RawDevice.ReadDataAsync();
        }
    }
}
