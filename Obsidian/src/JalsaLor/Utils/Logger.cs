using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalsaLor.Utils
{
	/// <summary>
	/// Application log: each run writes its lines, time-stamped, to its own file in LogDirectory and
	/// raises LogEntry for each of them.
	/// </summary>
	public class Logger
	{
		private static readonly Logger instance = new Logger();

		private readonly object sync = new object();
		private string logFileName;

		public static Logger Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Raised after each line is written, with the line as it went into the file.
		/// </summary>
		public event EventHandler<LogEntryEventArgs> LogEntry;

		protected Logger()
		{
			LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obsidian", "Logs");
		}

		public string LogDirectory { get; set; }

		/// <summary>
		/// The file of this run, named after the time of its first line.
		/// </summary>
		public string LogFileName
		{
			get
			{
				if (logFileName == null)
					logFileName = Path.Combine(LogDirectory, "Obsidian_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".log");
				return logFileName;
			}
		}

		/// <summary>
		/// Keeps the newest log files as long as there are no more than maxFiles of them and they
		/// take no more than maxBytes together; the older ones are deleted.
		/// </summary>
		public void DeleteLogs(int maxFiles, long maxBytes)
		{
			lock (sync)
			{
				var directory = new DirectoryInfo(LogDirectory);
				if (!directory.Exists)
					return;

				int count = 0;
				long bytes = 0;
				foreach (var file in directory.GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc))
				{
					count++;
					bytes += file.Length;
					if (count <= maxFiles && bytes <= maxBytes)
						continue;
					try
					{
						file.Delete();
					}
					catch (IOException)
					{
						// A file still open elsewhere is left for the next start.
					}
					catch (UnauthorizedAccessException)
					{
					}
				}
			}
		}

		public void WriteLogLine(string line)
		{
			var entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line;
			lock (sync)
			{
				try
				{
					Directory.CreateDirectory(LogDirectory);
					File.AppendAllText(LogFileName, entry + Environment.NewLine);
				}
				catch (IOException)
				{
					// The log must never become an error of its own: the line still goes to the
					// listeners.
				}
				catch (UnauthorizedAccessException)
				{
				}
			}

			var handler = LogEntry;
			if (handler != null)
				handler(this, new LogEntryEventArgs { LogLine = entry });
		}

		public void WriteLogLine(string format, params object[] args)
		{
			WriteLogLine(string.Format(CultureInfo.InvariantCulture, format, args));
		}
	}
}
