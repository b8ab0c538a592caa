/*
 * Runs EasyFolderLib as a Windows service: Main hands an instance to ServiceBase.Run, and each
 * start, stop, pause and continue command goes to the matching EasyFolderLib call, with continue
 * going to OnResume.
 */
using System.ServiceProcess;

namespace AlraNia.EasyfolderService
{
	// The Windows service: hands the service control commands to EasyFolderLib.
	public class EasyfolderService : ServiceBase
	{
		private EasyFolderLib.EasyFolderLib _easyFolder = new EasyFolderLib.EasyFolderLib();

		public EasyfolderService()
		{
			ServiceName = "EasyfolderService";
			CanPauseAndContinue = true;
		}

		protected override void OnStart(string[] args)
		{
			_easyFolder.OnStart();
		}

		protected override void OnStop()
		{
			_easyFolder.OnStop();
		}

		protected override void OnPause()
		{
			_easyFolder.OnPause();
		}

		protected override void OnContinue()
		{
			_easyFolder.OnResume();
		}

		public static void Main()
		{
			ServiceBase.Run(new EasyfolderService());
		}
	}
}
