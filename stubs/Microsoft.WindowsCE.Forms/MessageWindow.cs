// Stand-in for Microsoft.WindowsCE.Forms (Windows CE device): only MessageWindow.SendMessage, which
// does for a System.Windows.Forms.ListView what the device's list view does with the messages that
// CxListViewTools sends. Every other message answers 0.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class MessageWindow
	{
		private const int LVM_SETEXTENDEDLISTVIEWSTYLE = 0x1036;
		private const int LVM_GETEXTENDEDLISTVIEWSTYLE = 0x1037;
		private const int LVM_SETCOLUMNORDERARRAY = 0x103A;
		private const int LVM_GETCOLUMNORDERARRAY = 0x103B;
		private const int LVS_EX_HEADERDRAGDROP = 0x00000010;

		public static void SendMessage(ref Message msg)
		{
			msg.Result = IntPtr.Zero;
			ListView lv = Control.FromHandle(msg.HWnd) as ListView;
			if (lv == null)
				return;
			int style = lv.AllowColumnReorder ? LVS_EX_HEADERDRAGDROP : 0;
			switch (msg.Msg)
			{
				case LVM_GETEXTENDEDLISTVIEWSTYLE:
					msg.Result = (IntPtr)style;
					break;
				case LVM_SETEXTENDEDLISTVIEWSTYLE:
					// wParam is the mask of the styles to change; 0 means all of them
					int mask = (int)msg.WParam == 0 ? -1 : (int)msg.WParam;
					if ((mask & LVS_EX_HEADERDRAGDROP) != 0)
						lv.AllowColumnReorder = ((int)msg.LParam & LVS_EX_HEADERDRAGDROP) != 0;
					msg.Result = (IntPtr)style;
					break;
				case LVM_GETCOLUMNORDERARRAY:
					// lParam: one int per column, the column index at each display position
					for (int i = 0; i < (int)msg.WParam && i < lv.Columns.Count; i++)
						foreach (ColumnHeader col in lv.Columns)
							if (col.DisplayIndex == i)
								Marshal.WriteInt32(msg.LParam, i * 4, col.Index);
					msg.Result = (IntPtr)1;
					break;
				case LVM_SETCOLUMNORDERARRAY:
					for (int i = 0; i < (int)msg.WParam && i < lv.Columns.Count; i++)
						lv.Columns[Marshal.ReadInt32(msg.LParam, i * 4)].DisplayIndex = i;
					msg.Result = (IntPtr)1;
					break;
			}
		}
	}
}
