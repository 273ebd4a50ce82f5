/*
 * Mutable holder pairing two int read indices with a long file position; the constructor sets all
 * three and the properties can replace them later.
 */
namespace Obrivan.Controls.Logging
{
    public class LoggingMessageFileItem
    {
        #region Field

        private int localReadIndex;
        private int globalReadIndex;
        /// <summary>
        /// A long holds positions above int.MaxValue (2,147,483,647).
        /// </summary>
        private long filePos;

        #endregion

        #region Constructor

        /// <summary>
        /// Values are stored exactly as passed, including negative ones.
        /// </summary>
        public LoggingMessageFileItem(int localReadIndex, int globalReadIndex, long filePos)
        {
            LocalReadIndex = localReadIndex;
            GlobalReadIndex = globalReadIndex;
            FilePos = filePos;
        }

        #endregion

        #region Property

        public int LocalReadIndex { get { return localReadIndex; } set { localReadIndex = value; } }
        public int GlobalReadIndex { get { return globalReadIndex; } set { globalReadIndex = value; } }
        public long FilePos { get { return filePos; } set { filePos = value; } }

        #endregion
    }
}
