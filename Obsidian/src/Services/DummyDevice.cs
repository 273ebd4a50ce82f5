/*
 * Stands in for a raw HID device without hardware: reads and writes just wait 10 ms, ignore their
 * arguments and cancellation token, and raise no events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obsidian.Services.Hid;

namespace Obsidian.Services
{
    class DummyDevice : IRawDevice, IDisposable
    {
        /// <summary>
        /// Starts false and changes only through the setter or Dispose; neither read nor write
        /// checks it.
        /// </summary>
        bool isConnected;
        public async Task WriteDataAsync(byte[] data, int length = -1, CancellationToken cancellationToken = default(CancellationToken))

        {
            await Task.Delay(10);
        }

        public async Task<byte[]> ReadDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await Task.Delay(10);
            // Every read yields 100 zero bytes, whatever the report length.
            return new byte[100];
        }

        public bool IsConnected
        {
            get { return isConnected; }
            set { isConnected = value; }
        }

        /// <summary>
        /// Handlers are discarded, so DataEvent never fires.
        /// </summary>
        public event EventHandler<RawDeviceEventArgs> DataEvent
        {
            add { }
            remove { }
        }

        public void Dispose()
        {
            IsConnected = false;
        }


    }
}
