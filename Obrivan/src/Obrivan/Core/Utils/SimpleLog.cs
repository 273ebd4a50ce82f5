/*
 * Appends timestamped lines to text logs in a DebugLogs folder, inside a folder named after the
 * entry assembly under the user's application-data folder. The static constructor sets the path
 * and line formats and creates that folder before any write. Write formats the message, appends it
 * to the named log's file, and for most names also to Global.txt.
 */
using System;
using System.IO;
using System.Reflection;
using Obrivan.Utils;

namespace Obrivan.Core.Utils
{
	public class SimpleLog
	{
        private static readonly string appFile;

		static SimpleLog()
		{
            appFile = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
			appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appFile,"DebugLogs");

			LogPathFormat = appDataFolder + @"\{0}.txt";
			LogLineFormat = "{0}-{1} : {2}";

			LogGlobalLineFormat = "{0}-{1} : {2}";

			Directory.CreateDirectory(appDataFolder);
		}


		private static readonly string appDataFolder;

		public static string LogPathFormat;
		public static string LogLineFormat;
		public static string LogGlobalLineFormat;

		private static void WriteMessageInternal(string logName, string message, params object[] args)
		{
			var text = message.FormatStr(args);
			var logPath = LogPathFormat.FormatStr(logName);
			var line = LogLineFormat.FormatStr(DateTime.Now, logName, text);

			File.AppendAllLines(logPath, line.ToEnumerable());


			// Names starting with "$" skip the shared log: "Net" writes to Net.txt and Global.txt,
			// while "$Net" writes only to $Net.txt.
			if (logName.StartsWith("$") == false) {
				var globalLogPath = LogPathFormat.FormatStr("Global");
				line = LogGlobalLineFormat.FormatStr(DateTime.Now, logName, text);
				File.AppendAllLines(globalLogPath, line.ToEnumerable());
			}

		}

	

		public static void Write(string logName, string message, params object[] args)
		{
			WriteMessageInternal(logName, message, args);
		}

        
	}
}
