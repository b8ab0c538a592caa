using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Policy;


// DO NOT REMOVE ANY PARAMTERS, A CLIENT MAY STILL MAP THEM.  ADD ONLY
namespace AlraNia.EasyFolderLib
{
	public delegate void LogFunc(string Msg);

}
