using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace ObvaZo.Mobile.CxPool
{
	/// <summary>
	/// Login state lives in the registry under REGKEY_CU_SEC, so every member is static and the
	/// active user survives restarts until the retention time runs out.
	/// </summary>
	public class CxSec
	{
		#region Constants

		#region Registry Entries
		private const String SEC_LOGIN_RETENTION_TIME = "SecLoginRetentionTime [min]";
		#endregion

		#region used GUIDs
		private const String STR_USERID_ADMINISTRATOR = "0BE0B807-E0BC-475C-8498-9DDDA39CE98A";
		#endregion

		#region SEC_RIGHTs
		public const uint SEC_RIGHT_NONE = 0x00000000;	//No Access Rights.
		public const uint SEC_RIGHT_READ = 0x00000001;	//Can See. GRANT_ACCESS
		public const uint SEC_RIGHT_PRINT = 0x00000002;	//Can Print
		public const uint SEC_RIGHT_EXPORT = 0x00000004;	//Can Export
		public const uint SEC_RIGHT_WRITE = 0x00000100;	//Can Change.
		public const uint SEC_RIGHT_ADD = 0x00000200;	//Can Insert.
		public const uint SEC_RIGHT_DELETE = 0x00000400;	//Can Remove.
		public const uint SEC_RIGHT_COPY = 0x00000800;	//Can Copy.
		public const uint SEC_RIGHT_EXECUTE = 0x00001000;	//Can Run.
		public const uint SEC_RIGHT_ADMIN = 0x08000000;	//Can change permissions.
		public const uint SEC_RIGHT_DENY = 0x80000000;	//black button
		public const uint SEC_RIGHT_SET_MODIFY = 0x0000FF01;	//Can see the button enabled - grey entry/row
		public const uint SEC_RIGHT_SET_ADMIN = 0x08FFFFFF;	//Can change permissions
		#endregion

		#endregion

		#region member variables
		static private double retentionTime = 60;	//min
		#endregion

		#region public methods
		static CxSec() 
		{
			try
			{
				// Runs once, on first use of CxSec; CxAppConfig.Init must already have loaded the
				// settings, otherwise GetSetting has no collection to read and the error handler
				// keeps the default of 60 minutes.
				retentionTime = CxAppConfig.GetSettingAsInt(SEC_LOGIN_RETENTION_TIME, (int)retentionTime);
			}
			catch (Exception ex)
			{
				CxCommon.HandleError("CxSec.CxSec", ex);
			}
		}

		/// <summary>
		/// Get the userID of the current active user.
		/// If nessessary request the user to login.
		/// </summary>
		/// <returns>userID of current active user or empty string.</returns>
		static public string GetActiveUser()
		{
			string activeUser = ReadActiveUser();
			DateTime lastAccess = ReadLastAccess();

			// Session is dropped when there is no user, when the last access is older than
			// retentionTime minutes, or when it lies in the future because the clock was set back.
			// With 60 min and last access 10:00, a call at 11:01 asks for login again.
			if (activeUser == String.Empty
				|| lastAccess.AddMinutes(retentionTime) < DateTime.Now
				|| lastAccess > DateTime.Now)
			{
				SaveActiveUser(String.Empty);
				// The user is cleared before the dialog so that a cancelled or failed login leaves
				// nobody logged in.
				return ShowLoginDlg();
			}

			// Touching the access time on every call makes the timeout a sliding one: 60 minutes
			// since the last check, not since login.
			if (activeUser != String.Empty) SaveAccessTime();
			SaveActiveUser(activeUser);
			return activeUser;
		}

		/// <summary>
		/// Force the login dialog, otherwise available information will be used if still valid (retention time).
		/// </summary>
		/// <returns>userID of current active user or empty string.</returns>
		static public string ShowLoginDlg()
		{
			string activeUser = ReadActiveUser();
			try
			{
				using (LogonForm dlg = new LogonForm())
				{
					if (DialogResult.OK == dlg.ShowDialog())
					{
						activeUser = dlg.UserID;
						SaveAccessTime();
						// Only a confirmed login updates the access time; on cancel the previously
						// stored user is written back unchanged.
						CxStartMenu.HideAll(); // login switches user; we have to hide menus left open, references would still point to the old user
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure while showing the dialog ends with nobody logged in rather than
				// keeping the old user.
				activeUser = String.Empty;
				CxCommon.HandleError("CxSec.ShowLoginDlg", ex);
			}
			SaveActiveUser(activeUser);
			return activeUser;
		}

		/// <summary>
		/// Clear active user and logoff.
		/// </summary>
		static public void Logoff()
		{
			SaveActiveUser(String.Empty);
			CxStartMenu.HideAll(); // logout closes all child dialogs
		}

		/// <summary>
		/// Check if the active user is the administrator.
		/// </summary>
		/// <returns></returns>
		static public bool IsActiveUserAdministrator()
		{
			return GetActiveUser() == STR_USERID_ADMINISTRATOR;
		}

		/// <summary>
		/// Returns right of active user.
		/// </summary>
		/// <param name="function">Identifier for a function.</param>
		/// <returns></returns>
		static public uint GetRight(Guid function)
		{
			return GetRight(CxSec.GetActiveUser(), function);
		}

		/// <summary>
		/// Returns right of specific user.
		/// </summary>
		/// <param name="userID">UserID for which case the level shall be checked.</param>
		/// <param name="function">Identifier for a function.</param>
		/// <returns></returns>
		static public uint GetRight(String userID, Guid function)
		{
			try
			{
				if (userID == String.Empty) return CxSec.SEC_RIGHT_NONE;	// no active user, no right

				// The administrator gets the full admin set without a database lookup, so the
				// rights tables need no rows for this user.
				if (userID == STR_USERID_ADMINISTRATOR)	return CxSec.SEC_RIGHT_SET_ADMIN;

				// Function keys take the form "1_<guid>_"; the prefix has to match the
				// strFunctionKey values stored in syncCxSec.
				string strKey = String.Format("1_{0}_", function);

				uint right = CxSec.SEC_RIGHT_NONE;
				using (SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
				{
					string sql = @"SELECT lRightSet, lRight 
																				FROM syncCxSec JOIN CxSecUser ON CxSecUser.lCxSecUserID = syncCxSec.lSecUserID
																				WHERE CxSecUser.strUserID = @userID AND syncCxSec.strFunctionKey = @functionKey ";
					using (SqlCeCommand cmd = new SqlCeCommand(sql, conn))
					{
						cmd.Parameters.AddWithValue("@userID", userID);
						cmd.Parameters.AddWithValue("@functionKey", strKey);
						SqlCeDataReader reader = cmd.ExecuteReader();
						if (reader.Read())
						{
							CxSec.Bit32Union union = new CxSec.Bit32Union();
							// The stored right is masked by the stored right set, so a bit counts
							// only if both columns carry it. The union reinterprets the signed
							// column value as uint, so the deny bit 0x80000000 comes through as a
							// set bit and not as a negative number.
							union.Int32 = (int)reader["lRightSet"] & (int)reader["lRight"];
							right = union.UInt32;
							// only single row should be available
							if (reader.Read())
								throw new Exception("CxSec.GetRight() more than 1 row available!");
						}
						reader.Close();
					}
				}
				return right;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Returns right of current active user.
		/// </summary>
		/// <param name="entity">Entity identifier.</param>
		/// <param name="instance">Instance identifier.</param>
		/// <returns></returns>
		static public uint GetRight(Guid entity, String instance)
		{
			return GetRight(CxSec.GetActiveUser(), entity, instance);
		}
		/// <summary>
		/// Returns right of specific user.
		/// </summary>
		/// <param name="userID">UserID for which case the level shall be checked.</param>
		/// <param name="entity">Entity identifier.</param>
		/// <param name="instance">Instance identifier.</param>
		/// <returns></returns>
		static public uint GetRight(String userID, Guid entity, String instance)
		{
			try
			{
				if (userID == String.Empty) return CxSec.SEC_RIGHT_NONE;	// no active user, no right

				if (userID == STR_USERID_ADMINISTRATOR)	return CxSec.SEC_RIGHT_SET_ADMIN;

				string strKey = String.Empty;
				// Key prefix depends on which parts are given: 2 = entity only, 3 = instance only
				// (written with an empty Guid), 4 = both. Passing neither throws.
				if (entity != Guid.Empty && String.IsNullOrEmpty(instance))
					strKey = String.Format("2_{0}_", entity);
				else if (entity == Guid.Empty && !String.IsNullOrEmpty(instance))
					strKey = String.Format("3_{0}_{1}", Guid.Empty, instance);
				else if (entity != Guid.Empty && !String.IsNullOrEmpty(instance))
					strKey = String.Format("4_{0}_{1}", entity, instance);
				else
					throw new ArgumentException("Invalid argument", "entity and instance are empty");

				uint right = CxSec.SEC_RIGHT_NONE;
				using (SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
				{
					string sql = @"SELECT lRightSet, lRight 
																				FROM syncCxSec JOIN CxSecUser ON CxSecUser.lCxSecUserID = syncCxSec.lSecUserID
																				WHERE CxSecUser.strUserID = @userID AND syncCxSec.strFunctionKey = @functionKey ";
					using (SqlCeCommand cmd = new SqlCeCommand(sql, conn))
					{
						cmd.Parameters.AddWithValue("@userID", userID);
						cmd.Parameters.AddWithValue("@functionKey", strKey);
						SqlCeDataReader reader = cmd.ExecuteReader();
						if (reader.Read())
						{
							CxSec.Bit32Union union = new CxSec.Bit32Union();
							union.Int32 = (int)reader["lRightSet"] & (int)reader["lRight"];
							right = union.UInt32;
							// only single row should be available
							if (reader.Read())
								throw new Exception("CxSec.GetRight() more than 1 row available!");
						}
						reader.Close();
					}
				}
				return right;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Returns right of current active user.
		/// </summary>
		/// <param name="function">Identifier for a function.</param>
		/// <param name="entity">Entity identifier</param>
		/// <param name="instance">Instance identifier.</param>
		/// <returns></returns>
		static public uint GetRight(Guid function, Guid entity, String instance)
		{
			// Both lookups must grant a bit for it to survive the AND; for example, WRITE|READ on
			// the function and READ on the entity gives READ.
			uint functionRight = GetRight(CxSec.GetActiveUser(), function);
			uint entityRight = GetRight(CxSec.GetActiveUser(), entity, instance);
			return functionRight & entityRight;
		}

		/// <summary>
		/// Check if given right is contained in given rightSet.
		/// As special case rightSet == 0 means that only 0 right or deny is OK.
		/// </summary>
		/// <param name="right">Right to test.</param>
		/// <param name="rightSet">Set of rights, which must be 1.</param>
		/// <returns></returns>
		static public bool IsRight(uint right, uint rightSet)
		{
			// With an empty rightSet the check turns around: it passes only when nothing is
			// granted or the deny bit is set, so a deny entry can still be detected.
			if (rightSet == CxSec.SEC_RIGHT_NONE)
			{
				// Special case, with no rights bits in rightSet,
				// test if no rights bits are set in right or deny bit is set.
				if (right == CxSec.SEC_RIGHT_NONE || ((right & CxSec.SEC_RIGHT_DENY) == CxSec.SEC_RIGHT_DENY))
					return true;
				else
					return false;
			}
			else
				return ((right & rightSet) == rightSet);
		}

		/// <summary>
		/// Check if one of given right set bits is set in given rightSet.
		/// As special case rightSet == 0 means that only 0 right or deny is OK.
		/// </summary>
		/// <param name="right">Right to test.</param>
		/// <param name="rightSet">Set of possible rights, any one could be 1.</param>
		/// <returns></returns>
		static public bool IsRightOneOf(uint right, uint rightSet)
		{
			if (rightSet == CxSec.SEC_RIGHT_NONE)
			{
				// Special case, with no rights bits in rightSet,
				// test if no rights bits are set in right or deny bit is set.
				if (right == CxSec.SEC_RIGHT_NONE || ((right & CxSec.SEC_RIGHT_DENY) == CxSec.SEC_RIGHT_DENY))
					return true;
				else
					return false;
			}
			else
				return ((right & rightSet) != CxSec.SEC_RIGHT_NONE);
		}

		/// <summary>
		/// Apply right to control by enableing it.
		/// </summary>
		/// <param name="ctrl"></param>
		/// <param name="right"></param>
		static public void ApplyRight(Control ctrl, uint right)
		{
			// enable control
			ctrl.Enabled = CxSec.IsRight(right, CxSec.SEC_RIGHT_WRITE);
		}
		#endregion

		#region class members
		// This is needed to convert between int and uint.
		[StructLayout(LayoutKind.Explicit)]
		private struct Bit32Union
		{
			/// <summary>
			/// Both fields share offset 0, so writing one reads back the same 32 bits as the other
			/// type with no overflow check.
			/// </summary>
			[FieldOffset(0)]
			public int Int32;
			[FieldOffset(0)]
			public uint UInt32;
		}
		#endregion

		#region registry access methods
		public static string REGKEY_CU_SEC = @"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxPool.CxSec";

		/// <summary>
		/// Read ActiveUser from registry.
		/// </summary>
		/// <returns>Userid or empty string if not available.</returns>
		private static String ReadActiveUser()
		{
				// A missing key or value yields the empty default, which means "no active user".
				object obj = Registry.GetValue(REGKEY_CU_SEC, "ActiveUser", String.Empty);
				if (obj != null)
					return obj.ToString();
			return string.Empty;
		}

		/// <summary>
		/// Save ActiveUser in registry.
		/// </summary>
		/// <param name="activeUser">Userid</param>
		private static void SaveActiveUser(String activeUser)
		{
			Registry.SetValue(REGKEY_CU_SEC, "ActiveUser", activeUser);
		}

		/// <summary>
		/// Read LastAccess from registry.
		/// </summary>
		/// <returns>DateTime object.</returns>
		private static DateTime ReadLastAccess()
		{
			// Fallback date far in the past, so a missing or unparsable timestamp counts as
			// expired and forces a new login.
			DateTime dt = new DateTime(2015, 1, 1, new GregorianCalendar()); // "old" date
			try
			{
				object obj = Registry.GetValue(REGKEY_CU_SEC, "LastAccess", String.Empty);
				if (obj != null && obj.ToString() != string.Empty)
				{
					// Universal Sortable
					IFormatProvider culture = CultureInfo.InvariantCulture;
					// Must be parsed with the same "u" format and invariant culture that
					// SaveAccessTime writes; changing one side alone makes every session expire.
					dt = DateTime.ParseExact(obj.ToString(), "u", culture);
				}
			}
			catch (Exception ex)
			{
				// FormatException should not be a problem - because the "old" date is OK
				if(! (ex is FormatException))
				{
					// all other exceptions should not happen!
					CxCommon.HandleError("CxSec.CxSec", ex);
				}
			}
			return dt;
		}

		/// <summary>
		/// - uses current date/time, therefore it must be called to set up inital values.
		/// - use SaveActiveUser(String.Empty) to reset to inital values.
		/// - ReadLastAccess() - DateTime could could beconfigured in the past because of failure in set the current date/time!?
		/// </summary>
		private static void SaveAccessTime()
		{
			DateTime dt = DateTime.Now;
			// Local time is written in the "u" layout without conversion, and ReadLastAccess
			// compares it against DateTime.Now.
			Registry.SetValue(REGKEY_CU_SEC, "LastAccess", dt.ToString("u"));
		}
		#endregion registry access methods
	}
}
