/*
 * Wraps a Windows HID device path as an asynchronous report channel. Initialise opens the path in
 * overlapped mode, reads the input and output report sizes from the HID capabilities and wraps the
 * handle in an async FileStream; until it succeeds, reads and writes throw
 * DeviceIsNotConnectedException. Each transfer races the I/O against ReadTimeout, and a timeout or
 * IOException raises OnTimeout, marks the device disconnected, disposes it and throws
 * ConnectionLostException. Transfers are also reported through DataEvent with their direction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Obrivan.Utils;
using Obsidian.Services.Hid.Core;
using Obsidian.Resources;

namespace Obsidian.Services.Hid
{
    public class HidDevice : IRawDevice, IDisposable
    {
        /// <summary>
        /// Used as the limit for both reads and writes, not only reads.
        /// </summary>
        public readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(1);

        short _inputReportLength;
        short _outputReportLength;
        FileStream _fileStream;
        /// <summary>
        /// The raw CreateFile handle, kept apart from _fileStream because the stream is built with
        /// ownsHandle false and never closes it.
        /// </summary>
        IntPtr _handle;

        public event EventHandler<RawDeviceEventArgs> DataEvent;

        #region --- IDisposable Support ---
        /// <summary>
        /// Аллокированные объекты ф/с не отслеживаются ГС, 
        /// поэтому уничтожить эти дескрипторы предстоит программисту.
        /// </summary>
        public void Dispose()
        {
            Dispose(bDisposing: true);
            GC.SuppressFinalize(this);         // подавить вызов
        }

        /// <summary>
        /// Этот метод ВЫЗЫВАЕТСЯ для освобождения неуправляемых объектов 
        /// (File System Objects, sockets, и т.д...) и установки их в null
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            Trace.WriteLine("Device Dispose(bool)");

            if (bDisposing)
            {
                if (_fileStream != null)
                {
                    Trace.WriteLine("Device Close stream");
                    (_fileStream).Close();
                    _fileStream = null;
                }
            }

            // Обязательный код,  выполняемый в любом случае

            // закрыть все "ручки", выделенные на неуправляемую память
            if (_handle != IntPtr.Zero)
            {
                Trace.WriteLine("Device Close Handle");
                // Closing the stream leaves this handle open, so it is closed here, and zeroing it
                // makes a second Dispose skip it.
                NativeMethods.CloseHandle(_handle);
                _handle = IntPtr.Zero;
            }
            IsConnected = false;
        }
        #endregion

        public async Task WriteDataAsync(byte[] data, int length = -1, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!IsConnected)
                throw new DeviceIsNotConnectedException();

            // The buffer always has the full output report length; byte 0 stays zero and the
            // payload starts at offset 1. With a 65-byte report and 10 bytes of data, bytes 1 to
            // 10 are filled and 11 to 64 stay zero. More than length minus one bytes makes
            // BlockCopy throw.
            var outData = new byte[(int) _outputReportLength];
            Buffer.BlockCopy(data, 0, outData, 1, length == -1 ? data.Length : length);

            // Carries the caller's unpadded data and fires before the write starts, so it is
            // raised even when the write then times out.
            this.DataEvent.RaiseIfExits(this, new RawDeviceEventArgs
            {
                Buffer = data,
                TransmisionType = TransmisionType.Write
            });

            try
            {
                var delayTask = Task.Delay(ReadTimeout);
                var writeTask = _fileStream.WriteAsync(outData, 0, outData.Length, cancellationToken);
                await Task.WhenAny(delayTask, writeTask);
                if (!writeTask.IsCompleted)
                {
                    // The write is abandoned, not cancelled; awaiting it in IgnoreFailedIoTask
                    // observes and swallows whatever fault it ends with later.
                    Task.Factory.StartNew(() => IgnoreFailedIoTask(writeTask));
                    OnTimeOut();
                    throw new ConnectionLostException(UserMessages.WriteConnectionLost);
                }
                // Surfaces the write's own fault; an IOException is turned into
                // ConnectionLostException below, while cancellation propagates unchanged.
                await writeTask;
            }
            catch (IOException)
            {
                OnTimeOut();
                throw new ConnectionLostException(UserMessages.WriteConnectionLost);
            }
        }

        /// <summary>
        /// async void so it can be started and forgotten; every exception from the awaited task is
        /// swallowed.
        /// </summary>
        async void IgnoreFailedIoTask(Task writeTask)
        {
            try
            {
                await writeTask;
            }
            catch
            {
            }
        }

        public async Task<byte[]> ReadDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!IsConnected)
                throw new DeviceIsNotConnectedException();

            // The timeout clock starts here, before the buffer is allocated and the read is
            // issued.
            var delayTask = Task.Delay(ReadTimeout);

            var inData = new byte[(int) _inputReportLength];

            try
            {
                var readTask = _fileStream.ReadAsync(inData, 0, (int) _inputReportLength, cancellationToken);
                await Task.WhenAny(delayTask, readTask);
                if (!readTask.IsCompleted)
                {
                    Task.Factory.StartNew(() => IgnoreFailedIoTask(readTask));
                    OnTimeOut();
                    throw new ConnectionLostException();
                }
                // The byte count returned by the read is not checked; the whole buffer is used
                // below.
                await readTask;
            }
            catch (IOException)
            {
                OnTimeOut();
                throw new ConnectionLostException();
            }

            // Remove the 1st byte. It's always 0. It doesn't belong to data
            var data = new byte[_inputReportLength - 1];
            // Drops byte 0, so a 65-byte input report yields 64 data bytes.
            Buffer.BlockCopy(inData, 1, data, 0, _inputReportLength - 1);

            this.DataEvent.RaiseIfExits(this, new RawDeviceEventArgs
            {
                Buffer = data,
                TransmisionType = TransmisionType.Read
            });

            return data;
        }

        public event EventHandler OnTimeout;

        /// <summary>
        /// Subscribers are notified while IsConnected is still true; Dispose then closes the stream
        /// and handle.
        /// </summary>
        void OnTimeOut()
        {
            OnTimeout?.Invoke(this, EventArgs.Empty);
            IsConnected = false;
            Dispose();
        }

        internal void Initialise(string strPath)
        {
            Trace.WriteLine("Init Device");

            // Calls CreateFile to request a handle to the device.
            _handle = NativeMethods.CreateFile(strPath, NativeMethods.GenericRead | NativeMethods.GenericWrite,
                0, IntPtr.Zero, NativeMethods.OpenExisting, NativeMethods.FileFlagOverlapped, IntPtr.Zero);

            // Overlapped mode is required because the FileStream below is opened with isAsync
            // true.
            if (_handle != NativeMethods.InvalidHandleValue)
            {
                // Retrieve an opaque pointer representing the device's
                // HID-class-specific preparsed data.
                IntPtr preparsedData;
                if (NativeMethods.HidD_GetPreparsedData(_handle, out preparsedData))
                {
                    try
                    {
                        // Retrieve a structure confirming that the device supports
                        // HID communications and describing the device-specific HID reports.

                        NativeMethods.HidCaps capabilities;
                        NativeMethods.HidP_GetCaps(preparsedData, out capabilities);
                        _inputReportLength = capabilities.InputReportByteLength;
                        _outputReportLength = capabilities.OutputReportByteLength;

                        Trace.WriteLine("Init Device File Stream");
                        // The stream buffer is sized to one input report, and the handle is not
                        // owned by the SafeFileHandle, so Dispose closes it separately.
                        _fileStream = new FileStream(
                            new SafeFileHandle(_handle, false),
                            FileAccess.ReadWrite, _inputReportLength, true);

                        // Set only after the stream exists, so read and write never see a
                        // connected device without one.
                        IsConnected = true;
                        Trace.WriteLine("Init Device Connected");
                    }
                    finally
                    {
                        // Call HidD_FreePreparsedData
                        // to free the buffer reserved for the device's Preparsed data.       
                        NativeMethods.HidD_FreePreparsedData(ref preparsedData);
                    }
                }
                else
                {
                    // there was a problem retrieving the data
                    throw HIDDeviceException.GenerateWithWinError("GetPreparsedData failed");
                }
            }
            else
            {
                // there was a problem opening the device
                _handle = IntPtr.Zero;
                // _handle is reset to zero first so Dispose does not try to close the invalid
                // value.
                throw HIDDeviceException.GenerateWithWinError("Failed to create device file");
            }
        }

        bool _isConnected;
        /// <summary>
        /// True only between a successful Initialise and a timeout or Dispose; Dispose always
        /// clears it.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            private set { _isConnected = value; }
        }
    }
}
