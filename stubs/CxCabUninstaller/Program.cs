// Stand-in for the product's CxCabUninstaller.exe helper, which on the device removes the installed
// application. Here it only says what it was asked to uninstall; nothing is removed on this machine.
using System;

namespace ObvaZo.Mobile.CxCabUninstaller
{
	static class Program
	{
		static int Main(string[] args)
		{
			Console.WriteLine("CxCabUninstaller: asked to uninstall '{0}'; nothing is removed on this machine.", string.Join(" ", args));
			return 0;
		}
	}
}
