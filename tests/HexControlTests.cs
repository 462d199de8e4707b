/*
 * Drives a hex control in a shown form with synthetic key and mouse input, checking byte edits,
 * caret placement and the offset reported to the event handler. Byte i of the buffer holds i
 * truncated to a byte.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	public class HexControlTests : IDisposable, HexControl.IHexControlEventHandler
	{
		/// <summary>
		/// Exposes the protected input handlers so tests feed keys and clicks straight to the
		/// control.
		/// </summary>
		class Hex : HexControl.HexControl
		{
			public void Press(Keys key) { OnKeyDown(new KeyEventArgs(key)); }
			public void ClickAt(MouseButtons button, int x, int y) { OnMouseDown(new MouseEventArgs(button, 1, x, y, 0)); }
		}

		readonly Form _form = new Form { ClientSize = new Size(640, 200) };
		readonly Hex _hex = new Hex { Dock = DockStyle.Fill };
		readonly byte[] _data = new byte[1024];
		int _clicked = -1;
		Exception _thrown;

		public HexControlTests()
		{
			for (int i = 0; i < _data.Length; i++)
				_data[i] = (byte)i;
			// Subscribed before the form is shown so paint errors from DoEvents are caught too;
			// removed in Dispose because the event is static.
			Application.ThreadException += Thrown;
			_form.Controls.Add(_hex);
			_form.Show();
			Application.DoEvents();
			_hex.SetEventHandler(this);
			_hex.SetStream(_data, _data.Length);
		}

		public void Dispose()
		{
			_form.Dispose();
			Application.ThreadException -= Thrown;
		}

		// Windows Forms hands an exception thrown while painting to this event, not to the caller.
		void Thrown(object sender, System.Threading.ThreadExceptionEventArgs e) { _thrown = e.Exception; }

		void HexControl.IHexControlEventHandler.ClickedOffset(int offset) { _clicked = offset; }

		// The point on the high digit of byte column, line 'line' of the view, as the control lays it out.
		Point HexDigit(int line, int column)
		{
			using (Graphics g = _hex.CreateGraphics())
			using (Font font = new Font("Courier New", 10, FontStyle.Bold, GraphicsUnit.Pixel))
			{
				SizeF address = g.MeasureString("00000000", font);
				StringBuilder s = new StringBuilder();
				for (int i = 0; i < column; i++)
					s.Append("00_");
				float x = (int)address.Width + g.MeasureString(s.ToString(), font).Width + 1;
				return new Point((int)x, (int)(20 + (line + 0.5f) * address.Height));
			}
		}

		[Fact]
		public void SetStreamThenGetByteReadsTheBytes()
		{
			_hex.SetStream(_data, 100);
			_hex.Refresh();
			Assert.Null(_thrown);
			Assert.Equal(0, _hex.GetByte(0));
			Assert.Equal(99, _hex.GetByte(99));
		}

		[Fact]
		public void ClickThenHexDigitsEditHighThenLowNibbleAndMoveOn()
		{
			Point p = HexDigit(1, 5);
			_hex.ClickAt(MouseButtons.Left, p.X, p.Y);
			_hex.Press(Keys.A);
			Assert.Equal(0xA5, _hex.GetByte(21));
			_hex.Press(Keys.D7);
			_hex.Press(Keys.C);
			Assert.Equal(0xA7, _hex.GetByte(21));
			Assert.Equal(0xC6, _hex.GetByte(22));
			_hex.Press(Keys.NumPad3);
			Assert.Equal(0xC3, _hex.GetByte(22));
		}

		[Fact]
		public void ClickRightOfOrBelowTheBytesKeepsTheCaretInTheData()
		{
			_hex.SetStream(_data, 32);
			Point p = HexDigit(1, 17);
			_hex.ClickAt(MouseButtons.Left, p.X, p.Y);
			_hex.Press(Keys.A);
			Assert.Equal(0xAF, _hex.GetByte(31));
			p = HexDigit(3, 2);
			_hex.ClickAt(MouseButtons.Left, p.X, p.Y);
			_hex.Press(Keys.B);
			_hex.Refresh();
			Assert.Null(_thrown);
			Assert.Equal(0xAF, _hex.GetByte(31));
		}

		[Fact]
		public void RightClickReportsTheOffsetAndLeavesTheCaret()
		{
			Point p = HexDigit(1, 0);
			_hex.ClickAt(MouseButtons.Left, p.X, p.Y);
			// The right click only reports offset 35 (2*16+3), so the F still edits byte 16, where
			// the left click put the caret.
			p = HexDigit(2, 3);
			_hex.ClickAt(MouseButtons.Right, p.X, p.Y);
			Assert.Equal(35, _clicked);
			_hex.Press(Keys.F);
			Assert.Equal(0xF0, _hex.GetByte(16));
			Assert.Equal(35, _hex.GetByte(35));
		}

		[Fact]
		public void SelectRegionBelowTheViewScrollsToIt()
		{
			// Offset 800 lies below the visible lines; a right click on the first line reporting
			// 800 shows that the view now starts there.
			_hex.SelectRegion("root\\field", "field", "", 800, 4);
			Point p = HexDigit(0, 0);
			_hex.ClickAt(MouseButtons.Right, p.X, p.Y);
			Assert.Equal(800, _clicked);
		}
	}
}
