/*
 * Extension methods that change a ListView's native styles, either by sending list-view messages
 * or by editing its window style, and that store the column layout in the registry. SaveColums
 * reads the display order through GetColumnOrder and writes it as a semicolon-joined string plus
 * one width per column, under a key built by GetRegKey. RestoreColums reads these values back and
 * applies them through SetColumnOrder. Exceptions in the three column methods go to
 * CxCommon.HandleError and are not rethrown.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.WindowsCE.Forms;
using Microsoft.Win32;
using System.Reflection;

namespace ObvaZo.Mobile.CxPool
{
	/// <summary>
	/// Provides some extention methods for the System.Windows.Forms.ListView
	/// </summary>
	public static class CxListViewTools
	{
		private const int LVS_EX_GRIDLINES = 0x01;
		private const int LVS_EX_DOUBLEBUFFER = 0x10000;
		private const int LVM_SETEXTENDEDLISTVIEWSTYLE = 0x1036;
		private const int LVM_GETEXTENDEDLISTVIEWSTYLE = 0x1037;
		private const int LVM_SETCOLUMNORDERARRAY = 0x103A;
		private const int LVM_GETCOLUMNORDERARRAY = 0x103B;
		private const int LVS_EX_HEADERDRAGDROP = 0x00000010;
		private const int GWL_STYLE = -16;
		private const int LVS_SINGLESEL = 0x0004;
		
		[DllImport("coredll.dll")]
		private static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
		[DllImport("coredll.dll")]
		private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
		[DllImport("coredll.dll")]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		/// <summary>
		/// Shows the grid lines
		/// </summary>
		/// <param name="lv"></param>
		public static void ShowGridLines(this ListView lv)
		{
			// The current extended style is read first and the flag ORed in, because a zero wParam
			// mask makes the set message replace every extended style, so sending the flag alone
			// would clear the others.
			int dwStyle = SendMessage(lv.Handle, LVM_GETEXTENDEDLISTVIEWSTYLE, 0, 0);
			SendMessage(lv.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE, 0, dwStyle | LVS_EX_GRIDLINES);
		}
		/// <summary>
		/// Enables multi-selection
		/// </summary>
		/// <param name="lv"></param>
		public static void SetMultiSelection(this ListView lv)
		{
			int style = GetWindowLong(lv.Handle, GWL_STYLE);
			// Clearing only the LVS_SINGLESEL bit allows multiple selection and leaves every other
			// window style bit as it was read.
			SetWindowLong(lv.Handle, GWL_STYLE, style & ~LVS_SINGLESEL);
		}
		/// <summary>
		/// Enables double buffering to avoid excessive flickering
		/// </summary>
		/// <param name="lv"></param>
		public static void EnableDoubleBuffering(this ListView lv)
		{
			int dwStyle = SendMessage(lv.Handle, LVM_GETEXTENDEDLISTVIEWSTYLE, 0, 0);
			SendMessage(lv.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE, 0, dwStyle | LVS_EX_DOUBLEBUFFER);
		}

		/// <summary>
		/// Allows draggable columns
		/// </summary>
		/// <param name="lv"></param>
		/// <param name="enabled"></param>
		public static void SetAllowDraggableColumns(this ListView lv, bool enabled)
		{
			// Here wParam is a mask, so only the drag-drop bit changes. lParam carries the bit to
			// set it, or zero to clear it.
			Message msg = Message.Create(
			lv.Handle,
			LVM_SETEXTENDEDLISTVIEWSTYLE,
			(IntPtr)LVS_EX_HEADERDRAGDROP,
			enabled ? (IntPtr)LVS_EX_HEADERDRAGDROP : IntPtr.Zero);
			MessageWindow.SendMessage(ref msg);
		}
		/// <summary>
		/// Returns if draggable columns are allowed.
		/// </summary>
		/// <param name="lv"></param>
		/// <returns></returns>
		public static bool GetAllowDraggableColumns(this ListView lv)
		{
			Message msg = Message.Create(
			lv.Handle,
			LVM_GETEXTENDEDLISTVIEWSTYLE,
			IntPtr.Zero,
			IntPtr.Zero);
			MessageWindow.SendMessage(ref msg);

			// The extended style comes back in msg.Result, and masking tests only the drag-drop
			// bit.
			return ((int)msg.Result & LVS_EX_HEADERDRAGDROP) == LVS_EX_HEADERDRAGDROP;
		}
		/// <summary>
		/// Resets the logged column widths and column order
		/// </summary>
		/// <param name="lv"></param>
		public static void ResetColums(this ListView lv)
		{
			try
			{
				// This sets identity order and a width of 60 for each column, so three columns get
				// order 0,1,2. The array length comes from lv.Columns, so SetColumnOrder's length
				// check passes.
				int colCount = lv.Columns.Count;
				int[] colOrder = new int[colCount];
				for (int i = 0; i < colCount; i++)
				{
					colOrder[i] = i;
					lv.Columns[i].Width = 60;
				}
				lv.SetColumnOrder(colOrder);
			}
			catch (System.Exception ex)
			{
				CxCommon.HandleError(ex);
			}
		}
		/// <summary>
		/// Saves the column widths and column order
		/// </summary>
		/// <param name="lv"></param>
		public static void SaveColums(this ListView lv)
		{
			try
			{
				int[] colOrder = lv.GetColumnOrder();

				StringBuilder strOrder = new StringBuilder();
				foreach (int item in colOrder)
				{
					strOrder.Append(item.ToString());
					strOrder.Append(";");
				}

				// For display order 2,0,1 the loop builds "2;0;1;", and TrimEnd drops the trailing
				// separator to give "2;0;1".
				string order = strOrder.ToString().TrimEnd(';');

				// The calling assembly's name is part of the key, so RestoreColums must be called
				// from the same assembly to find the saved values.
				Assembly asm = Assembly.GetCallingAssembly();
				string ParentKey = lv.GetRegKey(asm.GetName().Name);

				Registry.SetValue(ParentKey, "strColOrder", order);

				for (int i = 0; i < lv.Columns.Count; i++)
				{
					// Widths are stored by column index as Col0, Col1 and so on, independent of
					// display order.
					Registry.SetValue(ParentKey, string.Format("Col{0}", i), lv.Columns[i].Width);
				}
			}
			catch (System.Exception ex)
			{
				CxCommon.HandleError(ex);
			}
		}
		/// <summary>
		/// Restores the column widths and column order
		/// </summary>
		/// <param name="lv"></param>
		public static void RestoreColums(this ListView lv)
		{
			try
			{
				Assembly asm = Assembly.GetCallingAssembly();
				string ParentKey = lv.GetRegKey(asm.GetName().Name);
				string colOrder = (string)Registry.GetValue(ParentKey, "strColOrder", null);

				if (string.IsNullOrEmpty(colOrder))
				{
					return;
				}

				string[] strCols = colOrder.Split(';');
				int[] columnOrder = lv.GetColumnOrder();

				// A saved layout whose column count differs from the current one is skipped
				// entirely. A non-numeric order entry makes int.Parse throw, which ends in the
				// catch below.
				if (strCols.Length == columnOrder.Length)
				{
					for (int i = 0; i < columnOrder.Length; i++)
					{
						columnOrder[i] = int.Parse(strCols[i]);
						object objColWidth = Registry.GetValue(ParentKey, String.Format("Col{0}", i), null);
						// A missing or non-numeric width falls back to 60.
						int iColWidth = CxCommon.ToInt(objColWidth, 60);
						lv.Columns[i].Width = iColWidth;
					}
					lv.SetColumnOrder(columnOrder);
				}

			}
			catch (System.Exception ex)
			{
				CxCommon.HandleError(ex);
			}
		}
		/// <summary>
		/// The order is written to unmanaged memory as 4-byte integers and sent with the count as
		/// wParam. The finally block frees the buffer even if sending throws.
		/// </summary>
		private static void SetColumnOrder(this ListView lv, int[] columnOrder)
		{
			if (columnOrder.Length != lv.Columns.Count)
			{
				return;
			}

			IntPtr pOrderInfo = IntPtr.Zero;
			try
			{
				pOrderInfo = Marshal.AllocHGlobal(columnOrder.Length * 4);
				for (int j = 0; j < columnOrder.Length; j++)
				{
					Marshal.WriteInt32((IntPtr)((long)pOrderInfo + (j * 4)), columnOrder[j]);
				}
				Message msg = new Message();
				msg.HWnd = lv.Handle;
				msg.Msg = LVM_SETCOLUMNORDERARRAY;
				msg.LParam = pOrderInfo;
				msg.WParam = (IntPtr)columnOrder.Length;
				MessageWindow.SendMessage(ref msg);
			}
			finally
			{
				if (pOrderInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pOrderInfo);
				}
			}
		}
		/// <summary>
		/// The control fills a buffer of 4 bytes per column with the display order, and each entry
		/// is then copied into a managed array.
		/// </summary>
		private static int[] GetColumnOrder(this ListView lv)
		{
			int[] columnOrder = new int[lv.Columns.Count];
			IntPtr pOrderInfo = IntPtr.Zero;
			try
			{
				pOrderInfo = Marshal.AllocHGlobal((lv.Columns.Count * 4));
				Message msg = new Message();
				msg.HWnd = lv.Handle;
				msg.Msg = LVM_GETCOLUMNORDERARRAY;
				msg.LParam = pOrderInfo;
				msg.WParam = (IntPtr)columnOrder.Length;
				MessageWindow.SendMessage(ref msg);
				for (int i = 0; i < lv.Columns.Count; i++)
				{
					columnOrder[i] = Marshal.ReadInt32((IntPtr)((long)pOrderInfo + (i * 4)));
				}
			}
			finally
			{
				if (pOrderInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pOrderInfo);
				}
			}
			return columnOrder;
		}
		/// <summary>
		/// For assembly MyApp, parent MainForm and list listView1, this gives
		/// HKEY_CURRENT_USER\Software\MyApp\MainForm\listView1. lv.Parent must be set, or reading
		/// its Name throws.
		/// </summary>
		private static string GetRegKey(this ListView lv, string asmName)
		{
			StringBuilder sb = new StringBuilder("HKEY_CURRENT_USER\\Software\\");
			sb.Append(asmName);
			sb.Append("\\");
			sb.Append(lv.Parent.Name);
			sb.Append("\\");
			sb.Append(lv.Name);

			return sb.ToString();
		}
	}
}
