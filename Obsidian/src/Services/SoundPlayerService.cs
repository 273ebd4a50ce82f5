/*
 * Plays an audio file by building a WAV header in memory in front of the file's bytes and handing
 * the stream to a SoundPlayer. Play works as a toggle: while the scoped flag reads true, a call
 * stops the player instead of starting a new sound. The flag is scoped to true around both the
 * stream building and the blocking PlaySync, which runs on a worker task. Any exception in either
 * branch is rethrown as InvalidSoundFileException.
 */
namespace Obsidian.Services
{
    using System;
    using System.IO;
    using System.Media;
    using System.Threading.Tasks;
    using Obrivan.Utils;
    
    
    #region using

    #endregion

    public class SoundPlayerService
    {
        #region Data member

        readonly SoundPlayer                  player = new SoundPlayer();
        readonly ScopedValue<bool> isSoundPlaying = new ScopedValue<bool>();

        #endregion

        #region Public methods

        public async void Play(string fileName)
        {
            try
            {
                // Stop runs on a worker task; the pending PlaySync then returns, and the first
                // call leaves its using scope.
                if (isSoundPlaying.Value)
                {
                    await Task.Factory.StartNew(() => player.Stop());
                }
                else
                {
                    // The flag stays true until the using block is disposed, after PlaySync
                    // finishes or throws.
                    using (isSoundPlaying.BeginValueScope(true))
                    {
                        player.Stream = await CreateWavStream(fileName);
                        await Task.Factory.StartNew(() => player.PlaySync());
                    }
                }
            }
            catch (Exception exc)
            {
                throw new InvalidSoundFileException(exc);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a 44-byte header that declares mono, 16-bit PCM at 48000 Hz, then copies the file
        /// from its fifth byte on.
        /// </summary>
        async Task<Stream> CreateWavStream(string fileName)
        {
            var fileInfo = new FileInfo(fileName);

            var retStream = new MemoryStream();

            var writer = new BinaryWriter(retStream);

            // BinaryWriter writes these ASCII chars as one byte each, so each tag takes exactly
            // four bytes.
            writer.Write("RIFF".ToCharArray());
            // RIFF size is 36 plus the data length, and data length is the file length minus the 4
            // skipped bytes; a 1004-byte file gives 1000 data bytes and a RIFF size of 1036.
            writer.Write((int)(36 + fileInfo.Length - 4));
            writer.Write("WAVE".ToCharArray());
            writer.Write("fmt ".ToCharArray());
            // The fmt chunk is 16 bytes long: format 1 (PCM), 1 channel, 48000 samples per second,
            // 96000 bytes per second, 2-byte blocks, 16 bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(48000);
            writer.Write(48000 * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data".ToCharArray());
            writer.Write((int)(fileInfo.Length - 4));
                                
            using (var fileStream = new FileStream(fileName, 
                                                   FileMode.Open,
                                                   FileAccess.Read, 
                                                   FileShare.ReadWrite))
            {
                // Skips the first 4 bytes, matching the minus 4 used in both size fields of the
                // header.
                fileStream.Seek(4, SeekOrigin.Begin);
				
                var audioData = new byte[fileStream.Length - 4];
				
                await fileStream.ReadAsync(audioData, 0, audioData.Length);
				
                await retStream.WriteAsync(audioData, 0, audioData.Length);
            }

            // Rewinds so the SoundPlayer reads from the RIFF tag rather than from the end of the
            // stream.
            retStream.Seek(0, SeekOrigin.Begin);

            return retStream;
        }

        #endregion
    }
    
    
}
