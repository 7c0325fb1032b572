using System;
using System.IO;
using System.Reflection;

using ObvaZo.Mobile.CxPool;

namespace ObvaZo.Mobile.CxSync
{
	public static class Helper
	{

		/// <summary>
		/// retrieve download folder for cab files
		/// </summary>
		/// <returns>directory path</returns>
		public static string GetCabDestinationDir()
		{
			// retrieve download folder
			string destination = CxAppConfig.GetSetting( "CabDestinationDir" );
			// create folder if necessary
			if ( !Directory.Exists( destination ) )
			{
				Directory.CreateDirectory( destination );
			}
			// A trailing backslash is removed so callers can append "\" plus a file name.
			return destination.TrimEnd( '\\' );
		}

		/// <summary>
		/// checks if file exists and is locked
		/// </summary>
		/// <param name="filePath">complete path to file</param>
		/// <returns>true if locked</returns>
		public static bool IsFileLocked( string filePath )
		{
			if ( !File.Exists( filePath ) )
			{
				return false;
			}
			FileStream stream = null;
			try
			{
				// An exclusive read/write open fails with IOException while another handle holds
				// the file, which is what marks it as locked.
				stream = File.Open( filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None );
			}
			catch ( IOException )
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			finally
			{
				if ( stream != null )
					stream.Close();
			}
			//file is not locked
			return false;
		}

		/// <summary>
		/// helper to extract cab file ressource to filesystem
		/// </summary>
		/// <param name="ressource">name of ressource in assembly</param>
		/// <param name="fileName">complete destination path</param>
		public static void ExtractResourceToFile( string ressource, string fileName )
		{
			try
			{
				// Waits without a time limit until the destination can be opened exclusively, so
				// it does not overwrite a file still in use.
				while ( IsFileLocked( fileName ) )
				{
					System.Threading.Thread.Sleep( 1000 );
				}
				// retrieve calling assembly to find correct ressource
				System.Reflection.Assembly assm = System.Reflection.Assembly.GetCallingAssembly();
				using ( BinaryReader binReader = new BinaryReader( assm.GetManifestResourceStream( ressource ) ) )
				{
					using ( BinaryWriter binWriter = new BinaryWriter( new FileStream( fileName, FileMode.Create ) ) )
					{
						// store length
						long length = binReader.BaseStream.Length;
						// Copies in 64 KB blocks so the whole resource never has to be held in
						// memory at once.
						while ( length > 0 )
						{
							// read in 65.536 byte blocks
							byte[] buffer = binReader.ReadBytes( (int)Math.Min( length, 65536 ) );
							// write to file
							binWriter.Write( buffer );
							length -= buffer.Length;
						}
					}
				}
			}
			catch ( Exception ex )
			{
				CxCommon.HandleError( "ExtractResourceToFile", ex );
			}
		}

		public static bool SplitCabName( string cabName, out string manufacturer, out string productName, out string version, out int major, out int minor, out int build, out int revision )
		{
			manufacturer = string.Empty;
			productName = string.Empty;
			version = string.Empty;
			major = 0;
			minor = 0;
			build = 0;
			revision = 0;
			string[] parts = cabName.Split( '_' );
			if ( 1 < parts.Length )
			{
				manufacturer = parts[1];
			}
			if ( 2 < parts.Length )
			{
				productName = parts[2];
			}
			if ( 3 < parts.Length )
			{
				version = parts[3];
				string[] versions = version.Split( '.' );
				if ( 4 == versions.Length )
				{
					try
					{
						major = Convert.ToInt32( versions[0] );
						minor = Convert.ToInt32( versions[1] );
						build = Convert.ToInt32( versions[2] );
						revision = Convert.ToInt32( versions[3] );
					}
					catch ( Exception )
					{
						// a part that is no number makes the name invalid
						major = 0;
					}
				}
			}
			// Returns true only with exactly four underscore parts, the expected prefix, non-empty
			// fields and a major version above 0.
			if ( 4 == parts.Length && parts[0] == "syncCabFile" && manufacturer != string.Empty && productName != string.Empty && version != string.Empty && major > 0 )
			{
				return true;
			}
			else
			{
				// failcheck of cabname itself
				manufacturer = cabName.Replace( parts[0], string.Empty );
				manufacturer = manufacturer.TrimStart( '_' );
				return false;
			}
		}

	}

}
