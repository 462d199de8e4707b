/*
 * Defines the callback HexControl uses to report a right-clicked byte offset, and user32 P/Invoke
 * bindings through which HexControl creates, positions, shows, hides and destroys the Win32 caret.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace HexControl
{
	public interface IHexControlEventHandler{
		void	ClickedOffset(int offset);
	}

	class Native{
		[DllImport("user32.dll")]
			public static extern int CreateCaret(IntPtr hwnd,IntPtr hbm,int cx,int cy);

		[DllImport("user32.dll")]
			public static extern int DestroyCaret();

		[DllImport("user32.dll")]
			public static extern int SetCaretPos(int x,int y);

		[DllImport("user32.dll")]
			public static extern int ShowCaret(IntPtr hwnd);

		[DllImport("user32.dll")]
			public static extern int HideCaret(IntPtr hwnd);
	}
}
