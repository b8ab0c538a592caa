/*
 * Stores the hot-folder configuration as XML through XmlSerializer. SaveSettings writes the object
 * to a file after stamping CreatedOn, and SettingsToXmlString produces the same XML as text.
 * LoadSettings reads the file back and walks every customer's document settings. For each one it
 * links the setting to its customer, makes both folder paths end in a separator, creates missing
 * folders and marks the setting valid or not. Save and load report failures through the caller's
 * log callback, and a failed load yields an empty config marked invalid.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Policy;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;

namespace AlraNia.EasyFolderLib
{
	public class UserConfig : ISerializable
	{
		public DateTime CreatedOn           = DateTime.MinValue;
		public string   CreatedByUser       = "";
		public bool     TestMode            = false;
		public string   autoConfigRoot      = @"C:\Scan";
		public List<CustSettings> HotFolders= new List<CustSettings>();

		/// <summary>
		/// Excluded from the XML, so validity is recomputed on every LoadSettings rather than read
		/// from the file.
		/// </summary>
		[XmlIgnore]
		public bool IsValid = false;

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
		}

		public void SaveSettings(string FileName, LogFunc pfnLogFunc)
		{
			string Folder = Path.GetDirectoryName(FileName);
			if (!Directory.Exists(Folder))
			{
				try
				{
					Directory.CreateDirectory(Folder);
				}
				catch(Exception e)
				{
					string Msg = string.Format("Failure creating folder {0}, ({1}), Settings cannot be saved.", Folder, e);
					pfnLogFunc(Msg);
					return;
				}
			}

			XmlSerializer ser = null;
			try
			{
				// Construct an instance of the XmlSerializer with the type
				// of object that is being serialized.
				ser = new XmlSerializer(typeof(UserConfig));
			}
			catch (Exception e)
			{
				pfnLogFunc("Exception in SaveSettings(" + FileName+ ")  " + e.Message);
				return;
			}

			FileStream fs = null;
			// The save time is stamped before writing, so the file records when it was saved.
			CreatedOn = DateTime.Now;
			try
			{
				// FileMode.Create overwrites any existing settings file.
				fs = new FileStream(FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
				ser.Serialize(fs, this);
			}
			catch (Exception e)
			{
				pfnLogFunc("Exception in SaveJobFile(" + FileName + ")  " + e.Message);
			}
			finally
			{
				// Closing in finally releases the file handle even when serialization throws.
				if (fs != null) fs.Close();
			}
		}

		public string SettingsToXmlString()
		{
			XmlSerializer ser = null;
			try
			{
				// Construct an instance of the XmlSerializer with the type
				// of object that is being serialized.
				ser = new XmlSerializer(typeof(UserConfig));
			}
			catch (Exception)
			{
				return null;
			}

			StringWriter sw = new StringWriter();
			ser.Serialize(sw, this);
			sw.Close();
			// StringWriter keeps its text after Close, so ToString still returns the full XML,
			// which declares UTF-16 encoding.
			return sw.ToString();
		}

		public static UserConfig LoadSettings(string FileName, LogFunc pfnLogFunc)
		{
			UserConfig Cfg = null;
			FileStream fs = null;
			int InvalidCount;
			int TotalCount;

			try
			{
				// Construct an instance of the XmlSerializer with the type
				// of object that is being deserialized.
				XmlSerializer ser = new XmlSerializer(typeof(UserConfig));
				fs = new FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				Cfg = (UserConfig)ser.Deserialize(fs);
			}
			catch (Exception e)
			{
				pfnLogFunc("Cannot load User Settings file (" + FileName + "). " + e.Message);
				// Return a valid but empty UserConfig.  Client may not care about the hot folders.
				Cfg = new UserConfig() { HotFolders = new List<CustSettings>(), IsValid = false };
			}
			finally
			{
				if (fs != null) fs.Close();
			}

			// Only document settings are counted, and the config is valid when at least one
			// passes, e.g. 3 settings with 2 invalid gives 3 > 2, true, while zero settings gives
			// 0 > 0, false.
			InvalidCount = 0;
			TotalCount = 0;

			foreach(CustSettings cl in Cfg.HotFolders)
			{
				foreach(DocSettings ds in cl.docSetList)
				{
					TotalCount++;
					// The back-reference must be set after deserialization on every setting,
					// including ones later rejected, because parentCust is not stored in the XML.
					ds.parentCust = cl;		// (!!!) DO NOT SERIALIZE THIS, CIRCULAR POINTER

					// Validate that not null or empty
					if (string.IsNullOrWhiteSpace(ds.ScanFolder) || string.IsNullOrWhiteSpace(ds.DoneFolder))
					{
						pfnLogFunc(string.Format("Scan or Done folder not defined (Customer={0}, DocType={1}). Setting ignored.", cl.custName, ds.docName));
						InvalidCount++;
						ds.IsValid = false;
						continue;
					}
					// The trailing separator matters below: for C:\Scan\Acme\ GetDirectoryName
					// returns C:\Scan\Acme, so the folder itself is created rather than its
					// parent.
					if (!ds.ScanFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) ds.ScanFolder = ds.ScanFolder + Path.DirectorySeparatorChar;
					if (!ds.DoneFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) ds.DoneFolder = ds.DoneFolder + Path.DirectorySeparatorChar;
					if (!Directory.Exists(ds.ScanFolder))
					{
						try
						{
							Directory.CreateDirectory(Path.GetDirectoryName(ds.ScanFolder));
							pfnLogFunc("ScanFolder created: " + ds.ScanFolder);
						}
						catch(Exception e)
						{
							pfnLogFunc(string.Format("Cannot access or create scan folder {0}, (Customer={1}, DocType={2}). Setting ignored.  Msg={3}", ds.ScanFolder, cl.custName, ds.docName, e.Message));
							InvalidCount++;
							ds.IsValid = false;
							continue;
						}
					}
					if (!Directory.Exists(ds.DoneFolder))
					{
						try
						{
							Directory.CreateDirectory(Path.GetDirectoryName(ds.DoneFolder));
							pfnLogFunc("ScanFolder created: " + ds.DoneFolder);
						}
						catch (Exception e)
						{
							pfnLogFunc(string.Format("Cannot access or create done folder {0}, (Customer={1}, DocType={2}). Setting ignored.  Msg={3}", ds.DoneFolder, cl.custName, ds.docName, e.Message));
							InvalidCount++;
							ds.IsValid = false;
							continue;
						}
					}
					// Reached only when both folders exist or were created.
					ds.IsValid = true;
				}
			}


			// IsValid is true if any setting is good.
			Cfg.IsValid = (TotalCount > InvalidCount);
			return Cfg;
		}



	}

}
