/*
 * Runs a logon dialog that checks a salted MD5 password against the local SQL CE user table, a
 * license lookup, password-keyed Rijndael encryption helpers, and a tool that hides start menu
 * entries and later restores them. LogonForm finds the user row, picks which of two ID and
 * password pairs the input matched, and passes them to CheckPassword, which hashes through
 * CxCrypt.GetMD5Hash. Every CxCrypt Encrypt and Decrypt overload derives the same key and IV from
 * the static password and salt fields, so changing Password changes what earlier output decrypts
 * to. CxStartMenu moves shortcuts and folders into a configured target folder and back, recording
 * each moved item in syncCxStartMenu so that ShowChecked can return the items linked in
 * syncCxStartMenuChecked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text;
using System.Windows.Forms;

using System.Security.Cryptography;

namespace ObvaZo.Mobile.CxPool
{
	#region LogonForm
	/// <summary>
	/// Shows the logon dialog
	/// </summary>
	public class LogonForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label labelUser;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Label labelHint;
		private System.Windows.Forms.TextBox textUser;

		/// <summary>
		/// Stays empty until OnOK accepts a password. It then holds the row's strUserID, even when
		/// the user typed the name hint or the second ID.
		/// </summary>
		private string userID = string.Empty;
		public string UserID
		{
			get { return userID; }
		}

		public LogonForm()
		{
			InitializeComponent();
		}

		private void LogonForm_Load(object sender, System.EventArgs e)
		{
			// disable the auto suggestion.
			CxCommon.InputContext.SetAutoSuggestion(this.textPassword.Handle, false);

			labelHint.Text = string.Format("Um diese Funktion ausführen zu können müssen Sie sich an {0} anmelden.", CxAppConfig.AppTitle);


            // Registry.GetValue returns the empty-string default when the value is missing and
            // null when the key itself is missing, so the user box is prefilled only when a
            // previous successful logon stored a name.
            object hint = Microsoft.Win32.Registry.GetValue(CxSec.REGKEY_CU_SEC, "LastLogonUser", string.Empty);
            if (hint != null)
            {
                textUser.Text = hint.ToString();
                textUser.Focus();
                textUser.SelectAll();
            }
		}

		private void LogonForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}

		/// <summary>
		/// Only textPassword's KeyPress is wired to this handler, so Enter submits only from the
		/// password box.
		/// </summary>
		private void OnKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Enter key
			if (e.KeyChar == 13)
			{
				// Marking the key handled stops the carriage return from reaching the text box
				// before OnOK runs.
				e.Handled = true;
				OnOK(sender, null);
			}
		}

		private void OnOK(object sender, System.EventArgs e)
		{
			try
			{
				// get the input user name
				string inputUser = textUser.Text;

				#region Authenticate
				// get the user's name and password from the database.
				using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
				{
					// retrieve the data from the user table.
					string sqlQuery = string.Format(@"SELECT strUserID, strNameHint, strUserID2, strPassword, strPassword2 
													FROM CxSecUser 
													WHERE strUserID = N'{0}' OR strNameHint =N'{0}' OR (strUserID2 = N'{0}' AND strUserID2 <> N'')",
													CxCommon.PSQL(inputUser, 254));
					// The WHERE clause matches the input against strUserID, strNameHint or a
					// non-empty strUserID2. PSQL prepares the input for embedding in the literal.
					using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sqlQuery, conn))
					{
						System.Data.SqlServerCe.SqlCeDataReader reader = cmd.ExecuteReader();
						// Only the first matching row is used, even if several rows match.
						if (reader.Read())	// got the map
						{
							string userID = (string)reader["strUserID"];
							string userNameHint = (string)reader["strNameHint"];
							string userID2 = (string)reader["strUserID2"];
							// hashUserID is the ID that was mixed into the stored hash. strUserID
							// and the name hint share strUserID and strPassword, while strUserID2
							// uses strPassword2. If none of the three compares equal to the input,
							// both strings stay empty.
							string hashUserID = string.Empty;
							string userPassword = string.Empty;

							// we found the user, extract it's password
							if (inputUser.Equals(userID, StringComparison.InvariantCultureIgnoreCase) || inputUser.Equals(userNameHint, StringComparison.InvariantCultureIgnoreCase)) // userID and NameHint have the samle salt and passwords
							{
								hashUserID = (string)reader["strUserID"];
								userPassword = (string)reader["strPassword"];
							}
							else if (inputUser.Equals(userID2, StringComparison.InvariantCultureIgnoreCase))
							{
								hashUserID = (string)reader["strUserID2"];
								userPassword = (string)reader["strPassword2"];
							}

							// now check if the database password is the same as our password
							if (CheckPassword(textPassword.Text, userPassword, hashUserID))
							{
                                // Set before Close so that a caller who sees DialogResult.OK can
                                // read UserID.
                                this.userID = userID;

                                // save the inputed user name to the registry
                                Microsoft.Win32.Registry.SetValue(CxSec.REGKEY_CU_SEC, "LastLogonUser", textUser.Text);

                                this.DialogResult = DialogResult.OK;
                                this.Close();
							}
							else	// login is faild.
							{
                                CxCommon.ShowExclamation(Properties.Resources.LogonFaild);
								textPassword.Focus();
								textPassword.SelectAll();
							}
						}
						else	// user is not exist in table
						{
                            CxCommon.ShowExclamation(Properties.Resources.UserMissing);
							textUser.Focus();
							textUser.SelectAll();
						}
						// The reader is closed in every branch before the using block disposes the
						// connection.
						reader.Close();
					}
				}
				#endregion
			}
			catch (Exception ex)
			{
				// Database and hashing exceptions are reported here and the dialog stays open.
				CxCommon.HandleError(this, ex);	
			}
		}

		// The Cancel button
		private void OnCancel(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		/// <summary>
		/// The stored hash has the form of an optional "FEFF" marker, then a 15-character salt,
		/// then 32 hex digits of MD5 over salt + lowercased ID + password. The marker selects
		/// UTF-16 bytes instead of ASCII. For example, "FEFF" plus 47 characters loses its marker,
		/// takes the first 15 characters as the salt, and is compared with the salt plus a freshly
		/// computed 32-character hash. If fewer than 15 characters remain, Substring throws.
		/// </summary>
		public static bool CheckPassword(string plainPassword, string savedHash, string userID)
		{
		
			bool toASCII = true;

			if (savedHash.StartsWith("FEFF"))
			{
				toASCII = false;
				savedHash = savedHash.Remove(0, 4);
			}

			// get the password salt.
			string salt = savedHash.Substring(0, 15);

			// convert user ID to lower case letters
			userID = userID.ToLower();
					
			// Lowercasing the ID means "Admin" and "ADMIN" produce the same hash input for the
			// same salt and password.
			string text = salt + userID + plainPassword;
			string newHash = salt + CxCrypt.GetMD5Hash(text, toASCII);

			// This is an ordinal, case-sensitive comparison. GetMD5Hash emits uppercase hex, so a
			// stored hash only matches when its hex digits are uppercase.
			return newHash == savedHash;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are released only on an explicit Dispose, not during
			// finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogonForm));
            this.mainMenu1       = new System.Windows.Forms.MainMenu();
            this.labelUser       = new System.Windows.Forms.Label();
            this.textPassword    = new System.Windows.Forms.TextBox();
            this.labelPassword   = new System.Windows.Forms.Label();
            this.buttonCancel    = new System.Windows.Forms.Button();
            this.buttonOK        = new System.Windows.Forms.Button();
            this.labelHint       = new System.Windows.Forms.Label();
            this.textUser        = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labelUser
            // 
            resources.ApplyResources(this.labelUser, "labelUser");
            this.labelUser.BackColor = System.Drawing.Color.LightYellow;
            this.labelUser.Name = "labelUser";
            // 
            // textPassword
            // 
            resources.ApplyResources(this.textPassword, "textPassword");
            this.textPassword.Name = "textPassword";
            this.textPassword.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.OnKeyPress);
            // 
            // labelPassword
            // 
            resources.ApplyResources(this.labelPassword, "labelPassword");
            this.labelPassword.BackColor = System.Drawing.Color.LightYellow;
            this.labelPassword.Name = "labelPassword";
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Click += new System.EventHandler(this.OnCancel);
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Click += new System.EventHandler(this.OnOK);
            // 
            // labelHint
            // 
            resources.ApplyResources(this.labelHint, "labelHint");
            this.labelHint.BackColor = System.Drawing.Color.LightYellow;
            this.labelHint.Name = "labelHint";
            // 
            // textUser
            // 
            resources.ApplyResources(this.textUser, "textUser");
            this.textUser.Name = "textUser";
            // 
            // LogonForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.LightYellow;
            resources.ApplyResources(this, "$this");
            this.ControlBox = false;
            this.Controls.Add(this.textUser);
            this.Controls.Add(this.labelHint);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textPassword);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.labelUser);
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "LogonForm";
            this.Load += new System.EventHandler(this.LogonForm_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.LogonForm_Closing);
            this.ResumeLayout(false);

		}
		#endregion
	}
	#endregion

	public class CxLic
	{
		/// <summary>
		/// Check if the target barcode is valid.
		/// </summary>
		/// <param name="license">The target barcode.</param>
		/// <returns>True if the barcode is valid, otherwise false.</returns>
		public static bool IsLicValid(string license)
		{
			// Query the local sql barcode file in "SyncLicTable" 
			string condition = string.Format("strLicense = N'{0}'", license == null ? null : license.Replace("'", "''"));

			// Query the local sql database
			object objLicense;
			// The quote doubling keeps a license containing ' inside the literal. A null license
			// formats as an empty literal. DBLookup returning false means no row was found.
			if (!CxSqlCe.DBLookup("strLicense", "syncCxLic", condition, out objLicense))
				return false;

			// This is an exact, case-sensitive match, so a row that the database matched under a
			// different letter case still yields false.
			if (license == objLicense.ToString())
				return true;

			return false;
		}
	}

	/// <summary>
	/// Summary description for Crypt.
	/// </summary>
	public class CxCrypt
	{
		/// <summary>
		/// Both fields feed PasswordDerivedKey. salt never changes, but the Password setter
		/// replaces password for every later key derivation.
		/// </summary>
		private static string salt = "<ENCRYPTION_SALT>";
		private static string password = "<ENCRYPTION_PASSWORD>";
		public static string Password { set { password = value; } }

		/// <summary>
		/// ASCII mode turns every non-ASCII character into '?', so in that mode two passwords that
		/// differ only in such characters hash alike. Unicode mode hashes UTF-16LE bytes. The
		/// result is 32 uppercase hex digits (the byte 0x0A becomes "0A"), or an empty string after
		/// an error.
		/// </summary>
		public static string GetMD5Hash(string plain, bool ascii)
		{
			try
			{
				// encrypt password	
				using(MD5 md5 = MD5.Create())
				{
					byte[] textBytes = null;
					if(ascii)
						textBytes = System.Text.Encoding.ASCII.GetBytes(plain);
					else
						textBytes = System.Text.Encoding.Unicode.GetBytes(plain);
					byte[] hashBytes = md5.ComputeHash(textBytes);

					StringBuilder hash = new StringBuilder();
					for(int i = 0; i < hashBytes.Length; i++)
					{
						hash.Append(hashBytes[i].ToString("X2"));
					}
					return hash.ToString();
				}
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.GetMD5Hash", e);
				return String.Empty;
			}
		}

		// Hash an input string and compare it to a stored hash.
		public static bool VerifyMD5Hash(string plain, string hash, bool ascii)
		{
			// This compares ignoring case, unlike CheckPassword. Because GetMD5Hash returns an
			// empty string on failure, a failed hash matches only an empty stored hash.
			try
			{
				// encrypt password	
				using(MD5 md5 = MD5.Create())
				{
					// Hash the input.
					string hashOfInput = GetMD5Hash(plain, ascii);

					// Create a StringComparer an compare the hashes.
					StringComparer comparer = StringComparer.OrdinalIgnoreCase;

					if (0 == comparer.Compare(hashOfInput, hash))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.VerifyMD5Hash", e);
				return false;
			}
		}


		
		/// <summary>
		/// Rijndael.Create defaults to a 128-bit block, CBC mode and PKCS7 padding, so the output
		/// length rounds up to the next multiple of 16. For example, 10 bytes give 16 and 16 bytes
		/// give 32.
		/// </summary>
		private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV) 
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				Rijndael alg = Rijndael.Create();
				alg.Key = Key;
				alg.IV = IV;
				CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
				cs.Write(clearData, 0, clearData.Length);
				// Closing the CryptoStream writes the final padded block. Reading ms before this
				// point would drop that block.
				cs.Close();
				byte[] encryptedData = ms.ToArray();
				return encryptedData;
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Encrypt", e);
				return (new byte[0]);
			}
		}

		/// <summary>
		/// The text is encrypted as UTF-16 and returned as Base64. For example, "ab" is 4 bytes,
		/// becomes 16 bytes of ciphertext, and ends as 24 Base64 characters.
		/// </summary>
		public static string Encrypt(string clearText) 
		{
			try
			{
				byte[] clearData = System.Text.Encoding.Unicode.GetBytes(clearText);
				byte[] Key = new byte[32];
				byte[] IV = new byte[16];
				PasswordDerivedKey(ref Key, ref IV);
				byte[] encryptedData = Encrypt(clearData, Key, IV);
				return Convert.ToBase64String(encryptedData);
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Encrypt", e);
				return String.Empty;
			}
		}

		/// <summary>
		/// Every call uses the same derived key and IV, so equal plaintexts always produce equal
		/// ciphertexts.
		/// </summary>
		public static byte[] Encrypt(byte[] clearData)
		{
			try
			{
				byte[] Key = new byte[32];
				byte[] IV = new byte[16];
				PasswordDerivedKey(ref Key, ref IV);
				return Encrypt(clearData, Key, IV);
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Encrypt", e);
				return (new byte[0]);
			}
		}

		public static void Encrypt(string fileIn, string fileOut)
		{
			try
			{
				FileStream fin = new FileStream(fileIn, FileMode.Open, FileAccess.Read);
				FileStream fout = new FileStream(fileOut, FileMode.Create, FileAccess.Write);
				byte[] Key = new byte[32];
				byte[] IV = new byte[16];
				PasswordDerivedKey(ref Key, ref IV);
				Rijndael alg = Rijndael.Create();
				alg.Key = Key;
				alg.IV = IV;
				CryptoStream cs = new CryptoStream(fout, alg.CreateEncryptor(), CryptoStreamMode.Write);
				// The last Read returns 0, which writes nothing and ends the loop. cs.Close then
				// writes the padding and closes fout.
				int bufferLen = 4096;
				byte[] buffer = new byte[bufferLen];
				int bytesRead;
				do
				{
					bytesRead = fin.Read(buffer, 0, bufferLen);
					cs.Write(buffer, 0, bytesRead);
				} while(bytesRead != 0);
				cs.Close();
				fin.Close();
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Encrypt", e);
			}
		}


		/// <summary>
		/// Key must be 16, 24 or 32 bytes and IV 16 bytes for the default block size. A wrong key
		/// or damaged data fails the padding check when cs closes, and the method returns an empty
		/// array.
		/// </summary>
		public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV) 
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				Rijndael alg = Rijndael.Create();
				alg.Key = Key;
				alg.IV = IV;
				CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
				cs.Write(cipherData, 0, cipherData.Length);
				cs.Close();
				byte[] decryptedData = ms.ToArray();
				return decryptedData;
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Decrypt", e);
				return (new byte[0]);
			}
		}

		/// <summary>
		/// The input is expected to be the Base64 output of Encrypt(string). Text that is not valid
		/// Base64 throws FormatException and yields an empty string, as does any failure inside the
		/// byte-array Decrypt.
		/// </summary>
		public static string Decrypt(string cipherText)
		{
			try
			{
				byte[] cipherData = Convert.FromBase64String(cipherText);
				byte[] Key = new byte[32];
				byte[] IV = new byte[16];
				PasswordDerivedKey(ref Key, ref IV);
				byte[] decryptedData = Decrypt(cipherData, Key, IV);
				return System.Text.Encoding.Unicode.GetString(decryptedData, 0, decryptedData.Length);
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Decrypt", e);
				return String.Empty;
			}
		}

		public static byte[] Decrypt(byte[] cipherData)
		{
			try
			{
				byte[] Key = new byte[32];
				byte[] IV = new byte[16];
				PasswordDerivedKey(ref Key, ref IV);
				return Decrypt(cipherData, Key, IV);
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Decrypt", e);
				return (new byte[0]);
			}
		}

		/// <summary>
		/// FileMode.Create truncates an existing output file before decryption starts.
		/// </summary>
		public static void Decrypt(string fileIn, string fileOut)
		{
			try
			{
				// the streams are closed also when the decryptor throws (wrong key, damaged input)
				using (FileStream fin = new FileStream(fileIn, FileMode.Open, FileAccess.Read))
				using (FileStream fout = new FileStream(fileOut, FileMode.Create, FileAccess.Write))
				{
					byte[] Key = new byte[32];
					byte[] IV = new byte[16];
					PasswordDerivedKey(ref Key, ref IV);
					Rijndael alg = Rijndael.Create();
					alg.Key = Key;
					alg.IV = IV;
					CryptoStream cs = new CryptoStream(fout, alg.CreateDecryptor(), CryptoStreamMode.Write);
					int bufferLen = 4096;
					byte[] buffer = new byte[bufferLen];
					int bytesRead;
					do
					{
						bytesRead = fin.Read(buffer, 0, bufferLen);
						cs.Write(buffer, 0, bytesRead);
					} while(bytesRead != 0);
					cs.Close();
					fin.Close();
				}
			}
			catch(Exception e)
			{
				CxCommon.HandleError("CxCrypt.Decrypt", e);
			}
		}

		/// <summary>
		/// The key is MD5 of the UTF-16 password in bytes 0 to 15 followed by MD5 of the UTF-16
		/// salt in bytes 16 to 31, giving a 256-bit key. The IV repeats the password hash. The
		/// caller's arrays are filled in place.
		/// </summary>
		private static void PasswordDerivedKey(ref byte[] key, ref byte[] iv)
		{
			MD5 md5 = MD5.Create();

			if(128 == md5.HashSize) // RSA requires 128-bit
			{
				byte[] passwordHash = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(password));
				byte[] saltHash = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(salt));
				Buffer.BlockCopy(passwordHash, 0, key, 0, 16);
				Buffer.BlockCopy(saltHash, 0, key, 16, 16);
				Buffer.BlockCopy(passwordHash, 0, iv, 0, 16);
			}
		}
	}

	#region CxStartMenu
	public class CxStartMenu
	{
		// Get start menu path
		[System.Runtime.InteropServices.DllImport("coredll.dll")] 
		private static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, System.Text.StringBuilder lpszPath, int nFolder, int fCreate);

		// Change the startmenu config item in the app config
		private const string TARGET_DIR = "StartMenuTargetDir";
		/// <summary>
		/// The setting holds semicolon-separated base names without extension, compared ignoring
		/// case.
		/// </summary>
		private const string EXCLUDE_LIST = "StartMenuExcludeList";

		/// <summary>
		/// Get start menu path
		/// </summary>
		/// <returns></returns>
		private static string GetStartMenuFolder()
		{

			// The loop below checks each subfolder of the special start menu folder for a file
			// whose base name is cxsync. If one is found, that subfolder's relative part is
			// appended. For example, a match in "<start menu>\Programs" yields "<start
			// menu>\Programs" with no trailing backslash. Otherwise "\Programs\" is appended.
			System.Text.StringBuilder startMenu = new System.Text.StringBuilder(255);
			SHGetSpecialFolderPath(IntPtr.Zero, startMenu, (int)CxAppConfig.CSIDL_SpecialFolder.CSIDL_STARTMENU, 0);

			// In CE Set 24.8.203 is was discovered that the startmenu directory 
			// has been changed from '\Windows\Startup' to '\Windows\Startup\Programs'.
			// In order the device will run as required, the intent is to 
			// determine if the special folder path '\Programs' name is to be
			// appended to the startmenu folder. The determination is restricted to
			// within the context of this assembly (winCE device) only, whereby, 
			// cxSync must already have been installed.

			// Start off by assuming the 'Startup' folder requires appending -- the 
			// 'Programs' sub-folder has been introduced with CE OS l.c.

			bool bAppend = true;

			// Get the list of directories under the 'Startup' folder

			string[] dirSubs = Directory.GetDirectories(startMenu.ToString(),"*");
			foreach(string dirSub in dirSubs)
			{
				string[] fileSubs = Directory.GetFiles(dirSub,"*");
				foreach(string fileSub in fileSubs)
				{
					if("cxsync" == Path.GetFileNameWithoutExtension(fileSub).ToLower())
					{
						// Found the cxsync.lnk file, therefore 
						// the 'Startup' folder path is NOT to be appended		
						bAppend = false;

						// disable break; --  break only from incremental foreach;
						break;
					}
				}
				
				if(!bAppend)
				{
					// and force break from complete foreach loop
					startMenu.Append(dirSub.Replace(startMenu.ToString(),""));
					// This exits the outer loop, so only the first subfolder holding the file is
					// used.
					break;
				}
			}
			
			// cxsync has not been installed, therefore 
			// let it determine and append the standard folder path
			if(bAppend)		
				startMenu.Append("\\Programs\\");		

			return startMenu.ToString();
		}

		/// <summary>
		/// If dest already exists, the source is deleted instead of moved, so the copy already at
		/// dest wins. The read-only flag is cleared first so that Delete succeeds. A missing source
		/// does nothing.
		/// </summary>
		private static void MoveFile(string source, string dest)
		{
			if(File.Exists(source))
			{
				if(!File.Exists(dest))
					File.Move(source, dest);
				else
				{
					// StartMenu folder is on CompactFlash card 
					// and files was preset, delete them.
					FileInfo fMenu = new FileInfo(source);

					if((fMenu.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
						fMenu.Attributes &= ~FileAttributes.ReadOnly;

					File.Delete(source);
				}
			}
		}

		/// <summary>
		/// This follows the same rules as MoveFile, but deletes recursively and clears read-only
		/// only on the top folder.
		/// </summary>
		private static void MoveDirectory(string source, string dest)
		{
			if(Directory.Exists(source))
			{
				if(!Directory.Exists(dest))
					Directory.Move(source, dest);
				else
				{
					DirectoryInfo diMenu = new DirectoryInfo(source);

					if((diMenu.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
						diMenu.Attributes &= ~FileAttributes.ReadOnly;

					Directory.Delete(source, true);
				}
			}
		}

		/// <summary>
		/// Hide all items in windows ce startmenu
		/// </summary>
		public static void HideAll()
		{
			// Get start menu path
			string startmenuFolder = GetStartMenuFolder();
			string targetFolder;

			// Allow some items to be checked in even though HideAll is execute
			string excludeList = CxAppConfig.GetSetting(EXCLUDE_LIST);

			string[] excludes = null;
			if (!string.IsNullOrEmpty(excludeList))
                excludes = excludeList.Split(';');

			// setting target folder
            targetFolder = CxAppConfig.GetSetting(TARGET_DIR);
			// Without a target folder nothing is hidden, and the target folder is not created.
			if (string.IsNullOrEmpty(targetFolder))
				return;

			// check and make folder fullpath is valid
			if (startmenuFolder[startmenuFolder.Length - 1] != '\\')
				startmenuFolder += "\\";

			// Both paths must end in a backslash because names are joined by plain concatenation
			// below. GetStartMenuFolder can return a path without one.
			if (targetFolder[targetFolder.Length - 1] != '\\')
				targetFolder += "\\";

			// create the directory to make sure it exists
			if(!Directory.Exists(targetFolder))
				Directory.CreateDirectory(targetFolder);

			// Failures in the directory creation above are not caught here and reach the caller.
			try
			{
				//
				// cxSync itself and cxSync items must be in the startmenu so you 
				// can clean out the all program when you power up
				//

				foreach (string exitem in excludes ?? new string[0])
				{
					// Exclusions are first moved back into the start menu and dropped from
					// syncCxStartMenu. Only ".lnk" shortcuts are restored this way, not folders.
					string exFile = exitem + ".lnk";

					// cxSync's cxsync.lnk and cxSync.lnk must stay in Startup folder
					MoveFile(targetFolder + exFile, startmenuFolder + exFile);

					// delete from the database
					DeleteFromSavedData(exitem);
				}

				// move the rest of .lnk and folders
				string[] startmenuFiles = Directory.GetFiles(startmenuFolder, "*");
				// IsExcluded rereads the setting for every item.
				foreach (string startmenuFile in startmenuFiles)
				{
					if (!IsExcluded(Path.GetFileNameWithoutExtension(startmenuFile)))
					{
						// The item is moved only when InsertToSavedData reports it as unchecked,
						// so checked items stay visible while still being recorded.
						if (InsertToSavedData(Path.GetFileNameWithoutExtension(startmenuFile), startmenuFile))
							MoveFile(startmenuFile, targetFolder + Path.GetFileName(startmenuFile));
					}
				}

				string[] startmenuDirs = Directory.GetDirectories(startmenuFolder, "*");
				foreach (string startmenuDir in startmenuDirs)
				{
					if (!IsExcluded(Path.GetFileNameWithoutExtension(startmenuDir)))
					{
						if (InsertToSavedData(Path.GetFileNameWithoutExtension(startmenuDir), startmenuDir))
							MoveDirectory(startmenuDir, targetFolder + Path.GetFileName(startmenuDir));
					}
				}
			}
			catch (Exception exp)
			{
 				CxCommon.HandleError("StartMenu::HideAll", exp);
			}
		}

		/// <summary>
		/// Show all items which user level has permission to access it.
		/// </summary>
		public static void ShowChecked()
		{
			// setting target folder
            string targetFolder = CxAppConfig.GetSetting(TARGET_DIR);
			// Unlike HideAll and ShowAll, this method has no try block, so database and file
			// errors reach the caller.
			if (string.IsNullOrEmpty(targetFolder))
				return;

			if (targetFolder[targetFolder.Length - 1] != '\\')
				targetFolder += "\\";

			// Open the connection
			using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
			{
				// retrieve start menu names
				string sqlQuery = @"SELECT m.strName, m.strFilepath 
									FROM syncCxStartMenu m JOIN syncCxStartMenuChecked c ON m.guidID = c.guidID";
				using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sqlQuery, conn))
				{
					System.Data.SqlServerCe.SqlCeDataReader reader = cmd.ExecuteReader();
					while (reader.Read())	// got the map
					{
						string name = reader["strName"].ToString();
						string filepath = reader["strFilePath"].ToString();

						// The stored path is the item's original full path. The extension
						// comparison is case-sensitive, so a ".LNK" entry would be treated as a
						// folder.
						if (Path.GetExtension(filepath) == ".lnk")
							MoveFile(targetFolder + Path.GetFileName(filepath), filepath);
						else
							MoveDirectory(targetFolder + Path.GetFileName(filepath), filepath);
					}
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Show all items in windows ce all programs.
		/// </summary>
		public static void ShowAll()
		{
			// Get start menu path
			string startmenuFolder = GetStartMenuFolder();
			string targetFolder;

			// setting target folder
            targetFolder = CxAppConfig.GetSetting(TARGET_DIR);
			if (string.IsNullOrEmpty(targetFolder))
				return;


			// check and make folder fullpath is valid
			if (startmenuFolder[startmenuFolder.Length - 1] != '\\')
				startmenuFolder += "\\";

			if (targetFolder[targetFolder.Length - 1] != '\\')
				targetFolder += "\\";


			// Everything in the target folder is moved back whether or not it is checked. The
			// database rows are left unchanged.
			try
			{
				// move files back to allprograms folder
				string[] files = Directory.GetFiles(targetFolder, "*");
				foreach (string file in files)
				{
					MoveFile(file, startmenuFolder + Path.GetFileName(file));
				}

				// move directories back to allprograms folder
				string[] dirs = Directory.GetDirectories(targetFolder, "*");
				foreach (string dir in dirs)
				{
					MoveDirectory(dir, startmenuFolder + Path.GetFileName(dir));
				}
			}
			catch (Exception exp)
			{
				CxCommon.HandleError("StartMenu::ShowAll", exp);
			}
		}

		private static bool IsExcluded(string name)
		{
			bool bResult = false;
            string excludes = CxAppConfig.GetSetting(EXCLUDE_LIST);
			string[] items = null;
			if (!string.IsNullOrEmpty(excludes))
			{
				items = excludes.Split(';');
				foreach (string item in items)
				{
					// Both sides are lowercased, so "Calc" matches "calc". An empty setting
					// excludes nothing.
					if (item.ToLower().CompareTo(name.ToLower()) == 0)
					{
						bResult = true;
						break;
					}
				}
			}

			return bResult;
		}

		/// <summary>
		/// Returns true when the item should be hidden. An unknown name is inserted with its
		/// original path and returns true. A recorded name returns false as soon as any matching
		/// row has a linked syncCxStartMenuChecked entry. For example, a recorded and checked
		/// "Calc" returns false and stays visible.
		/// </summary>
		private static bool InsertToSavedData(string name, string filePath)
		{
			bool bExist = false;
			bool bChecked = true;
			// Open the connection
			using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
			{
				// retrieve start menu names
				string sqlQuery = @"SELECT c.guidID 
							FROM syncCxStartMenu m LEFT OUTER JOIN syncCxStartMenuChecked c ON m.guidID = c.guidID
							WHERE m.strName = @name";
				using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sqlQuery, conn))
				{
					cmd.Parameters.AddWithValue("@name", name);
					System.Data.SqlServerCe.SqlCeDataReader reader = cmd.ExecuteReader();
					while (reader.Read())	// got the map
					{
						bExist = true;
						string guidID = reader["guidID"].ToString();
						if (!string.IsNullOrEmpty(guidID))
							bChecked = false;
					}
					reader.Close();
				}
				// The insert happens only for a new name, so repeated HideAll runs keep the first
				// recorded path.
				if (!bExist)
				{
					sqlQuery = @"INSERT INTO [syncCxStartMenu]([strName],[strFilepath])
													VALUES (@name,    @filePath)";
					using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sqlQuery, conn))
					{
						cmd.Parameters.AddWithValue("@name", name);
						cmd.Parameters.AddWithValue("@filePath", filePath);
						cmd.ExecuteNonQuery();
					}
				}
			}
			return bChecked;
		}

		/// <summary>
		/// Deletes every row with this name, so an item removed from the exclusion list is recorded
		/// afresh the next time HideAll runs.
		/// </summary>
		private static void DeleteFromSavedData(string name)
		{
			// Open the connection
			using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
			{
				// retrieve start menu names
				string sqlQuery = @"DELETE [syncCxStartMenu]
											WHERE [strName] = @name";
				using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sqlQuery, conn))
				{
					cmd.Parameters.AddWithValue("@name", name);
					cmd.ExecuteNonQuery();
				}
			}
		}
	}
	#endregion
}
