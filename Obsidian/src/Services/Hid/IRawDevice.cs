/*
 * Describes a raw device that writes and reads byte buffers asynchronously, reports its connection
 * state and raises data events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obsidian.Services.Hid
{
    public interface IRawDevice : IDisposable
    {
        /// <summary>
        /// The length parameter defaults to -1, and the token defaults to no cancellation.
        /// </summary>
        Task WriteDataAsync(byte[] data, int length = -1, CancellationToken cancellationToken = default(CancellationToken));
        Task<byte[]> ReadDataAsync(CancellationToken cancellationToken = default(CancellationToken));

        bool IsConnected { get; }
        event EventHandler<RawDeviceEventArgs> DataEvent;
    }
}
