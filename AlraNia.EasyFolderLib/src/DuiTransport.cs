using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Xml.Serialization;

namespace AlraNia.EasyFolderLib
{
	// State of one of the last files processed, as shown by a monitor.
	public class DuiFileState
	{
		public string FileName;
		public string Status;
		public string TimeCompleted;
		public string UploadDuration;

		public void SetAll(string FileName, string Status, string TimeCompleted, string UploadDuration)
		{
			this.FileName = FileName;
			this.Status = Status;
			this.TimeCompleted = TimeCompleted;
			this.UploadDuration = UploadDuration;
		}

		/// <summary>
		/// This is a shallow copy, but the fields are immutable strings, so the copy can be
		/// serialised outside the queue lock.
		/// </summary>
		public DuiFileState GetCopy()
		{
			return (DuiFileState)MemberwiseClone();
		}
	}

	// The service state posted to the DUI shared memory.
	public class DuiDataBlock
	{
		public DateTime UpSince;
		public DateTime LastUpdate = DateTime.Now;
		public int PollInterval;
		public string ProgramState;
		public string HostState;
		public string CurrentFile;
		public string LoggedMessage;
		public int TotalFiles;
		public int FileErrors;
		public List<DuiFileState> FileStates = new List<DuiFileState>();
	}

	// Writer of the DUI shared memory: a memory-mapped file in CommonApplicationData\AlraNia that a monitor
	// process maps too. Layout: the length of the XML (Int32), then the latest DuiDataBlock as UTF-8 XML.
	public class CDuiTransport
	{
		/// <summary>
		/// 256 * 1024 = 262144 bytes. Four go to the length word, leaving 262140 for the XML, and
		/// longer XML is cut to that size.
		/// </summary>
		public const int DuiSize = 256 * 1024;
		private MemoryMappedFile _mmf;
		private MemoryMappedViewAccessor _view;

		public bool InitWriter(out string errMsg)
		{
			errMsg = null;
			try
			{
				string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlraNia");
				Directory.CreateDirectory(Folder);
				// OpenOrCreate with a fixed capacity reuses the same file across restarts and
				// sizes it to DuiSize.
				_mmf = MemoryMappedFile.CreateFromFile(Path.Combine(Folder, "EasyFolder.dui"), FileMode.OpenOrCreate, null, DuiSize);
				_view = _mmf.CreateViewAccessor();
				return true;
			}
			catch (Exception e)
			{
				errMsg = e.Message;
				return false;
			}
		}

		public void PostDuiInfo(DuiDataBlock Block)
		{
			StringWriter sw = new StringWriter();
			new XmlSerializer(typeof(DuiDataBlock)).Serialize(sw, Block);
			byte[] Data = Encoding.UTF8.GetBytes(sw.ToString());
			int Length = Math.Min(Data.Length, DuiSize - 4);
			// The lock serialises writers within this process only.
			lock (this)
			{
				// The length is zeroed first and written last, so a nonzero length is stored only
				// once the matching bytes are in place.
				_view.Write(0, 0);
				_view.WriteArray(4, Data, 0, Length);
				_view.Write(0, Length);
				_view.Flush();
			}
		}
	}
}
