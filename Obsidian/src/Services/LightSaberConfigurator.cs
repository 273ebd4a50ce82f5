/*
 * Builds a byte image of the selected light saber solution and flashes it to the selected device,
 * optionally checking it block by block with 16-bit checksums. CreateWriteBuffer runs first and
 * fills deviceMemoryBuffer with a record table and packed sound samples. ComputeCrcs then runs in
 * the background over that finished buffer while WriteSolutionToDevice clears the flash, writes
 * the configuration and streams the buffer through WriteDataToDevice. CheckCrc reads the
 * crcInformation that ComputeCrcs produces, so it runs only after that task is awaited. The write
 * cursors and progress fields are instance state that these methods share.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrivan.CAL.Services;
using Obrivan.Utils;
using Obsidian.Events;
using Obsidian.Resources;
using Obsidian.Services.Devices;
using Obsidian.Solution;
using Obsidian.Utils;

namespace Obsidian.Services
{
	
	public class LightSaberConfigurator {
		private const int RetryCount = 3;
		private const int WriteBlockLength = 1024;
		private const int CrcBlockLength = 12288;
		private const int SectorBlockLength = 4096;
		
		/// <summary>
		/// Whole flash image, addressed from 0, with the same offsets it gets on the device; its
		/// size is SolutionSize + 50.
		/// </summary>
		private byte[] deviceMemoryBuffer;
		/// <summary>
		/// Next free byte in the record table, which starts at 12 and grows by 3 bytes for each
		/// WriteInt3 call.
		/// </summary>
		private int currenFatLocation;
		/// <summary>
		/// Next free byte in the sample area, which starts at 512.
		/// </summary>
		private int currentDataLocation;
		/// <summary>
		/// One entry per checksum block, filled by ComputeCrcs and read by CheckCrc.
		/// </summary>
		private CrcInfo[] crcInformation;
		/// <summary>
		/// Last reported percent and message, which ReportProgress uses to drop repeated reports.
		/// </summary>
		private double oldProcent;
		private string lastReportedProgressMessage;
		private bool m_CheckCrcsOnWrite;
		
		public bool CheckCrcsOnWrite {
			get { return m_CheckCrcsOnWrite; }
			set { m_CheckCrcsOnWrite = value; }
		}
		
		public LightSaberConfigurator(IObjectInitializationService initSvc) {
			initSvc.Initialize(this);
		}

		[Selection] public SelectedSolution SelectedSolution { get; set; }

		[Selection] public SelectedDevice SelectedDevice { get; set; }

		[Service] public DeviceManager DeviceManager { get; set; }

		[Service] public LightSaberSolutionManager SolutionManager { get; set; }

		public LightSaberDevice Device { get; set; }

		public LightSaberSolution Solution { get { return SelectedSolution.Value; } }

		public async Task WriteSolutionToDevice(CancellationToken cancelToken, IProgress<ProgressReport> progress) {
			if (Solution != null) {
				
				// Equality also throws, so the solution must be strictly smaller than MemSize.
				if (SolutionManager.MemSize <= Solution.SolutionSize) {
					throw new MaxDeviceSizeReachedException( SolutionManager.MemSize, Solution.SolutionSize);
				}
				
				Device = SelectedDevice.Value as LightSaberDevice;
				if (Device != null) {
					
					bool disconnectCanceled = false;
					try {
						// The buffer must be complete before ComputeCrcs starts, because that task
						// reads it without locking.
						await Task.Factory.StartNew(() => CreateWriteBuffer(cancelToken, progress), cancelToken);
						// Checksums are computed while the first write runs and are awaited before
						// CheckCrc needs them.
						Task taskSaveParams = Task.Factory.StartNew(() => ComputeCrcs(cancelToken), cancelToken);
						
						ReportProgress(progress, UserMessages.SavingParametersProgressLabel);
						
						int retryCount = 0;
						// Each pass starts from a fresh configuration and a cleared flash. With
						// checking on and every check failing, retryCount reaches 4 after four
						// full writes, which ends the loop and throws below.
						do {
							LightSaberConfiguration configuration = new LightSaberConfiguration();
							await Device.UpdateParameters(configuration);
							
							await Device.ClearFlash();
							
							await Device.WriteConfiguration(configuration);
							
							await WriteDataToDevice(0, deviceMemoryBuffer.Length, cancelToken, progress);
							
							await taskSaveParams;
							
							retryCount++;
							
							if (!CheckCrcsOnWrite || await CheckCrc(cancelToken, progress) || retryCount > RetryCount) {
								break;
							}
							
							ReportProgress(progress, UserMessages.CriticalCrcErrorProgressLabel);
						} while (true);
						
						if (retryCount > RetryCount) {
							throw new DeviceConfigurationFailedException();
						}
					}
					catch (OperationCanceledException) {
						// Cancellation is held back so that the reset and forced disconnect below
						// still run before it is rethrown.
						disconnectCanceled = true;
					}

					// AutoConnect is switched off before the reset and forced disconnect.
					DeviceManager.AutoConnect = false;
					await Device.Reset();
					
					DeviceManager.ForceDisconnectDevice();
					
					if (disconnectCanceled) {
						cancelToken.ThrowIfCancellationRequested();
					}
				}
			}
		}
		
		public bool IsCrcValid(ushort deviceCrc, ushort computedCrc) {
			return deviceCrc == computedCrc;
		}
		
		/// <summary>
		/// Checks each block in turn. On a mismatch with sector clearing supported, it clears every
		/// 4096-byte sector the block covers, rewrites the block and steps i back to check it
		/// again. retryCount counts tries on the current block only and resets on a match, so each
		/// block gets up to 3 repairs before false is returned.
		/// </summary>
		private async Task<bool> CheckCrc(CancellationToken cancelToken, IProgress<ProgressReport> progress) {
			int retryCount = 0;
			for(int i = 0; i < crcInformation.Length; i++) {
				cancelToken.ThrowIfCancellationRequested();
				CrcInfo info = crcInformation[i];
				ushort crc = await Device.CheckCrc(info.StartAddress, info.Length);
				if (IsCrcValid(crc, info.Crc)) {
					ReportProgress(progress, UserMessages.CheckingCrcProgressLabel, i, crcInformation.Length);
					retryCount = 0;
				} else {
					if (Device.IsClearSectorSupported && retryCount < RetryCount) {
						retryCount++;
						ReportProgress(progress, UserMessages.CorrectingCrcErrorProgressLabel, i, crcInformation.Length);
						
						for (int addr = info.StartAddress; addr < info.StartAddress + info.Length; addr += SectorBlockLength) {
							await Device.ClearSector(addr);
						}
						
						await WriteDataToDevice(info.StartAddress, info.Length, cancelToken, null);
						i--;
					} else {
						return false;
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Writes a range from its end toward its start. Any remainder past the whole 1024-byte
		/// blocks goes out as two WriteLess calls, the upper half first, then the blocks go in
		/// descending order. Example: start 0, length 2600 gives 2 blocks and a remainder of 552,
		/// so lessLength is 276. It writes 2324..2600, then 2048..2324, then 1024 and 0. An odd
		/// remainder puts the extra byte in the upper part. A remainder of 1 makes lessLength 0, so
		/// the second call is skipped.
		/// </summary>
		private async Task WriteDataToDevice(int startPositon, int length, CancellationToken cancelToken, IProgress<ProgressReport> progress) {
			int blockCount = length / WriteBlockLength;
			int write = startPositon + length;
			int loc = write;
			int lessLength = (write - startPositon - blockCount * WriteBlockLength) / 2;
			
			if (length > blockCount * WriteBlockLength) {
				loc = startPositon + blockCount * WriteBlockLength + lessLength;
				await Device.WriteLess(loc, BufferUtils.Section(deviceMemoryBuffer, loc, write - loc));
				
				loc -= lessLength;
				if (lessLength != 0) await Device.WriteLess(loc, BufferUtils.Section(deviceMemoryBuffer, loc, lessLength));
			}

			for (int i = 0; i < blockCount; i++) {
				// The total is blockCount + 2, so this progress stays below 100 percent.
				ReportProgress(progress, UserMessages.WritingDataProgressLabel, i, blockCount + 2);
				cancelToken.ThrowIfCancellationRequested();

				loc -= WriteBlockLength;
				await Device.Write1k(loc, BufferUtils.Section(deviceMemoryBuffer, loc, WriteBlockLength));
			}
			
			cancelToken.ThrowIfCancellationRequested();
		}
		
		/// <summary>
		/// Splits the buffer into 12288-byte blocks plus one final block for the rest. Example: a
		/// 30000-byte buffer gives blocks at 0 and 12288 and a last block of 5424 bytes at 24576.
		/// An exact multiple leaves a last block of length 0.
		/// </summary>
		private void ComputeCrcs(CancellationToken cancelToken) {
			CheckSum16Computer crc = new CheckSum16Computer();
			int blockCount = deviceMemoryBuffer.Length / CrcBlockLength;
			
			crcInformation = new CrcInfo[blockCount + 1];
			
			int write = 0;
			
			for (int i = 0; i < blockCount; i++) {
				cancelToken.ThrowIfCancellationRequested();
				crc.Reset();
				crc.AddBytes(deviceMemoryBuffer, write, CrcBlockLength);
				
				crcInformation[i] = new CrcInfo() {
					StartAddress = write,
					Length = CrcBlockLength,
					Crc = crc.GetCrc()
				};
				
				write += CrcBlockLength;
			}
			
			crc.Reset();
			crc.AddBytes(deviceMemoryBuffer, write, deviceMemoryBuffer.Length - write);
			
			crcInformation[blockCount] = new CrcInfo() {
				StartAddress = write,
				Length = deviceMemoryBuffer.Length - write,
				Crc = crc.GetCrc()
			};
		}
		
		/// <summary>
		/// One checksummed span of deviceMemoryBuffer, with its expected value.
		/// </summary>
		private class CrcInfo {
			public int StartAddress { get; set; }
			public int Length { get; set; }
			public ushort Crc { get; set; }
		}
		
		/// <summary>
		/// Table layout: bytes 12 to 14 hold the motion, impact and lockup device counts, cast to
		/// byte, and byte 15 is skipped. Six-byte records follow from 16: three bytes of data
		/// offset, then three of length. Boot, PowerOn, PowerOff and Idle always get a record.
		/// Motion, impact and lockup entries get one only when their device size is non-zero. The
		/// table checksum goes right after the last record.
		/// </summary>
		public void CreateWriteBuffer(CancellationToken cancelToken, IProgress<ProgressReport> progress) {
			LightSaberSolution sol = SelectedSolution.Value;
			
			deviceMemoryBuffer = new byte[sol.SolutionSize + 50];
			currenFatLocation = 12;
			currentDataLocation = 512;
			
			ReportProgress(progress, UserMessages.CodindDataProgreessLabel, currentDataLocation, deviceMemoryBuffer.Length);
			
			cancelToken.ThrowIfCancellationRequested();
			
			deviceMemoryBuffer[currenFatLocation++] = (byte) sol.Motion.DeviceCount();
			deviceMemoryBuffer[currenFatLocation++] = (byte) sol.Impact.DeviceCount();
			deviceMemoryBuffer[currenFatLocation++] = (byte) sol.Lockup.DeviceCount();
			currenFatLocation++;
			
			cancelToken.ThrowIfCancellationRequested();
			
			WriteSoundRecord(Solution.Boot, progress, cancelToken);
			WriteSoundRecord(Solution.PowerOn, progress, cancelToken);
			WriteSoundRecord(Solution.PowerOff, progress, cancelToken);
			WriteSoundRecord(Solution.Idle, progress, cancelToken);
			Solution.Motion.Where(b => b.GetDeviceSize() != 0).ForEach(b => WriteSoundRecord(b, progress, cancelToken));
			Solution.Impact.Where(b => b.GetDeviceSize() != 0).ForEach(b => WriteSoundRecord(b, progress, cancelToken));
			Solution.Lockup.Where(b => b.GetDeviceSize() != 0).ForEach(b => WriteSoundRecord(b, progress, cancelToken));
			
			WriteTableCrc();
		}
		
		/// <summary>
		/// Checksums table bytes 0 up to the current cursor and stores the first 2 of the converted
		/// bytes at the cursor, which does not advance.
		/// </summary>
		private void WriteTableCrc() {
			var crc = new CheckSum16Computer();
			
			crc.AddBytes(deviceMemoryBuffer, 0, currenFatLocation);
			
			var bytes = OBitConverter.GetBytes(crc.GetCrc());
			Buffer.BlockCopy(bytes, 0, deviceMemoryBuffer, currenFatLocation, 4 - 2);
		}
		
		/// <summary>
		/// Throws InvalidLSUFileException when the 4-byte header or any 2-byte field at 0x1B, 0x11,
		/// 0x6 or 0x32 cannot be read. It then seeks to offset 4, where the caller starts reading
		/// samples.
		/// </summary>
		private void CheckSK(FileStream fs) {
			byte[] buffer = new byte[4];
			if (fs.Read(buffer, 0, 4) != 4) {
				throw new InvalidLSUFileException(fs.Name);
			}
			
			int dw = BitConverter.ToInt32(buffer, 0);
			
			Func<int, int> rw = pos => {
				fs.Seek(pos, SeekOrigin.Begin);
					
				if (fs.Read(buffer, 0, 2) != 2) {
					throw new InvalidLSUFileException(fs.Name);
				}
					
				return BitConverter.ToInt16(buffer, 0);
			};

			int dwCount1 = rw(0x1B);
			int dwCount2 = rw(0x11);
			int dwCount3 = rw(0x6);
			int dwCount4 = rw(0x32);
			
			double sk = Math.Truncate(Math.Round((double) (dw - 400 * dwCount1 - 388 * dwCount2 + 653 * dwCount3 - 999 * dwCount4) / 0.823));
			
			fs.Seek(4, SeekOrigin.Begin);
		}
		
		private void WriteSoundRecord(SoundRecord record, IProgress<ProgressReport> progress, CancellationToken cancelToken) {
			int deviceLen = record.GetDeviceSize();
			
			// An empty record is marked by offset 0xFFFFFF and length 0, and no data is written
			// for it.
			if (deviceLen == 0) {
				WriteInt3(ref currenFatLocation, 0xFFFFFF);
				WriteInt3(ref currenFatLocation, 0);
			} else {
				WriteInt3(ref currenFatLocation, currentDataLocation);
				WriteInt3(ref currenFatLocation, deviceLen);

				cancelToken.ThrowIfCancellationRequested();
				
				using (FileStream fs = new FileStream(record.FileName, FileMode.Open)) {
					CheckSK(fs);
					
					// The payload after the 4-byte header must be an even number of bytes, because
					// samples are 16-bit.
					int len = (int) fs.Length - 4;
					
					if (len % 2 != 0) {
						throw new InvalidLSUFileException(fs.Name);
					}
					
					int samplesLen = len / 2;
					
					// The sample count is rounded up to even so that samples pack in pairs. The
					// padding sample stays 0 because the extra buffer bytes are never read into.
					// Example: a 10-byte payload gives 5 samples, padded to 6, which pack into 9
					// bytes.
					if (samplesLen % 2 == 1) {
						samplesLen++;
					}
					
					byte[] buff = new byte[samplesLen * 2];
					
					fs.Read(buff, 0, len);
					
					int[] samples = new int[samplesLen];

					int maxSample = 0;
					for (int i = 0; i < buff.Length; i += 2) {
						int currSample = BitConverter.ToInt16(buff, i);
						samples[i / 2] = currSample;
						
						MathExt.Max(ref maxSample, Math.Abs(currSample));
					}
					
					// Scales the loudest sample to 999 times the record volume. Silence gives 0 so
					// there is no division by zero.
					double coeff = maxSample == 0 ? 0 : 999.0 / maxSample * record.GetActualVolume();

					cancelToken.ThrowIfCancellationRequested();
					ReportProgress(progress, UserMessages.CodindDataProgreessLabel, currentDataLocation, deviceMemoryBuffer.Length);
					
					// Each pair becomes 3 bytes: |sample1| >> 2, then a byte with bit 7 set when
					// sample1 <= 0, bit 6 set when sample2 <= 0, the low 2 bits of |sample1| in
					// bits 3-2 and those of |sample2| in bits 1-0, then |sample2| >> 2. Example:
					// 500 and -7 give 125, 0x43, 1.
					for (int i = 1; i < samplesLen; i += 2) {
						int sample1 = (int)Math.Round(samples[i] * coeff);
						int sample2 = (int)Math.Round(samples[i - 1] * coeff);
						
						deviceMemoryBuffer[currentDataLocation++] = (byte)(Math.Abs(sample1) >> 2);
						deviceMemoryBuffer[currentDataLocation++] = (byte)((sample1 > 0 ? 0 : 0x80) | (sample2 > 0 ? 0 : 0x40) | ((Math.Abs(sample1) & 3) << 2) | Math.Abs(sample2) & 3);
						deviceMemoryBuffer[currentDataLocation++] = (byte)(Math.Abs(sample2) >> 2);
					}
				}
				
				// Leaves one unused byte after each record's data.
				currentDataLocation++;
			}
		}
		
		/// <summary>
		/// Writes the last 3 of the 4 bytes OBitConverter returns for value and advances location
		/// by 3.
		/// </summary>
		private void WriteInt3(ref int location, int value) {
			byte[] bytes = OBitConverter.GetBytes(value);
			for (int i = 1; i < 4; i++) deviceMemoryBuffer[location++] = bytes[i];
		}
		
		private void ReportProgress(IProgress<ProgressReport> progress, string message, int current = 0, int total = 1) {
			if (progress == null) {
				return;
			}
			
			// The percent is rounded to one decimal, so 1 of 3 reports 33.3. A report repeating
			// both the last percent and message is skipped.
			double progressProcent = Math.Round(100.0 * current / total, 1);
			
			if (oldProcent.IsEqual(progressProcent, double.Epsilon) && lastReportedProgressMessage == message) {
				return;
			}
			
			oldProcent = progressProcent;
			lastReportedProgressMessage = message;
			
			progress.Report(new ProgressReport() {
			                	Progress = progressProcent,
			                	CurrentStep = message.FormatStr(progressProcent)
			                });
		}
	}
}
