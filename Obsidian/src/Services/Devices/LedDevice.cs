/*
 * Drives an LED controller over a raw HID device by sending command buffers built by BuildBuffer
 * and reading the reply fields back one at a time. Getters write a command code and then read
 * typed fields in a fixed order, for four LEDs and some shared timing values. Setters pack their
 * values into the same command buffer and then await one read, which consumes the reply. GetConfig
 * also stores the UID and the whole config on the instance for later use.
 */
using Obsidian.Services.Hid;
using Obsidian.Solution;
using Obsidian.Utils;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Obsidian.Services.Devices
{
    public class LedDevice : Device
    {
        public const int GetParametersCommandCode = 50;
        public const int SetParametersCommandCode = 51;
        public const int GetPulsesCommandCode = 52;
        public const int StorePulsesCommandCode = 55;
        public const int SetPulsesCommandCode = 53;
        public const int StartPulsesCommandCode = 54;
        public const int GetConfigCommandCode = 60;
        public const int SetConfigCommandCode = 61;


        public LedDevice(IRawDevice rawDevice, Boolean hidDeviceOwner = true)
            : base(rawDevice, hidDeviceOwner)
            { }
		
		public LedDevice(Device preDevice, Boolean hidDeviceOwner)
            : base(preDevice, hidDeviceOwner)
            { }
		
 

        /// <summary>
        /// Reads the period first, then an On/Off pair for each of the four LEDs, so changing the
        /// order of these awaits would change which value lands in which property.
        /// </summary>
        public async Task<LedParamters> GetParameters()
        {
            await RawDevice.WriteDataAsync(BuildBuffer(GetParametersCommandCode));
            var result = new LedParamters();
            result.Period = await ReadInt16();
            result.LED = new LedOnOffCollection(
                await Enumerable.Range(0, 4).Select(ReadLedOnOff).SerialWaitAll());
            return result;
        }

        public async Task SetParameters(LedParamters parameters)
        {
            var leds = parameters.LED;

            // The payload is the period followed by On then Off for each LED in collection order,
            // flattened into one byte array.
            await RawDevice.WriteDataAsync(
                BuildBuffer(SetParametersCommandCode,
                    OBitConverter.GetBytes(parameters.Period),
                    leds.SelectMany(b => new Byte[][]{OBitConverter.GetBytes(b.On), OBitConverter.GetBytes(b.Off)})
                        .SelectMany(b => b).ToArray()));
            await RawDevice.ReadDataAsync();
        }

        public async Task<LedPulses> GetPulses(PulseType pulseType)
        {
            await RawDevice.WriteDataAsync(
                this.BuildBuffer(GetPulsesCommandCode, OBitConverter.GetBytes((Byte)pulseType)));

            var result = new LedPulses();
            
            result.PulseType = pulseType;

            result.LED = new LedIntensityCollection(
                await Enumerable.Range(0, 4).Select(ReadLedIntensity).SerialWaitAll());


            result.Rise = await ReadInt16();
            result.On = await ReadInt16();

            result.Fall = await ReadInt16();
            result.Off = await ReadInt16();

            result.Repetitions = await ReadInt16();

            // With Rise, On, Fall and Off all zero, the pulse counts as enabled only if some LED
            // has High different from Low. For example, all timings zero and every LED at
            // High=Low=10 gives false. Any nonzero timing gives true.
            result.EnablePulse =
                result.Rise == 0 && result.On == 0 && result.Off == 0 && result.Fall == 0 ?
                result.LED.All(_ => _.High == _.Low) == false
                    : true;

            return result;
        }

        public async Task StorePulses()
        {
            await RawDevice.WriteDataAsync(BuildBuffer(StorePulsesCommandCode));
            await RawDevice.ReadDataAsync();
        }

        public async Task SetPulses(LedPulses pulse)
        {
            await RawDevice.WriteDataAsync(
                BuildBuffer(SetPulsesCommandCode,
                    OBitConverter.GetBytes((Byte)pulse.PulseType),
                    pulse.LED.Zip(pulse.High, (i, h) => new { Intensity = i, High = h })
                        .Zip(pulse.Low, (c, l) => new { c.Intensity, c.High, Low = l })
                        .SelectMany(b => new Byte[][]
                            {
                                OBitConverter.GetBytes(b.Intensity.Low),
                                OBitConverter.GetBytes(b.Intensity.High),
                                OBitConverter.GetBytes(b.Low.On),
                                OBitConverter.GetBytes(b.Low.Off),
                                OBitConverter.GetBytes(b.High.On),
                                OBitConverter.GetBytes(b.High.Off),
                            })
                        .SelectMany(b => b).ToArray(),
                    OBitConverter.GetBytes(pulse.Rise),
                    OBitConverter.GetBytes(pulse.On),
                    OBitConverter.GetBytes(pulse.Fall),
                    OBitConverter.GetBytes(pulse.Off),
                    OBitConverter.GetBytes(pulse.Repetitions)));
            await RawDevice.ReadDataAsync();
        }

        /// <summary>
        /// Unlike the other commands, this one sends the command without awaiting a reply read.
        /// </summary>
        public async Task StartPulse(PulseType pulseType)
        {
            await RawDevice.WriteDataAsync(
                BuildBuffer(StartPulsesCommandCode,
                    OBitConverter.GetBytes((Byte)pulseType)));
        }

        public short UID { get; private set; }

        public LedConfig LastReadConfig { get; private set; }

        public async Task<LedConfig> GetConfig()
        {
            await RawDevice.WriteDataAsync(BuildBuffer(GetConfigCommandCode));
            var result =
                new LedConfig()
                    {
                        IsDeviceConfig = true
                    };
            // The UID read here is copied into the device's own UID property as well as into the
            // returned config.
            result.UID = this.UID = await ReadInt16();
            result.VBat = await ReadInt16();
            result.Overdrive = await ReadInt16();
            // Caches the config so it can be read later through LastReadConfig without another
            // device round trip.
            return this.LastReadConfig = result;
        }

        public async Task SetConfig(LedConfig config)
        {
            await RawDevice.WriteDataAsync(
                BuildBuffer(SetConfigCommandCode,
                    OBitConverter.GetBytes(config.UID),
                    OBitConverter.GetBytes(config.VBat),
                    OBitConverter.GetBytes(config.Overdrive)));
            await RawDevice.ReadDataAsync();
        }

        /// <summary>
        /// Resets the device before returning false to the base class.
        /// </summary>
        protected async override Task<Boolean> OnBye()
        {
            await this.Reset();
            return false;
        }



        /// <summary>
        /// The Int32 argument is the index passed in by Enumerable.Range through Select and is
        /// ignored. Each call reads On then Off.
        /// </summary>
        private async Task<LedOnOff> ReadLedOnOff(Int32 _)
        {
            var result = new LedOnOff();
            result.On = await ReadInt16();
            result.Off = await ReadInt16();
            return result;
        }

        private async Task<LedIntensity> ReadLedIntensity(Int32 _)
        {
            var result = new LedIntensity();
            // High is read before Low, which is the byte order this reply is parsed in.
            result.High = await ReadByte();
            result.Low = await ReadByte();
            return result;
        }
    }
}
