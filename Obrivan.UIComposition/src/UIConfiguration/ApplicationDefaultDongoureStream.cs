/*
 * Reads a DES-encrypted file and yields its decrypted bytes as a read-only CryptoStream. The file
 * name and Base64 key are static, so Initialize must run before any instance is constructed.
 */
using System.IO;
using System.Security.Cryptography;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class ApplicationDefaultDongoureStream : CryptoStream
    {
        #region Public static Properties

        public static string FileName { get; set; }

        public static string EncryptionKey { get; set; }

        public static string CreationToken { get; set; }

        #endregion Public static Properties

        #region Public static Methods

        public static void Initialize(string fileName, string key, string creationToken)
        {
            FileName = fileName;
            EncryptionKey = key;
            CreationToken = creationToken;
        }

        #endregion Public static Methods

        #region Public Constructors

        /// <summary>
        /// FileMode.Open throws if the file does not exist; disposing this stream also disposes the
        /// FileStream it wraps.
        /// </summary>
        public ApplicationDefaultDongoureStream()
            : base(new FileStream(FileName, FileMode.Open), CreateTransform(), CryptoStreamMode.Read)
        {
        }

        #endregion Public Constructors

        #region Private static Methods

        /// <summary>
        /// The decoded key bytes serve as both key and IV, so they must be 8 bytes, the DES key and
        /// block size, or the assignments throw.
        /// </summary>
        private static ICryptoTransform CreateTransform()
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            var keyAndIv = System.Convert.FromBase64String(EncryptionKey);
            des.Key = keyAndIv;
            des.IV = keyAndIv;
            return des.CreateDecryptor();
        }

        #endregion Private static Methods
    }
}
