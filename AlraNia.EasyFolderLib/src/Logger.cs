/*
 * Writes time-stamped lines to one log file a day once InitLogFile has set a folder, and to the
 * console before that or when the file write fails. The first write of each day, and the first
 * after InitLogFile, deletes older files of the same name; all of it runs under one lock.
 */
using System;
using System.IO;
using System.Globalization;

namespace AlraNia.LogWriter
{
	// The service's log: one file a day, <name>_yyyy-MM-dd.log in the log folder.
	public static class Logger
	{
		private static readonly object _lock = new object();
		private static string _folder = null;
		private static string _name = null;
		private static int _purgeDays = 0;
		private static DateTime _fileDate = DateTime.MinValue;

		public static void InitLogFile(string folder, int purgeDays, string name)
		{
			lock (_lock)
			{
				Directory.CreateDirectory(folder);
				_folder = folder;
				_name = name;
				_purgeDays = purgeDays;
				_fileDate = DateTime.MinValue;
			}
		}

		public static void Write(string Msg)
		{
			lock (_lock)
			{
				string Line = DateTime.Now.ToString("HH:mm:ss") + "  " + Msg;
				if (_folder == null)
				{
					Console.WriteLine(Line);
					return;
				}
				try
				{
					if (_fileDate != DateTime.Today)
					{
						_fileDate = DateTime.Today;
						PurgeOldFiles();
					}
					File.AppendAllText(Path.Combine(_folder, _name + "_" + _fileDate.ToString("yyyy-MM-dd") + ".log"), Line + Environment.NewLine);
				}
				catch (Exception e)
				{
					Console.WriteLine(Line + "  (log file failure: " + e.Message + ")");
				}
			}
		}

		private static void PurgeOldFiles()
		{
			if (_purgeDays <= 0)
				return;
			foreach (string FileName in Directory.GetFiles(_folder, _name + "_*.log"))
			{
				DateTime FileDate;
				string DatePart = Path.GetFileNameWithoutExtension(FileName).Substring(_name.Length + 1);
				// With 5 purge days, a file 10 days old is deleted, one exactly 5 days old is kept
				// (the test is "more than"), and a name whose tail is not a date is kept.
				if (DateTime.TryParseExact(DatePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out FileDate) &&
					(_fileDate - FileDate).TotalDays > _purgeDays)
				{
					File.Delete(FileName);
				}
			}
		}
	}
}
