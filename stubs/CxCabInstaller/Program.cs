// Stand-in for the product's CxCabInstaller.exe helper, which on the device hands .cab files to the
// system's installer. Here it records each .cab of the folder as installed where CxSync reads it
// back (HKCU\Software\ObvaZo.Mobile.CxCabInstaller\Installed\<name>), removes the .cab and asks
// CxSync to synchronize, so that the next sync logs the install.
using System;
using System.IO;
using Microsoft.Win32;

namespace ObvaZo.Mobile.CxCabInstaller
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1 || !Directory.Exists(args[0]))
			{
				Console.Error.WriteLine("usage: CxCabInstaller.exe <folder with .cab files>");
				return 1;
			}
			foreach (string cab in Directory.GetFiles(args[0], "*.cab"))
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ObvaZo.Mobile.CxCabInstaller\Installed\" + Path.GetFileNameWithoutExtension(cab)))
				{
					key.SetValue("CabPath", cab);
					key.SetValue("InstallDate", DateTime.Now.ToString());
					key.SetValue("Logged", 0);
					// written before the .cab goes, so that a sync that finds no .cab finds the record
					key.Flush();
				}
				File.Delete(cab);
				Console.WriteLine("installed: " + cab);
			}
			Registry.SetValue(@"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxSync", "synchronizeNow", true);
			return 0;
		}
	}
}
