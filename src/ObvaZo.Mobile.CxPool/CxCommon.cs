using System;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Data.SqlServerCe;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace ObvaZo.Mobile.CxPool
{
	/// <summary>
	/// Provides some often used methods.
	/// </summary>
	public class CxCommon
	{
		private static string ONLY_ERROR_MESSAGE = "Error Message";
		private static int FILE_DEVICE_HAL = 0x00000101;
		private static int FILE_ANY_ACCESS = 0;
		private static int METHOD_BUFFERED = 0;
		/// <summary>
		/// Packs device type, access, function 21 and method into one control code: 0x101 &lt;&lt;
		/// 16 = 0x01010000, plus 21 &lt;&lt; 2 = 0x54, gives 0x01010054.
		/// </summary>
		private static int IOCTL_HAL_GET_DEVICEID = ((FILE_DEVICE_HAL) << 16) |
												((FILE_ANY_ACCESS) << 14) |
												((21) << 2) |
												(METHOD_BUFFERED);

		

		[DllImport("coredll.dll", EntryPoint = "KernelIoControl")]
		private static extern bool KernelIoControl(int IoControlCode, IntPtr InputBuffer,
		int InputBufferSize, byte[] OutputBuffer, int OutputBufferSize, ref int BytesReturned);

		[DllImport("coredll.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
		static extern int SystemParametersInfo4Strings(
		  uint uiAction, 
		  uint uiParam, 
		  System.Text.StringBuilder pvParam, 
		  uint fWinIni);

		/// <summary>
		/// Only SPI_GETOEMINFO is used below. Its string result goes into the caller's
		/// StringBuilder.
		/// </summary>
		enum SystemParametersInfoActions : uint
		{
			SPI_GETPLATFORMTYPE = 257,
			SPI_GETOEMINFO = 258
		}
		
		/// <summary>
		/// An AbortException for the UI should never(!) shown.
		/// </summary>
		public class AbortException : Exception
		{
			/// <summary>
			/// AbortException.Hint.
			/// </summary>
			public string Hint
			{
				get { return this.hint; }
				set { this.hint = value; }
			} private string hint = string.Empty;
			/// <summary>
			/// Constructs an AbortException.
			/// </summary>
			public AbortException() : base( ) {}
			/// <summary>
			/// Constructs an AbortException.
			/// </summary>
			/// <param name="hint">AbortException.Hint.</param>
			public AbortException(string hint) : base( ) 
			{
				// The hint is stored on the exception only. HandleError does not read it.
				this.hint = hint;
			}
		}  
		/// <summary>
		/// Provides static method to manage the SIP.
		/// </summary>
		private static class SoftInputPanel
		{
			[DllImport("coredll.dll", EntryPoint = "FindWindow", SetLastError = true)]
			private static extern IntPtr FindWindow(string caption, string className);
			[DllImport("coredll.dll", EntryPoint = "ShowWindow", SetLastError = true)]
			private static extern bool ShowWindow(IntPtr hwnd, int state);
			[DllImport("coredll.dll", EntryPoint = "GetWindow")]
			private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

			private const int SW_HIDE = 0;
			private const int SW_SHOW = 1;
			private const int GW_CHILD = 5;

			/// <summary>
			/// This method will show the SIP 
			/// </summary>
			public static void Show()
			{
				// Both the caption and the class name must match for the window to be found. If it
				// is not found, nothing happens.
				IntPtr hwnd = FindWindow("MS_SIPBUTTON", "MS_SIPBUTTON");
				if (hwnd != IntPtr.Zero)
				{
					// Visibility is toggled on the first child of the button window, not on the
					// button window itself.
					IntPtr hwndChild = GetWindow(hwnd, GW_CHILD);
					if (hwndChild != IntPtr.Zero)
					{
						ShowWindow(hwndChild, SW_SHOW);
					}
				}
			}
			/// <summary>
			/// This method will hide the SIP 
			/// </summary>
			public static void Hide()
			{
				IntPtr hwnd = FindWindow("MS_SIPBUTTON", "MS_SIPBUTTON");
				if (hwnd != IntPtr.Zero)
				{
					IntPtr hwndChild = GetWindow(hwnd, GW_CHILD);
					if (hwndChild != IntPtr.Zero)
					{
						ShowWindow(hwndChild, SW_HIDE);
					}
				}
			}
		}
	/// <summary>
		/// Provides static method to manage Input Context Features.
		/// </summary>
		public static class InputContext
		{
			[DllImport("aygshell.dll")]
			private static extern int SHSetInputContext(IntPtr hwnd, SHIC_FEATURE dwFeature, ref bool lpValue);
			private enum SHIC_FEATURE : uint
			{
				RESTOREDEFAULT = 0x0000,
				AUTOCORRECT = 0x0001,
				AUTOSUGGEST = 0x0002,
				HAVETRAILER = 0x0003,
				CLASS = 0x0004,
			}
			/// <summary>
			/// Enables or disables auto suggestion and auto correction.
			/// </summary>
			/// <param name="handle">Handle of the control.</param>
			/// <param name="enable">Whether to enable the features.</param>
			public static void SetAutoSuggestion(IntPtr handle, bool enable)
			{
				// The same flag is passed for both features, so auto suggestion and auto
				// correction are always switched together.
				SHSetInputContext(handle, SHIC_FEATURE.AUTOSUGGEST, ref enable);
				SHSetInputContext(handle, SHIC_FEATURE.AUTOCORRECT, ref enable);
			}
		}

		/// <summary>
		/// Shows a information message box.
		/// </summary>
		/// <param name="msg">Message to show.</param>
		/// <returns></returns>
		public static DialogResult ShowInformation(string msg)
		{
			return MessageBox.Show(msg, CxAppConfig.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
		}
		/// <summary>
		/// Shows a exclamation message box.
		/// </summary>
		/// <param name="msg">Message to show.</param>
		/// <returns></returns>
		public static DialogResult ShowExclamation(string msg)
		{
			return MessageBox.Show(msg, CxAppConfig.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
		}
		/// <summary>
		/// Shows a question message box.
		/// </summary>
		/// <param name="msg">Message to show.</param>
		/// <returns></returns>
		public static DialogResult ShowQuestion(string msg)
		{
			// The default button is No, so pressing Enter does not confirm.
			return MessageBox.Show(msg, CxAppConfig.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
		}
		/// <summary>
		/// Shows a error message box.
		/// </summary>
		/// <param name="msg">Message to show.</param>
		/// <returns></returns>
		public static DialogResult ShowError(string msg)
		{
			return MessageBox.Show(msg, CxAppConfig.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
		}		

		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="ex">Exception to handle.</param>
		public static void HandleErrorSilent(System.Exception ex)
		{
			// The overloads below differ only in caller type, hint and the silent flag. All of
			// them end in the four-argument HandleError.
			HandleError(null, ex, null, true);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="ex">Exception to handle.</param>
		public static void HandleError(System.Exception ex)
		{
			HandleError(null, ex, null, false);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="caller">Name of the caller.</param>
		/// <param name="ex">Exception to handle.</param>
		public static void HandleErrorSilent(string caller, System.Exception ex)
		{
			HandleError(caller, ex, null, true);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="caller">Name of the caller.</param>
		/// <param name="ex">Exception to handle.</param>
		public static void HandleError(string caller, System.Exception ex)
		{
			HandleError(caller, ex, null, false);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="caller">The calling object.</param>
		/// <param name="ex">Exception to handle.</param>
		public static void HandleErrorSilent(object caller, System.Exception ex)
		{
			HandleError(caller, ex, null, true);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="caller">The calling object.</param>
		/// <param name="ex">Exception to handle.</param>
		public static void HandleError(object caller, System.Exception ex)
		{
			HandleError(caller, ex, null, false);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="hint">Something about the error-situation.</param>
		public static void HandleError(string caller, string hint)
		{
			// This placeholder message marks a hint-only report. HandleError then leaves out the
			// exception type section.
			System.Exception ex = new System.Exception(ONLY_ERROR_MESSAGE);
			HandleError(caller, ex, hint, false);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="hint">Something about the error-situation.</param>
		public static void HandleError(object caller, string hint)
		{
			System.Exception ex = new System.Exception(ONLY_ERROR_MESSAGE);
			HandleError(caller, ex, hint, false);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="ex">Exception to handle.</param>
		/// <param name="hint">Something about the error-situation.</param>
		public static void HandleErrorSilent(object caller, System.Exception ex, string hint)
		{
			HandleError(caller, ex, hint, true);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="ex">Exception to handle.</param>
		/// <param name="hint">Something about the error-situation.</param>
		public static void HandleError(object caller, System.Exception ex, string hint)
		{
			HandleError(caller, ex, hint, false);
		}
		/// <summary>
		/// Handles the Exception. 
		/// If it is a AbortException it does nothing. Else the exception will be logged and an error message will show.
		/// </summary>
		/// <param name="caller">The calling object.</param>
		/// <param name="ex">Exception to handle.</param>
		/// <param name="hint">Something about the error-situation.</param>
		/// <param name="silent">Whether to show the error message box.</param>
		public static void HandleError(object caller, System.Exception ex, string hint, bool silent)
		{
			// it is an AbortException only return
			if (ex is CxCommon.AbortException)
			{
				// this is an allerted exception no error
				return;
			}

			// add time stamp
			StringBuilder sb = new StringBuilder("EXCEPTION (" + DateTime.Now.ToString() + ")");
			// The report is built in sections: message chain, type, caller, calling assembly, hint
			// and stack. The same text goes to the dialog and to the log.
			sb.Append(":\r\n");
			// unwrap SqlCe exception message
			if (ex is System.Data.SqlServerCe.SqlCeException)
			{
				System.Data.SqlServerCe.SqlCeException exSqlCe = ex as System.Data.SqlServerCe.SqlCeException;
				// SqlCeException details come from CxSqlCe.GetErrorMsg rather than from Message.
				sb.Append(CxSqlCe.GetErrorMsg(exSqlCe));
			}
			else
			{
				sb.Append(ex.Message);
			}

			// unwrap inner exception
			Exception tmpEx = ex;
			// Every inner exception message is appended, outermost first. After the loop, tmpEx
			// holds the innermost exception, which is used for the type and stack sections.
			while (tmpEx.InnerException != null)
			{
				tmpEx = tmpEx.InnerException;
				sb.Append("\r\n");
				// unwrap SqlCe exception message
				if (tmpEx is System.Data.SqlServerCe.SqlCeException)
				{
					System.Data.SqlServerCe.SqlCeException exSqlCe = tmpEx as System.Data.SqlServerCe.SqlCeException;
					sb.Append(CxSqlCe.GetErrorMsg(exSqlCe));
				}
				else
				{
					sb.Append(tmpEx.Message);
				}
			}
			// Compares against the innermost message. A wrapped real exception therefore still
			// gets its type section.
			if (CxCommon.ONLY_ERROR_MESSAGE != tmpEx.Message)
			{
				// add exception information
				Type type = tmpEx.GetType();
				sb.Append("\r\n\r\nEXCEPTION-TYP");
				sb.Append(":\r\n");
				sb.Append(type.FullName);
			}
			// add caller information
			sb.Append("\r\n\r\nCALLER");
			sb.Append(":\r\n");
			// A null caller leaves the caller section empty apart from the CA line.
			if (null != caller)
			{
				Type type = caller.GetType();
				// strings doesn't have a class name
				if (type == typeof(string))
				{
					sb.Append(caller);
				}
				else
				{
					sb.Append(type.FullName);
				}
				sb.Append(":\r\n");
			}
			// Reports the assembly that directly called this method.
			sb.Append("CA: " + Assembly.GetCallingAssembly().GetName().Name);

			// add hint information
			if (null != hint)
			{
				sb.Append("\r\n\r\nHINT");
				sb.Append(":\r\n");
				sb.Append(hint);
			}

			// add stack information
			if (!string.IsNullOrEmpty(tmpEx.StackTrace))
			{
				sb.Append("\r\n\r\nSTACK");
				sb.Append(":\r\n");
				sb.Append(tmpEx.StackTrace);
			}

			// show the error
			if (!silent)
			{
				// ShowDialog blocks until the user closes the form, so logging below happens only
				// afterwards.
				using (ErrorForm ef = new ErrorForm())
				{
					ef.ErrorMessage = sb.ToString();
					ef.ShowDialog();
				}
			}

			// log the error
			if (CxAppConfig.IsReady)
			{
				CxDataLogger.LogError(new Guid("41b341de-212e-4719-a7ec-280ecaa06cf0"), sb.ToString());
			}
		}

		/// <summary>
		/// Returns an int if value is an int else it returns 0.
		/// </summary>
		/// <param name="value">The string to convert to an int.</param>
		/// <returns>The int if the string is an int else 0.</returns>
		public static int ToInt(string value)
		{
			return ToInt(value, 0);
		}
		/// <summary>
		/// Returns an int if value is an int else it returns 0.
		/// </summary>
		/// <param name="value">The object to convert to an int.</param>
		/// <returns>The int if the string is an int else 0.</returns>
		public static int ToInt(object value)
		{
			// A null object becomes an empty string and so yields the default. Any other object is
			// parsed through its ToString text.
			return ToInt((value == null ? string.Empty : value.ToString()), 0);
		}
		/// <summary>
		/// Returns an int if value is an int else it returns defaultValue.
		/// </summary>
		/// <param name="value">The object to convert to an int.</param>
		/// <param name="defaultValue">Default int.</param>
		/// <returns>The int if the string is an int else defaultValue.</returns>
		public static int ToInt(object value, int defaultValue)
		{
			return ToInt((value == null ? string.Empty : value.ToString()), defaultValue);
		}
		/// <summary>
		/// Returns an int if value is an int else it returns defaultValue.
		/// </summary>
		/// <param name="value">The string to convert to an int.</param>
		/// <param name="defaultValue">Default int.</param>
		/// <returns>The int if the string is an int else defaultValue.</returns>
		public static int ToInt(string value, int defaultValue)
		{
			// Null or empty input returns the default without going through an exception.
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}
			try
			{
				// Any parse failure returns the default. This includes non-numeric text and values
				// outside the int range.
				return int.Parse(value);
			}
			catch (System.Exception)
			{
				return defaultValue;
			}
		}
		
		/// <summary>
		/// Repleaces ' by '' and cuts sql to maxStringLen.
		/// </summary>
		/// <param name="sql">SQL-string to process.</param>
		/// <param name="maxStringLen">0 for no trimming</param>
		/// <returns></returns>
		public static string PSQL(string sql, int maxStringLen)
		{
			StringBuilder psql = new StringBuilder();

			// Input is cut before quotes are doubled, so the result can be longer than
			// maxStringLen. For example, "O'Brien" with max 3 becomes "O'B" and then "O''B", four
			// characters. Zero or a negative value means no cutting. sql must not be null.
			if (0 < maxStringLen && sql.Length > maxStringLen)
			{
				sql = sql.Substring(0, maxStringLen);
			}

			for (int j = 0; j < sql.Length; j++)
			{
				// Each single quote is written twice so the text can sit inside a quoted SQL
				// literal.
				if (sql[j] == '\'')
				{
					psql.Append('\'');
				}
				psql.Append(sql[j]);
			}

			return psql.ToString();
		}
		/// <summary>
		/// Formates an DateTime to SQL CE string
		/// </summary>
		/// <param name="dt">DateTime to format</param>
		/// <returns></returns>
		public static string SQLConvert(DateTime dt)
		{
			// Style 121 in the CONVERT below expects this ODBC canonical layout with milliseconds.
			// For example, 5 March 2021 14:07:09.250 becomes '2021-03-05 14:07:09.250'.
			string dateTimeString= dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
			// The leading and trailing spaces let the fragment be joined straight into a
			// statement.
			return string.Format(" CONVERT(DATETIME, '{0}', 121) ", dateTimeString);
		}

		/// <summary>
		/// Returnes if it is a Emulator or not.
		/// </summary>
		/// <returns></returns>
		public static bool IsEmulator()
		{
			System.Text.StringBuilder platformType = new System.Text.StringBuilder(50);

			// The capacity of 50 is passed as the buffer length. The check is an exact,
			// case-sensitive compare against the emulator's OEM string.
			return (0 != SystemParametersInfo4Strings((uint)SystemParametersInfoActions.SPI_GETOEMINFO, (uint)platformType.Capacity,
				platformType, 0)) && ("Microsoft DeviceEmulator" == platformType.ToString());
		}

		#region GetDeviceID
			/// <summary>
			/// Returns a unique DeviceID or null if error occurs.
			/// </summary>
			/// <returns>DeviceID or null.</returns>
			public static string GetDeviceID()
			{
				if (IsEmulator())
				{
					// An emulator gets a new random ID on every call, so its IDs never repeat
					// between calls.
					return string.Format("Emulator_{0}", Guid.NewGuid());
				}

				// The output buffer is 256 bytes. Every offset read below comes from the buffer
				// itself.
				byte[] outBuffer = new byte[256];
				int outBufferSize = outBuffer.Length;
				int dwBytesReturned = 0;

				bool Retval = KernelIoControl(IOCTL_HAL_GET_DEVICEID, IntPtr.Zero, 0,
					outBuffer, outBufferSize, ref dwBytesReturned);

				if (!Retval)
				{
					return null;
				}

				// Offsets 4, 12 and 16 hold the preset ID offset, the platform ID offset and the
				// platform ID size.
				int dwPresetIDOffset = BitConverter.ToInt32(outBuffer, 4);

				int dwPlatformIDOffset = BitConverter.ToInt32(outBuffer, 12);

				int dwPlatformIDSize = BitConverter.ToInt32(outBuffer, 16);

				StringBuilder ID = new StringBuilder();

				// The preset ID fields are formatted as 8-4-4-4 hex groups, and the platform ID
				// bytes follow as two hex digits each.
				ID.Append(string.Format("{0:X8}-{1:X4}-{2:X4}-{3:X4}-",
					BitConverter.ToInt32(outBuffer, dwPresetIDOffset),
					BitConverter.ToInt16(outBuffer, dwPresetIDOffset + 4),
					BitConverter.ToInt16(outBuffer, dwPresetIDOffset + 6),
					BitConverter.ToInt16(outBuffer, dwPresetIDOffset + 8)));

				// Platform bytes are appended in buffer order, so the tail of the ID is 2 ×
				// dwPlatformIDSize hex characters long.
				for (int i = dwPlatformIDOffset; i < dwPlatformIDOffset + dwPlatformIDSize; i++)
				{
					ID.Append(string.Format("{0:X2}", outBuffer[i]));
				}

				return ID.ToString();
			}
		#endregion

		/// <summary>
		/// SIP - Soft Input Panel
		/// </summary>
		public static void ShowSIP()
		{
			SoftInputPanel.Show();
		}

		/// <summary>
		/// SIP - Soft Input Panel
		/// </summary>
		public static void HideSIP()
		{
			SoftInputPanel.Hide();
		}

		#region SIPLocation
			[StructLayout(LayoutKind.Sequential)]
			internal struct RECT
			{
				public int left;
				public int top;
				public int right;
				public int bottom;
			}
			[StructLayout(LayoutKind.Sequential)]
			internal struct SIPINFO
			{
				public int		cbSize;
				public uint		fdwFlags;
				public RECT		rcVisibleDesktop;
				public RECT		rcSipRect;
				public uint		dwImDataSize;
				public IntPtr	pvImData;
			}
			[DllImport("coredll.dll", EntryPoint = "SipGetInfo")]
			private static extern bool SipGetInfo(out SIPINFO info);
			[DllImport("coredll.dll", EntryPoint = "SipSetInfo")]
			private static extern bool SipSetInfo(out SIPINFO info);

			/// <summary>
			/// -1 means no original position has been captured yet. Only the first call to
			/// SetSIPLocationTop records it, so repeated calls keep the true original.
			/// </summary>
			private static int oldTopSIP = -1;
			/// <summary>
			/// Sets the SIP to the top of the desktop.
			/// </summary>
			public static void SetSIPLocationTop()
			{
				try
				{
					SIPINFO info = new SIPINFO();
					info.cbSize = Marshal.SizeOf(info);
					if (SipGetInfo(out info))
					{
						if (-1 == oldTopSIP)
						{
							oldTopSIP = info.rcSipRect.top;
						}
						// The bottom is moved along with the top, so the panel keeps its height.
						// For example, top 200 and bottom 280 become top 18 and bottom 98.
						info.rcSipRect.bottom = info.rcSipRect.bottom - info.rcSipRect.top + 18;
						info.rcSipRect.top = 18;
						SipSetInfo(out info);
					}
				}
				catch (DllNotFoundException) { } // Windows CE 3.0 doesn't have sipapi.dll
				catch (MissingMethodException) {}
			}
			/// <summary>
			/// Sets the SIP to the buttom of the desktop.
			/// </summary>
			public static void SetSIPLocationBottom()
			{
				try
				{
					SIPINFO info = new SIPINFO();
					info.cbSize = Marshal.SizeOf(info);
					// The panel is only moved back after SetSIPLocationTop has recorded a
					// position. Otherwise the call does nothing.
					if (SipGetInfo(out info) && -1 != oldTopSIP)
					{
						// Keeps the current height while putting the top back at the recorded
						// value.
						info.rcSipRect.bottom = info.rcSipRect.bottom - info.rcSipRect.top + oldTopSIP;
						info.rcSipRect.top = oldTopSIP;
						SipSetInfo(out info);
					}
				}
				catch (DllNotFoundException) { } // Windows CE 3.0 doesn't have sipapi.dll
				catch (MissingMethodException) {}
			}
			#endregion SIPLocation

		#region Process
			#region CredateProcess
				[DllImport("CoreDll.DLL", SetLastError=true)]
				private extern static int CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags,
					IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);
				[StructLayout(LayoutKind.Sequential)]
				private class ProcessInfo 
				{
					public IntPtr hProcess;
					public IntPtr hThread;
					public IntPtr ProcessID;
					public IntPtr ThreadID;
				}
				[DllImport("coredll")]
				extern static bool CloseHandle(IntPtr hObject);
			#endregion CredateProcess
			#region WaitForSingleObject
				[DllImport("coredll")]
				extern static uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
			#endregion WaitForSingleObject
			#region GetExitCodeProcess
				[DllImport("coredll.dll", SetLastError = true)]
				private static extern int GetExitCodeProcess(IntPtr hProcess, ref int lpExitCode);
			#endregion GetExitCodeProcess

			/// <summary>
			/// Launches an other app/file and returns without waiting.
			/// </summary>
			/// <param name="path">String.</param>
			/// <param name="parms">String.</param>
			public static void LaunchAppAsync(string path, string parms)
			{

				ProcessInfo pi = new ProcessInfo();
				// The 128-byte array is passed in the startup-info position.
				byte[] si = new byte[128];

				// Handles are closed straight away, so the caller cannot wait on or query the
				// started process.
				CreateProcess(path, parms, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, si, pi);

				// Close process and thread handles. 
				CloseHandle(pi.hProcess);
				CloseHandle(pi.hThread);
			}

			/// <summary>
			/// Launches an other app/file and waits until it is finnished. Returns the exitCode of the launched app.
			/// </summary>
			/// <param name="path">String.</param>
			/// <param name="parms">String.</param>
			/// <returns>Returns the exitCode of the launched app, or -1 when it cannot be started.</returns>
			public static int LaunchAppSync(string path, string parms)
			{
				ProcessInfo pi = new ProcessInfo();
				byte[] si = new byte[128];

				if (0 == CreateProcess(path, parms, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, si, pi))
					return -1;
				// Wait for the launched app to exit. 
				WaitForSingleObject(pi.hProcess, 0xFFFFFFFF);

				int exitCode = 0;
				// exitCode stays 0 if the query fails.
				GetExitCodeProcess(pi.hProcess, ref exitCode);

				// Close process and thread handles. 
				CloseHandle(pi.hProcess);
				CloseHandle(pi.hThread);

				return exitCode;
			}
		#endregion Process
	}
}
