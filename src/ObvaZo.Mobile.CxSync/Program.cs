/*
 * Starts the application. Once CxAppConfig.Init succeeds, it writes the embedded cab installer and
 * uninstaller executables into the application folder and runs the main form; otherwise it exits.
 */
using System;
using System.Windows.Forms;

using ObvaZo.Mobile.CxPool;
using ObvaZo.Mobile.CxSync.Properties;

namespace ObvaZo.Mobile.CxSync
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main()
		{
			if (CxAppConfig.Init())
			{
				Helper.ExtractResourceToFile("ObvaZo.Mobile.CxSync.Installer.CxCabUninstaller.exe", CxAppConfig.AppPath + "\\CxCabUninstaller.exe");
				Helper.ExtractResourceToFile("ObvaZo.Mobile.CxSync.Installer.CxCabInstaller.exe", CxAppConfig.AppPath + "\\CxCabInstaller.exe");

				Application.Run(new MainForm());
			}
		}
	}
}
