/*
 * Loads application settings at startup and brings the local database to the current schema
 * version. Init reads the calling assembly's name, title and folder. It then fills one shared
 * key/value collection, first from an optional Common.config and then from a required
 * <module>.config, expanding %CSIDL_...% tokens in each value into shell folder paths. Last it
 * calls UpdateDB. GetSetting and GetSettingAsInt read that collection, so Init must run before
 * them. A failure to read either file is reported through CxCommon.HandleError, requests
 * Application.Exit and makes Init return false.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;

namespace ObvaZo.Mobile.CxPool
{
	public class CxAppConfig
	{
		/// <summary>
		/// Shell folder numbers passed as nFolder to SHGetSpecialFolderPath; ReplaceSpecialFolder
		/// pairs each %NAME% token with one of these members.
		/// </summary>
		public enum CSIDL_SpecialFolder
		{
			CSIDL_APPDATA = 26,
			CSIDL_BITBUCKET = 10,
			CSIDL_DESKTOP = 0,
			CSIDL_DESKTOPDIRECTORY = 16,
			CSIDL_DRIVES = 17,
			CSIDL_FAVORITES = 6,
			CSIDL_FONTS = 20,
			CSIDL_MYMUSIC = 13,
			CSIDL_MYPICTURES = 39,
			CSIDL_MYVIDEO = 14,
			CSIDL_NETWORK = 18,
			CSIDL_PERSONAL = 5,
			CSIDL_PROGRAM_FILES = 38,
			CSIDL_PROGRAMS = 2,
			CSIDL_RECENT = 8,
			CSIDL_STARTMENU = 11,
			CSIDL_STARTUP = 7,
			CSIDL_WINDOWS = 36,
		}

		/// <summary>SHGetSpecialFolderPath - Shell API - Get windows/other default paths.</summary>
		/// <param name="hwndOwner">not used</param>
		/// <param name="lpszPath">output</param>
		/// <param name="nFolder">input</param>
		/// <param name="fCreate">not used</param>
		/// <returns>1 - success (lpszPath is valid), 0 - failure</returns>
		[DllImport("coredll.dll", CharSet = CharSet.Auto)]
		static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, int nFolder, int fCreate);


		/// <summary>
		/// Placeholders until Init overwrites them; m_AppConfig stays null before Init, so
		/// GetSetting throws a NullReferenceException if called earlier.
		/// </summary>
		static String m_strFullName = "Unknown";
		static String m_strAppTitle = "Unknown";
		static String m_strAppPath = null;
		static NameValueCollection m_AppConfig = null;

		/// <summary>
		/// Becomes true only when UpdateDB finishes without an exception; read through IsReady.
		/// </summary>
		static private bool initReady = false; // prevent doubled init-calls from hanging at updateDB()

		public static String FullName
		{
			get
			{
				return m_strFullName;
			}
		}

		public static String AppTitle
		{
			get
			{
				return m_strAppTitle;
			}
		}

		public static String AppPath
		{
			get
			{
				return m_strAppPath;
			}
		}

		public static bool IsReady
		{
			get
			{
				return initReady;
			}
		}
		
		/// <summary>
		/// Replaces every occurrence of one token with the path the shell writes into a
		/// 255-character buffer, and returns whether the token occurred so the caller can stop its
		/// chain.
		/// </summary>
		static private bool ReplaceSF(ref String value, String find, int folder)
		{
			if (value.Contains(find))
			{
				StringBuilder dst = new StringBuilder(255);
				SHGetSpecialFolderPath(IntPtr.Zero, dst, folder, 0);
				value = value.Replace(find, dst.ToString());
				return true;	// found -> break
			}
			return false;	// not found -> keep searching
		}

		/// <summary>
		/// Expands at most one kind of token per value, because the chain stops at the first token
		/// present: in "%CSIDL_WINDOWS%\a;%CSIDL_FONTS%" only the windows token is replaced and the
		/// fonts token stays literal.
		/// </summary>
		static private String ReplaceSpecialFolder(String value)
		{
			if (value.Contains("%"))
			{
				bool found;

				found = ReplaceSF(ref value, "%CSIDL_APPDATA%", (int)CSIDL_SpecialFolder.CSIDL_APPDATA);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_PROGRAM_FILES%", (int)CSIDL_SpecialFolder.CSIDL_PROGRAM_FILES);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_STARTMENU%", (int)CSIDL_SpecialFolder.CSIDL_STARTMENU);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_STARTUP%", (int)CSIDL_SpecialFolder.CSIDL_STARTUP);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_WINDOWS%", (int)CSIDL_SpecialFolder.CSIDL_WINDOWS);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_DESKTOP%", (int)CSIDL_SpecialFolder.CSIDL_DESKTOP);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_RECENT%", (int)CSIDL_SpecialFolder.CSIDL_RECENT);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_PROGRAMS%", (int)CSIDL_SpecialFolder.CSIDL_PROGRAMS);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_PERSONAL%", (int)CSIDL_SpecialFolder.CSIDL_PERSONAL);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_NETWORK%", (int)CSIDL_SpecialFolder.CSIDL_NETWORK);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_MYVIDEO%", (int)CSIDL_SpecialFolder.CSIDL_MYVIDEO);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_MYPICTURES%", (int)CSIDL_SpecialFolder.CSIDL_MYPICTURES);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_MYMUSIC%", (int)CSIDL_SpecialFolder.CSIDL_MYMUSIC);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_FONTS%", (int)CSIDL_SpecialFolder.CSIDL_FONTS);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_FAVORITES%", (int)CSIDL_SpecialFolder.CSIDL_FAVORITES);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_DRIVES%", (int)CSIDL_SpecialFolder.CSIDL_DRIVES);
				// The closing % keeps %CSIDL_DESKTOP% above from matching inside this longer
				// token, so the order of these two checks does not matter.
				if (!found) found = ReplaceSF(ref value, "%CSIDL_DESKTOPDIRECTORY%", (int)CSIDL_SpecialFolder.CSIDL_DESKTOPDIRECTORY);
				if (!found) found = ReplaceSF(ref value, "%CSIDL_BITBUCKET%", (int)CSIDL_SpecialFolder.CSIDL_BITBUCKET);
			}
			return value;
		}

		public static bool Init()
		{
			// Name, title and folder come from the assembly whose code called Init, not from this
			// library.
			Assembly exe = Assembly.GetCallingAssembly();

			CxAppConfig.m_strFullName = exe.GetName().Name;

			object[] attributes = exe.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			// The title is taken only when exactly one AssemblyTitleAttribute exists; otherwise
			// AppTitle stays "Unknown".
			if (1 == attributes.Length && attributes[0].GetType() == typeof(AssemblyTitleAttribute))
			{
				CxAppConfig.m_strAppTitle = ((AssemblyTitleAttribute)attributes[0]).Title;
			}

			CxAppConfig.m_strAppPath = Path.GetDirectoryName(exe.Location);

			// read config files
			String appConfigFile = Path.Combine(AppPath, exe.ManifestModule.Name + ".config");
			// Both files sit in the module's folder; a module named App.exe reads App.exe.config.
			String commonConfigFile = Path.Combine(AppPath, "Common.config");

			CxAppConfig.m_AppConfig = new NameValueCollection();

			// Common.config is optional and a missing one is skipped, while a missing application
			// config fails Init.
			if (File.Exists(commonConfigFile))
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(commonConfigFile);
					// Every appSettings element in the document is scanned, and only its direct
					// <add> children count. An <add> without a key or value attribute throws and
					// fails Init.
					XmlNodeList nodeList = doc.GetElementsByTagName("appSettings");
					foreach (XmlNode nodes in nodeList)
					{
						foreach (XmlNode node in nodes.ChildNodes)
						{
							if (node.NodeType == XmlNodeType.Element && "add" == node.LocalName)
							{
								// Add appends rather than replaces, so a key repeated within
								// Common.config keeps both values, which Get returns comma-joined.
								CxAppConfig.m_AppConfig.Add(node.Attributes["key"].Value,
									ReplaceSpecialFolder(node.Attributes["value"].Value));
							}
						}
					}
				}
				catch (Exception ex)
				{
					string strMsg = string.Format("Reading configuration file '{0}' failed!\nError: '{1}'",
						commonConfigFile, ex.Message);
					CxCommon.HandleError("CxAppConfig.Init", ex, strMsg);
					Application.Exit();
					return false;
				}
			}

			if (!File.Exists(appConfigFile))
			{
				string strMsg = string.Format("Configuration file '{0}' does not exist!", appConfigFile);
				CxCommon.HandleError("CxAppConfig.Init", strMsg);
				Application.Exit();
				return false;
			}

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(appConfigFile);
				XmlNodeList nodeList = doc.GetElementsByTagName("appSettings");
				foreach (XmlNode nodes in nodeList)
				{
					foreach (XmlNode node in nodes.ChildNodes)
					{
						if (node.NodeType == XmlNodeType.Element && "add" == node.LocalName)
						{
							// Keys already set by Common.config are skipped, so Common.config
							// wins. A key repeated in this file keeps only its first value.
							if (m_AppConfig.Get(node.Attributes["key"].Value) == null)
							{
								CxAppConfig.m_AppConfig.Add(node.Attributes["key"].Value,
									ReplaceSpecialFolder(node.Attributes["value"].Value));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				string strMsg = string.Format("Reading configuration file '{0}' failed!\nError: '{1}'",
					appConfigFile, ex.Message);
				CxCommon.HandleError("CxAppConfig.Init", ex, strMsg);
				Application.Exit();
				return false;
			}


			// Reached only after both files loaded. UpdateDB reports its own errors, so Init
			// returns true either way, and IsReady tells whether the database step finished.
			UpdateDB();


			return true;
		}

		public static String GetSetting(String setting)
		{
			return CxAppConfig.m_AppConfig.Get(setting);
		}

		public static int GetSettingAsInt(String setting, int defaultVal)
		{
			String val = CxAppConfig.m_AppConfig.Get(setting);
			// Passes the raw string, which is null when the key is absent, to CxCommon.ToInt
			// together with defaultVal.
			return CxCommon.ToInt(val, defaultVal);
		}

		private const String SOLL_DBVERSION = "2.09.03.00";

		/// <summary>
		/// Without a CxSystem table the schema script runs. Otherwise the version row keyed by this
		/// library's assembly name drives a chain of alter scripts toward SOLL_DBVERSION.
		/// </summary>
		private static void UpdateDB()
		{
			try
			{
				// check version
				if (CxSqlCe.CheckIfTableExists("CxSystem"))
				{
					// The executing assembly is this library, so the row is looked up by its name
					// rather than the application's.
					Assembly assembly = Assembly.GetExecutingAssembly();
					string strDBVersion;
					if (CxSqlCe.GetDBVersion(assembly.GetName().Name, out strDBVersion))
					{
						//  database is NOT up to date 
						if (strDBVersion != SOLL_DBVERSION)
						{
							// v32
							if (strDBVersion == "2.09.00.00")
							{
								CxSqlCe.ExecResourceScript("ObvaZo.Mobile.CxPool.SQL.Alter_2.09.01.00.sql");
								strDBVersion = "2.09.01.00";
							}

							if (strDBVersion == "2.09.01.00")
							{
								// last before Jan. 2015
								// later V40 DB should have "2.09.01.00" as last!
								CxSqlCe.ExecResourceScript("ObvaZo.Mobile.CxPool.SQL.Alter_2.09.02.00.sql");
								strDBVersion = "2.09.02.00";
							}

							if (strDBVersion == "2.09.02.00")
							{
								// 2015-08-20: Upgrade syncCxGoodsData-Table
								CxSqlCe.ExecResourceScript("ObvaZo.Mobile.CxPool.SQL.Alter_2.09.03.00.sql");
								strDBVersion = "2.09.03.00";
							}
						}
					}
					else
					{
						// The catch below reports this, and initReady stays false.
						throw new Exception("Record <" + assembly.GetName().Name + "> not available in table <CxSystem>!");
					}
				}
				else
				{
					CxSqlCe.ExecResourceScript("ObvaZo.Mobile.CxPool.SQL.Schema.sql");
				}

				CxAppConfig.initReady = true; // Init() has updated DB and is finished - prevent recursive hang-up
			}
			catch (Exception ex)
			{
				// Reported but not rethrown, so Init still returns true.
				CxCommon.HandleError("CxAppConfig.UpdateDB", ex);
			}
		}



	}
}
