using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrivan.Utils {
	public static class FileUtils {
		/// <summary>
		/// Tries to open the file for writing up to retryCount times, sleeping 350 to 849 ms after
		/// each IOException. The last attempt sits outside the loop, so its exception reaches the
		/// caller. A retryCount of zero or less gives a single attempt.
		/// </summary>
		public static StreamWriter WaitForFile(string fileName, int retryCount = 10) {
			for (int count = 0; count < retryCount; count++) {
				try {
					return new StreamWriter(fileName);
				} catch (IOException) {
					// The random delay spreads out retries from several callers that wait on the
					// same file.
					Thread.Sleep(100 + new Random().Next(250, 750));
				}
			}
			return new StreamWriter(fileName);
		}

		/// <summary>
		/// Copies all files including subdirectories.
		/// The file filter allows customizing which files to copy.
		/// The optional recursive argument controls whether subdirectories are copied as well.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="filter"></param>
		/// <param name="recursive"></param>
		public static void CopyAll(DirectoryInfo source, DirectoryInfo target, bool recursive = true, Func<FileInfo, bool> filter = null) {
			source = source.AssertParameterNotNull("source");
			target = target.AssertParameterNotNull("target");
			// CreateDirectory also creates any missing parent folders of the target.
			if (!Directory.Exists(target.FullName)) {
				Directory.CreateDirectory(target.FullName);
			}

			// Copy each file into it's new directory.
			foreach (var file in source.GetFiles()) {
				// A null filter copies every file. The filter applies only to files, so
				// subdirectories are still created even when no file in them passes.
				if (filter == null || filter(file))
					file.CopyTo(Path.Combine(target.FullName, file.Name), true);
			}

			if (!recursive) return;
			// Copy each subdirectory using recursion.
			foreach (DirectoryInfo sourceSubDir in source.GetDirectories()) {
				// CreateSubdirectory returns the existing folder if it is already there. Recursion
				// always passes true, so recursive only matters at the top level.
				DirectoryInfo currentSubDir = target.CreateSubdirectory(sourceSubDir.Name);
				CopyAll(sourceSubDir, currentSubDir, true, filter);
			}
		}

		/// <summary>
		/// Enumerates all files within this directory, including files within its' subdirectories.
		/// </summary>
		/// <param name="source">The source directory from where the files and subdirectories are enumerated</param>
		/// <returns>The enumerable containing file info objects</returns>
		public static IEnumerable<FileInfo> GetAllFiles(this DirectoryInfo source) {
			source = source.AssertParameterNotNull("source");
			// GetFiles and GetDirectories run on the top folder at once, and deeper folders are
			// read only as the result is enumerated. Files of this folder come before the files of
			// its subfolders.
			return source.GetFiles().Concat(source.GetDirectories().SelectMany(a => a.GetAllFiles()));
		}

		public static IEnumerable<FileSystemInfo> GetAlDirectoriesAndFiles(this DirectoryInfo source) {
			source = source.AssertParameterNotNull("source");
			// Each subdirectory is yielded just before its own contents, so a folder always comes
			// before anything inside it. The top folder itself is not included.
			return source.GetFiles().Cast<FileSystemInfo>().Concat(source.GetDirectories().SelectMany(a => a.ToEnumerable<FileSystemInfo>().Concat(a.GetAlDirectoriesAndFiles())));
		}

		public static string GetNameWithoutFileExtension(this FileInfo fileInfo) {
			return Path.GetFileNameWithoutExtension(fileInfo.AssertParameterNotNull("fileInfo").Name);
		}

		/// <summary>
		/// Copies a file if it exists
		/// </summary>
		/// <param name="source">The path of the source file</param>
		/// <param name="destination">The path where to copy the file</param>
		/// <param name="overrideFile">Flag value that specifies wether to override the file if it already exists</param>
		/// <returns>True when the file has been correctly copied, false in the other case</returns>
		public static bool CopyIfExists(string source, string destination, bool overrideFile = true) {
			// The check and the copy are separate steps, so the file can vanish in between and
			// File.Copy then throws. With overrideFile false, an existing destination makes
			// File.Copy throw.
			if (File.Exists(source)) {
				File.Copy(source, destination, overrideFile);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Enumerates all parent directories of the file.
		/// </summary>
		/// <param name="this">The file or directory information for which to enumerate parents</param>
		/// <returns>All parents for the file or directory</returns>
		public static IEnumerable<DirectoryInfo> GetAllParents(this FileSystemInfo @this) {
			var fileInfo = @this as FileInfo;
			// A file starts from its containing folder and a directory from its parent, so the
			// item itself is never yielded. Any other FileSystemInfo subtype yields nothing.
			var currentDir = fileInfo?.Directory ?? (@this as DirectoryInfo)?.Parent;
			while (currentDir != null) {
				yield return currentDir;
				currentDir = currentDir.Parent;
			}
		}
	}
}
