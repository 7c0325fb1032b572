/*
 * Opens context help in a browser. Show builds a URL from the configured base address and product,
 * the calling assembly's major.minor version, the parent culture's language and the escaped topic
 * id. It then launches iexplore.exe with that URL. The URL prefix is built once and cached in
 * adress.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Globalization;

namespace ObvaZo.Mobile.CxPool
{
	public class CxHelp
	{
		private static String adress = String.Empty;
		private static String version = String.Empty;

		static public void Show(String id)
		{
			try
			{
				// compute version
				version = string.Empty;
				Assembly assembly = Assembly.GetCallingAssembly();
				if (assembly != null)
				{
					version = assembly.GetName().Version.Major.ToString() + "." + assembly.GetName().Version.Minor.ToString();
				}

				String arg = CxHelp.GetAdress() + Uri.EscapeDataString(id);
				arg += "&redirect=1";

				CxCommon.LaunchAppAsync("iexplore.exe", arg);
			}
			catch (Exception ex)
			{
				CxCommon.HandleError("CxHelp.Show", ex);
			}
		}

		static private String GetAdress()
		{
			if (String.IsNullOrEmpty(CxHelp.adress))
			{
				// help url/base from configuration
				string helpurl = CxAppConfig.GetSetting("OnlineHelpURL");
				if (String.IsNullOrEmpty(helpurl))
					helpurl = "http://help.example/";
				if (helpurl[helpurl.Length - 1] != '/')
					helpurl += '/';
				// name of the product from configuration
				string product = CxAppConfig.GetSetting("OnlineHelpProduct");
				if (String.IsNullOrEmpty(product))
					product = "UnknownProduct";

				// The parent culture drops the region, so de-DE gives de.
				string language = CultureInfo.CurrentCulture.Parent.Name;

				CxHelp.adress = String.Format("{0}geturl.aspx?prod={1}&ver={2}&lang={3}&id=", helpurl, product, CxHelp.version, language);
			}
			return CxHelp.adress;
		}
	}
}
