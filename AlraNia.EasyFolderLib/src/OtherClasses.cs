using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Policy;


// DO NOT REMOVE ANY PARAMTERS, A CLIENT MAY STILL MAP THEM.  ADD ONLY
namespace AlraNia.EasyFolderLib
{
	public delegate void LogFunc(string Msg);

	public class CustSettings
	{
		public string custName;
		public string custKey;
		public List<DocSettings> docSetList = new List<DocSettings>();

		/// <summary>
		/// XmlIgnore fields are runtime state and never go to the settings file.
		/// </summary>
		[XmlIgnore]
		public string OtherAccountNbr;
		[XmlIgnore]
		public bool Suspended = false;
	}

	public class DocSettings
	{
		public string docName;
		public string docKey;
		public string ScanFolder;
		public string DoneFolder;
		public bool IncludeSubfolders = false;
		public bool Disabled = false;
		public bool ForceFilename = false;
		public int DoneFileRetention = 0;	// Days a Done date folder is kept, 0 = keep.

		[XmlIgnore]
		public bool IsValid = false;
		[XmlIgnore]
		public bool Inactive = false;
		[XmlIgnore]
		public CustSettings parentCust;		// Circular pointer, set by UserConfig.LoadSettings.
	}

	public class EfWorkItem
	{
		public string FileName;
		public string FileUniqueID;
		public DocSettings FolderInfo;
		public int UploadAttempt = 0;
		/// <summary>
		/// Defaults to the construction time, so a new item is due at once.
		/// </summary>
		public DateTime DontProcessTill = DateTime.Now;

		public EfWorkItem(string FileName, string FileUniqueID, DocSettings FolderInfo)
		{
			this.FileName = FileName;
			this.FileUniqueID = FileUniqueID;
			this.FolderInfo = FolderInfo;
		}
	}

	// Files that could not be moved out of a scan folder; they are skipped when polling.
	public class CLockedFileList
	{
		/// <summary>
		/// Case-insensitive to match Windows paths. This class offers no removal, so the set only
		/// grows.
		/// </summary>
		private HashSet<string> _files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public void Add(string FileName)
		{
			lock (_files)
			{
				_files.Add(FileName);
			}
		}

		public bool IsInList(string FileName)
		{
			lock (_files)
			{
				return _files.Contains(FileName);
			}
		}
	}

}
