/*
 * Shows a byte buffer as three side-by-side columns (row address, hex bytes, and characters) with
 * a vertical scroll bar, a highlighted selection with a tooltip, and a Win32 caret for editing one
 * hex digit at a time. SetStream copies the data and sizes the scroll range. Scrolling and the
 * mouse wheel set _offset, the first visible byte, always as row index times _size_per_line, and
 * Paint redraws every column from it. The column widths and line height used for painting, hit
 * testing and row counts are filled in by GetMeasure, which runs only from the Resize handler.
 * Clicks turn a point into a byte offset and nibble, and hex-digit keys write into the copied
 * buffer while growing the selection. A right click reports an offset to the registered
 * IHexControlEventHandler instead.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace HexControl
{
	public class HexControl:UserControl
	{
		#region member variables

		/// <summary>
		/// Receives ClickedOffset on a right click; when null, right clicks report nothing.
		/// </summary>
		private IHexControlEventHandler _eventHandler;
		private Font		_font;
		private int			_fontsize;

		private SolidBrush	_fore_brush_address;
		private SolidBrush	_bg_brush_address;

		private SolidBrush	_fore_brush_hex;
		private SolidBrush	_bg_brush_hex;

		private SolidBrush	_fore_brush_ascii;
		private SolidBrush	_bg_brush_ascii;

		private SolidBrush	_fore_brush_selected;
		private SolidBrush	_bg_brush_selected;
		private SolidBrush	_bg_brush_selected_outline;
		private Pen			_pen_selected;

		/// <summary>
		/// Selection as a byte start and a byte count within _stream; DrawSelection draws it only
		/// while _b_selected is true, which SetStream sets.
		/// </summary>
		private int			_selected_offset;
		private int			_selected_length;
		private bool		_b_selected;
		

		/// <summary>
		/// Pixel margins of the drawing area; the top margin leaves room for the column header row
		/// drawn one line height above it.
		/// </summary>
		private float		_offset_left;
		private float		_offset_top;
		private float		_offset_bottom;
		private float		_offset_right;
		/// <summary>
		/// Height available for rows, i.e. control height minus top and bottom margins; _view_line
		/// is how many whole rows fit in it.
		/// </summary>
		private float		_control_height;
		private int			_view_line;

		/// <summary>
		/// Union of the rectangles last drawn for the selection; MouseMove shows _tooltip_text only
		/// while the pointer is inside it.
		/// </summary>
		private Region		_tooltip_region;
		private string		_tooltip_text;

		/// <summary>
		/// Set by GetMeasure from the current font; zero until the first Resize.
		/// </summary>
		private float		_width_address;
		private float		_width_hex;
		private float		_width_ascii;
		private float		_line_height;

		/// <summary>
		/// Inset on each side of a column's background fill, so adjacent columns show a gap.
		/// </summary>
		private float		_section_indent;

		private int			_start_address;

		/// <summary>
		/// Byte index of the caret, or -1 before any click; _is_caret_low_nibble is true when the
		/// caret sits on the second hex digit of that byte.
		/// </summary>
		private int			_caret_offset;
		private bool		_is_caret_low_nibble;
		private int			_caret_x;
		private int			_caret_y;

		/// <summary>
		/// True until the first digit key after a click; that key starts a new one-byte selection
		/// at the caret.
		/// </summary>
		private bool		_b_key_down_first_time;

		/// <summary>
		/// Private copy of the caller's data, edited in place by KeyDown; _length bytes long, shown
		/// _size_per_line bytes per row.
		/// </summary>
		byte[]				_stream;
		int					_length;
		int					_size_per_line;
		int					_num_of_line;
		int					_offset;
		private VScrollBar vScrollBar;
		private ToolTip toolTip;
		private System.ComponentModel.IContainer components = null;

		#endregion

		#region System Auto Generated

		//------------------------------------------------------

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HexControl));
			this.vScrollBar = new System.Windows.Forms.VScrollBar();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			
			this.SuspendLayout();

			resources.ApplyResources(this.vScrollBar, "vScrollBar");
			this.vScrollBar.Name = "vScrollBar";
			this.vScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.vScrollBar_Scroll);
			this.vScrollBar.Resize += new System.EventHandler(this.vScrollBar_Resize);
			//
			// HexControl
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.vScrollBar);
			this.Name = "HexControl";
			this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.HexControl_MouseWheel);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.HexControl_Paint);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.HexControl_MouseMove);
			this.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.HexControl_MouseDoubleClick);
			this.Leave += new System.EventHandler(this.HexControl_Leave);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.HexControl_MouseDown);
			this.Resize += new System.EventHandler(this.HexControl_Resize);
			this.Enter += new System.EventHandler(this.HexControl_Enter);
			this.MouseHover += new System.EventHandler(this.HexControl_MouseHover);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HexControl_KeyDown);
			this.ResumeLayout(false);

		}

		//---------------------------------------------------------------

		#endregion System Auto Generated

		//------------------------------------------------------
		#region public method
		//------------------------------------------------------

		public HexControl()
		{
			_stream				= null;
			_section_indent		= 2f;

			_offset_left		= 0;
			_offset_top			= 20;
			_offset_bottom		= 10;
			_offset_right		= 0;			
			_view_line			= 0;
			_start_address		= 0;
			_size_per_line		= 16;	
			_num_of_line		= 0;				
			_offset				= 0;
			_caret_offset		= -1;
			_is_caret_low_nibble	= false;
			_caret_x			= 0;
			_caret_y			= 0;
			_b_key_down_first_time	= true;
			_fontsize			= 10;
			
			// Bold, sized in pixels; widths are measured later by GetMeasure, not here.
			SetFont("Courier New",_fontsize);

			_fore_brush_address	= new SolidBrush(System.Drawing.Color.FromArgb(21,64,48));
			_fore_brush_hex		= new SolidBrush(System.Drawing.Color.FromArgb(0,0,0)); 
			_fore_brush_ascii	= new SolidBrush(System.Drawing.Color.FromArgb(255,255,255));

			_bg_brush_address	= new SolidBrush(System.Drawing.Color.FromArgb(196,72,72));
			_bg_brush_hex		= new SolidBrush(System.Drawing.Color.FromArgb(170,203,126));
			_bg_brush_ascii		= new SolidBrush(System.Drawing.Color.FromArgb(61,117,201));

			_fore_brush_selected= new SolidBrush(System.Drawing.Color.FromArgb(  75,150,1)); 
			_bg_brush_selected	= new SolidBrush(System.Drawing.Color.FromArgb(255,255,210));
			_pen_selected		= new Pen(System.Drawing.Color.FromArgb(255,0,0),2);
			
			_bg_brush_selected_outline=new SolidBrush(System.Drawing.Color.FromArgb(255,0,0));

			_tooltip_region		= new Region();
			_tooltip_region.MakeEmpty();

			_tooltip_text		= "";
			_b_selected			= false;

			// Uses Height before resources are applied; vScrollBar_Resize recomputes it along with
			// _view_line.
			_control_height		= this.Height-_offset_top-_offset_bottom;
			this.InitializeComponent();  

			// Painting only in WM_PAINT, into an off-screen buffer, so the full redraw on every
			// scroll and keystroke does not flicker.
			this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint,true); 
			this.SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer,true);
		}

		public void SetEventHandler(IHexControlEventHandler eventHandler)
		{
			_eventHandler	= eventHandler;
		}

		/// <summary>
		/// Copies the first length bytes, so typed edits change the copy and never the caller's
		/// array; data must hold at least length bytes.
		/// </summary>
		public void SetStream(byte[] data,int length)
		{
			Debug.Assert(length != 0);			
			Debug.Assert(data != null);

			if(_stream != null)	_stream = null;
			_stream = new byte[length];
			for(int i = 0;i<length;i++)		_stream[i] = data[i];

			_length = length;


			//----------------------------------------------------------------
			// calcurate number of line and the range of vertical scrollbar.
			_num_of_line	= _length / _size_per_line;
			// Rounds up for a partial last row, e.g. 40 bytes at 16 per row gives 2 + 1 = 3 rows.
			_num_of_line	+= ((_length % _size_per_line) == 0 ? 0 : 1);
			_view_line		= (int)(_control_height / _line_height);
			
			vScrollBar.Minimum = 0;
			vScrollBar.SmallChange = 1;
			vScrollBar.LargeChange = (int)(_control_height / 10);
			// Maximum is set only when rows overflow the view; otherwise it keeps its earlier
			// value.
			if(_view_line < _num_of_line){
				vScrollBar.Maximum = (int)((_control_height / 20)+_num_of_line);
			}

			// Selection is switched on but empty, so nothing is highlighted until SelectRegion or
			// typing sets a length.
			_b_selected		= true;
			_selected_offset= 0;
			_selected_length= 0;
			
			this.Invalidate();
			this.Update();
		}

		/// <summary>
		/// Highlights offset..offset+size and scrolls only when needed: if the selection starts
		/// above the view or ends below its last row, its first row becomes the top row. E.g.
		/// offset 100, size 50 at 16 per row gives rows 6 to 9; with _offset 0 and 5 visible rows,
		/// 0 + 5 &lt; 9, so the view jumps to row 6 (_offset 96).
		/// </summary>
		public void SelectRegion(string path,string name,string comment,
			int offset,int size)
		{
			Debug.Assert((offset + size) <= _length);
			Debug.Assert((offset >= 0));

			_selected_offset = offset;
			_selected_length = size;

			int		o = offset / _size_per_line;
			int		e = (offset+size) / _size_per_line;
			int		offset_block = _offset / _size_per_line;

			if( o < offset_block){
				offset_block = o;
			}else if( (offset_block + _view_line) < e){
				offset_block = o;
			}

			_offset = offset_block * _size_per_line;

			_tooltip_text	= "Path: "+path+"\nName: "+name+"\nSize: "+size+", 0x"+size.ToString("X")+
				" bytes\nOffset: "+offset+", 0x"+offset.ToString("X");

			// Scroll value is a row index, matching the _offset = value * _size_per_line rule in
			// vScrollBar_Scroll.
			vScrollBar.Value = offset_block;
			vScrollBar.Select();	// focus.
			this.Invalidate();
			this.Update();
		}
		
		//------------------------------------------------------
		#endregion

		//------------------------------------------------------
		#region private method
		//------------------------------------------------------
		char BinToChar(byte x){
			// Keeps bytes from '0' (0x30) through 'z' (0x7A) as themselves, which includes some
			// punctuation such as ':' and '['; every other byte, space included, shows as '.'.
			if(x>='0' && x<='z') return (char)x;
			return '.';
		}

		/// <summary>
		/// Set font to use in the control.
		/// </summary>
		/// <param name="fontname">font name</param>
		/// <param name="font_size">font size</param>
		public void SetFont(string fontname,int font_size){
			_font = new System.Drawing.Font(
				fontname,
				font_size,
				System.Drawing.FontStyle.Bold,
				System.Drawing.GraphicsUnit.Pixel);
		}

		private void HexControl_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			// Caret is hidden while drawing so the fills do not paint over it, then shown again
			// once repositioned.
			Native.HideCaret(this.Handle);
			
			e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
			e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
			
  			DrawAddress(e.Graphics);
  			DrawHex(e.Graphics);
  			DrawASCII(e.Graphics);
  			// Selection is drawn after the hex column so its fill covers those bytes, and it then
  			// redraws their text on top.
  			DrawSelection(e.Graphics,_selected_offset,_selected_length);			
			
			// Caret's pixel position is recomputed on every paint because scrolling moves its row.
			SetCaretPosFromOffset(_caret_offset,_is_caret_low_nibble,e.Graphics);
			Native.ShowCaret(this.Handle);
		}
		
		//-------------------------------------------------------
		private void GetMeasure(Graphics g){
			// Eight zeros match the X8 address format.
			SizeF		size = g.MeasureString("00000000",_font);
			_width_address = (int)size.Width;
			_line_height = size.Height;

			StringBuilder s = new StringBuilder();
			for(int i = 0;i<_size_per_line-1;i++){
				s.Append("00 ");
			}
			s.Append("00");
			size = g.MeasureString(s.ToString(),_font);
			// Hex width is measured as 16 "00" groups joined by single spaces, the same shape
			// DrawHex draws.
			_width_hex = size.Width;

			s = new StringBuilder();
			// Character column is sized with two characters per byte, so it is wider than the 16
			// characters drawn into it.
			for(int i = 0;i<_size_per_line;i++){
				s.Append("00");
			}
			size = g.MeasureString(s.ToString(),_font);
			_width_ascii = size.Width;
		}		


		/// <summary>
		/// Draw address in hex format.
		/// </summary>
		private void DrawAddress(Graphics g){
			g.FillRectangle(_bg_brush_address,_offset_left + _section_indent,_offset_top,
				_width_address - (_section_indent*2f),_control_height);

			// Row count is the remaining bytes rounded up, capped at _view_line; e.g. _length 40
			// and _offset 16 leave 24 bytes, so 2 rows labelled 00000010 and 00000020.
			int		address = _start_address + _offset;
			int		length	= _length - _offset;
			int		num		= length / _size_per_line;
			num				+= ((length % _size_per_line) == 0 ? 0 : 1);
			num				= _view_line > num ? num : _view_line;
			for(int	i = 0;i<num;i++){
				string str = address.ToString("X8");
				g.DrawString(str,_font,_fore_brush_address,new PointF(_offset_left,_offset_top+i*_line_height));

				address+=_size_per_line;
			}
			
			g.DrawString("Address",_font,_fore_brush_address,new PointF(_offset_left+_width_address/8,_offset_top-_line_height));
		}

		/// <summary>
		/// Draw HEX in hex format.
		/// </summary>
		private void DrawHex(Graphics g){
			float	left_pos = _width_address;

			g.FillRectangle(_bg_brush_hex,left_pos+_section_indent,_offset_top,
				_width_hex - (_section_indent*2f),_control_height);

			int		byte_pos = _offset;
 			int		length	 = _length - _offset;
			int		num		 = length / _size_per_line;
 			int		rext	 = (length % _size_per_line) == 0 ? 0 : 1;
			
			// When more rows remain than fit, only _view_line full rows are drawn and length is
			// zeroed so no partial row follows; otherwise every full row is drawn and the length %
			// _size_per_line leftover bytes go on the next row. E.g. 40 bytes from offset 0 draw 2
			// full rows and then 8 bytes on row 2.
			if(_view_line < (num+rext)){
				num		=_view_line;
				length	=0;
			}

			for(int	i = 0;i<num;i++){
				StringBuilder s = new StringBuilder();
				for(int j = 0;j<_size_per_line-1;j++){
					s.Append(_stream[byte_pos+j].ToString("X2")+" ");
				}
				s.Append(_stream[byte_pos+_size_per_line-1].ToString("X2"));
				g.DrawString(s.ToString(),_font,_fore_brush_hex,new PointF(left_pos,_offset_top+i*_line_height));

				byte_pos+=_size_per_line;
			}

			StringBuilder		r = new StringBuilder();
			length %= _size_per_line;			
			for(int i = 0;i<length;i++){
				r.Append(_stream[byte_pos+i].ToString("X2")+" ");
			}
			if(length != 0){
				g.DrawString(r.ToString(),_font,_fore_brush_hex,new PointF(left_pos,_offset_top+num*_line_height));
			}

			g.DrawString("00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F",
				_font,_fore_brush_hex,new PointF(left_pos,_offset_top-_line_height));
		}

		/// <summary>
		/// Clips the selection to the visible bytes [_offset, _offset + _view_line *
		/// _size_per_line) and then builds one rectangle for the first partial row, one per whole
		/// middle row, and one for the last partial row. Horizontal positions come from measuring
		/// hex text from the start of the row.
		/// </summary>
		private void DrawSelection(Graphics g,int selected_offset,int selected_length){
			float		left_pos = _width_address;

			if(_b_selected && !(_offset > (selected_offset+selected_length)) ){
				int selected_offset2  = 0;
				int	selected_length2  = 0;
				// Selection starts after the last visible byte, so nothing is drawn.
				if(_offset + _view_line*_size_per_line <= selected_offset){
					selected_length2  = 0;
				}else{
					if(_offset <= selected_offset){
						// Starts in view but runs past the bottom, so it is cut at the view end;
						// e.g. view of 80 bytes from 0, selection at 70 of length 30, gives 70
						// with length 10.
						if((_offset+_view_line*_size_per_line>= selected_offset) && (_offset+_view_line*_size_per_line <= (selected_length + selected_offset))){
							selected_offset2  = selected_offset;
							selected_length2  = (_offset+_view_line*_size_per_line) - selected_offset;
						}else{
							selected_offset2  = selected_offset;
							selected_length2  = selected_length;
						}
					}else if(_offset <= (selected_offset  + selected_length)){
						selected_offset2  = _offset;
						selected_length2  = selected_length - (_offset - selected_offset);
					}
				}
				if(selected_length2 != 0){
					ArrayList	list = new ArrayList();
					ArrayList	rect_list = new ArrayList();
					Region	region = new Region();
					region.MakeEmpty();
					GraphicsPath	gpath = new GraphicsPath(FillMode.Winding);

					StringBuilder	s = new StringBuilder();
					int	index = 0;
					int offset = (selected_offset2/_size_per_line)*_size_per_line ;
					// s holds the hex text of the row's bytes before the selection; it is only
					// used to measure where the selection begins.
					for(index =offset;index<selected_offset2;index++){
						s.Append(_stream[index].ToString("X2")+" ");
					}
					SizeF		size = g.MeasureString(s.ToString(),_font);
					

					StringBuilder	r = new StringBuilder();
					// First piece ends at the selection end or the row end, whichever comes first;
					// e.g. start 20, length 18, row 16 to 31 gives max 32, so 12 bytes.
					int	max = (selected_offset2+selected_length2) < (offset+_size_per_line) ? (selected_offset2+selected_length2) : (offset+_size_per_line);
					int num=0;
					for(;index<max;index++){
						num++;
						s.Append(_stream[index].ToString("X2")+" ");
						r.Append(_stream[index].ToString("X2")+" ");
					}
					SizeF		size2 = g.MeasureString(s.ToString(),_font);
					SizeF		size3 = g.MeasureString(r.ToString(),_font);
					// Left edge is the width of prefix plus piece minus the width of the piece,
					// measured together so spacing matches the drawn row.
					RectangleF	rect = new RectangleF(
						left_pos+(size2.Width-size3.Width),_offset_top+(selected_offset2-_offset)/_size_per_line*_line_height,
						size3.Width,
						_line_height);
					rect_list.Add(r);
					list.Add(rect);
					region.Union(rect);
					gpath.AddRectangle(rect);

					selected_length2-= num;
					selected_offset2 += num;
					// Whole rows left after the first piece each get a full-width rectangle.
					if( selected_length2 / _size_per_line > 0){
						int	t = selected_length2 / _size_per_line;
						for(int i = 0;i<t;i++){
							RectangleF	rect2 = new RectangleF(
								left_pos,
								_offset_top + ((selected_offset2-_offset)/_size_per_line*_line_height),
								_width_hex,
								_line_height);
							StringBuilder	s_line = new StringBuilder();
							for(int j = 0;j<_size_per_line;j++){
								s_line.Append(_stream[j+selected_offset2].ToString("X2")+" ");
							}
							list.Add(rect2);
							rect_list.Add(s_line);
							
							region.Union(rect2);
							gpath.AddRectangle(rect2);
							selected_offset2+=_size_per_line;
							selected_length2-=_size_per_line;
						}
					}

					// Bytes left over go on one last row starting at the row's left edge.
					StringBuilder	s2 = new StringBuilder();
					StringBuilder	rs2 = new StringBuilder();
					index = 0;
					for(;index<selected_length2;index++){
						s2.Append(_stream[selected_offset2+index].ToString("X2")+" ");
						rs2.Append(_stream[selected_offset2+index].ToString("X2")+" ");
					}
					SizeF		size4 = g.MeasureString(s2.ToString(),_font);
					RectangleF	rect3 = new RectangleF(
						left_pos,_offset_top+(selected_offset2-_offset)/_size_per_line*_line_height,
						size4.Width,
						_line_height);
					rect_list.Add(rs2);
					list.Add(rect3);
					
					region.Union(rect3);
					gpath.AddRectangle(rect3);

					_tooltip_region.Dispose();
					// Region is cloned because the local one is disposed below; the old tooltip
					// region is disposed first.
					_tooltip_region = region.Clone();

					// Widening turns the rectangles into a strip along their edges at the pen
					// width; it is filled red before the yellow fill covers the inside, leaving a
					// red border.
					gpath.Widen(_pen_selected);
					g.FillPath(_bg_brush_selected_outline,gpath);
					g.FillRegion(_bg_brush_selected,region);
					gpath.Dispose();
					region.Dispose();

					// list and rect_list are filled in step, so index j pairs each text with its
					// rectangle.
					for(int j = 0;j<rect_list.Count;j++){
						g.DrawString(((StringBuilder)rect_list[j]).ToString(),_font,_fore_brush_selected,
							new PointF(((RectangleF)list[j]).Left,((RectangleF)list[j]).Top)); 

					}
				}else{
					// Nothing of the selection is visible, so the tooltip area is cleared.
					_tooltip_region.MakeEmpty();
				}
			}
		}
		
		private void DrawASCII(Graphics g){
			float		left_pos = _width_hex + _width_address;

			g.FillRectangle(_bg_brush_ascii,left_pos+_section_indent,_offset_top,
				_width_ascii - (_section_indent*2f),
				_control_height);

			int		byte_pos = _offset;
 			int		length = _length - _offset;
			int		num = length / _size_per_line;
 			int		rext = (length % _size_per_line) == 0 ? 0 : 1;
			
			// Same row and leftover logic as DrawHex, with each byte shown through BinToChar.
			if(_view_line < (num+rext)){
				num		=_view_line;
				length	=0;
			}
			for(int i = 0;i<num;i++){
				StringBuilder s = new StringBuilder();
				for(int j = 0;j<_size_per_line;j++){
					s.Append(BinToChar(_stream[byte_pos+j]));
				}
				g.DrawString(s.ToString(),_font,_fore_brush_ascii,new PointF(left_pos,_offset_top+i*_line_height));
				byte_pos+=_size_per_line;
			}

			StringBuilder		ss = new StringBuilder();
			length %= _size_per_line;
			for(int i = 0;i<length;i++){
				ss.Append(BinToChar(_stream[byte_pos+i]));
			}
			if(length!=0){
				g.DrawString(ss.ToString(),_font,_fore_brush_ascii,new PointF(left_pos,_offset_top+num*_line_height));
			}

			g.DrawString("0123456789ABCDEF",_font,_fore_brush_ascii,new PointF(left_pos,_offset_top-_line_height));
		}

		private void HexControl_Enter(object sender, System.EventArgs e)
		{
			Native.DestroyCaret();
			// Win32 allows one caret per thread, so any caret is destroyed before a 6 by 12 solid
			// block caret (null bitmap) is made.
			Native.CreateCaret(this.Handle,IntPtr.Zero,6,12);
		}

		private void HexControl_Leave(object sender, System.EventArgs e)
		{
			// Losing focus removes the caret.
			Native.HideCaret(this.Handle);
			Native.DestroyCaret();
		}
		
		private void SetCaretPosFromOffset(int offset,bool low_nibble,Graphics g){
			// No data yet or no caret placed (-1).
			if((_stream == null) || offset < 0)	return;
			//----------------------------------------
			// get target line.
			int	line_pos = ((offset / _size_per_line) * _size_per_line);
			float line_dif = ((line_pos-_offset) / _size_per_line)*_line_height+_offset_top;
			float x = 0;
			StringBuilder s = new StringBuilder();
			// x is the width of the hex text before the caret, using '_' in place of the drawn
			// spaces so the separator after the last byte counts toward the width. E.g. offset 18
			// gives two bytes from row start 16, plus the first digit of byte 18 when on the low
			// nibble.
			for(int i=0;(i)<(offset - line_pos);i++){
				s.Append(_stream[line_pos+i].ToString("X2")+"_");
			}
			
			if(low_nibble){
				s.Append(_stream[offset].ToString("X2")[1]);
			}

			SizeF		size = g.MeasureString(s.ToString(),_font);
			x = size.Width +_offset_left+_width_address;

			Native.DestroyCaret();
			Native.CreateCaret(this.Handle,IntPtr.Zero,6,12);
			Native.SetCaretPos((int)x,(int)(line_dif));
			Native.ShowCaret(this.Handle);
			
			_caret_x = (int)x;
			_caret_y = (int)line_dif;
		}
		/// <summary>
		/// Returns the byte offset under (x, y) and sets low_nibble; the caret moves only when
		/// b_move_caret_pos is true. The row is (y - top margin) / line height, truncated.
		/// </summary>
		private int SetCaretPosFromPoint(int x,int y,ref bool low_nibble,Graphics g,bool b_move_caret_pos){
			//----------------------------------------
			// get target line.
			
			int		target_line = (int)((y - _offset_top) / (_line_height));
			float	line_dif = target_line * _line_height + _offset_top;

			int		target_offset = (target_line * _size_per_line)+_offset;

			float		x2 = 0;
			int	byte_offset = target_offset;
			low_nibble = false;
			
			//----------------------------------
			// sequence hit judging
			// first
			//  hit list:
			//		to more left address
			//
			if(x <= (_width_address+_offset_left)){
				x2 = (_width_address+_offset_left+_section_indent);
				
			// second 
			//  hit list:
			//		to more right of hex section.
			//
			}else if(x >= (_width_address+_width_hex+_offset_left)){
				StringBuilder s = new StringBuilder();
				// num is the byte count on this row, fewer on the last row; the caret goes to that
				// row's last byte.
				int num = (Math.Min(target_offset +_size_per_line,_length) - target_offset );
				for(int	i = 0;i<num-1;i++){ 
					s.Append(_stream[i+target_offset].ToString("X2")+"_");
				}

				SizeF		size = g.MeasureString(s.ToString(),_font);
				x2 = size.Width +_offset_left+_width_address;
				byte_offset+=num-1;
			
			// second and half. 
			//  hit list:
			//		for detect detail as each byte of hex text.
			
			}else{
				// Math.Max gives 0 for rows past the end of data, leaving the row start as the
				// result.
				int num = Math.Max(Math.Min(target_offset +_size_per_line,_length) - target_offset,0);
				StringBuilder s = new StringBuilder();
				int num2 = num*2;
				// prefix[i] is the right edge of the (i+1)th hex digit on the row; odd entries
				// include the '_' separator.
				float[] prefix = new float[num2];
				string temp = "";
				for(int	i = 0;i<num2;i++){
					if(i%2==0){
						temp =_stream[target_offset+i/2].ToString("X2")+"_";
						s.Append(temp[0]);
					}
					if(i%2==1){
						s.Append(temp.Substring(1));
					}
					SizeF		size4 = g.MeasureString(s.ToString(),_font);
					prefix[i] = size4.Width +_offset_left+_width_address;
				}
				x2 = _offset_left+_width_address+_section_indent;
				// find most near character position using prefix
				for(int i = (num2 - 1);i>=0;i--){
					if(x>prefix[i]){
						 x2 = prefix[i];
						 byte_offset = ((i+1) / 2) + target_offset;
						 low_nibble = (i % 2) == 0;
						 break;
					}
				}
			}

			//------------------------------
			// move caret position by found position.

			if(b_move_caret_pos){
				Native.DestroyCaret();
				Native.CreateCaret(this.Handle,IntPtr.Zero,6,12);
				Native.SetCaretPos((int)x2,(int)(line_dif));
				Native.ShowCaret(this.Handle);

				_caret_x = (int)x2;
				_caret_y = (int)line_dif;
			}
			return byte_offset;
		}

		private void HexControl_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			Graphics g = this.CreateGraphics();

			bool low_nibble = false;
			// Right click only reports the hit offset; any other button moves the caret and
			// empties the selection so the next digit key starts a new one.
			if(e.Button == MouseButtons.Right){
				int offset = SetCaretPosFromPoint(e.X,e.Y,ref low_nibble,g,false);
				if(_eventHandler != null)	_eventHandler.ClickedOffset(offset);
			}else{
				_caret_offset = SetCaretPosFromPoint(e.X,e.Y,ref low_nibble,g,true);
				_is_caret_low_nibble = low_nibble;
				_b_key_down_first_time	= true;	
				_selected_length = 0;
				_selected_offset = 0;
			}
			g.Dispose();
		}

		private void vScrollBar_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
		{
			int	s = e.NewValue;
			// Scroll value is a row index; Refresh repaints at once.
			_offset		= s * _size_per_line;
			this.Refresh();
		}

		private void vScrollBar_Resize(object sender, System.EventArgs e)
		{
			// Scroll bar resizing is where the visible row count is refreshed from the control's
			// current height.
			_control_height = this.Height - _offset_top - _offset_bottom;
			_view_line		= (int)(_control_height / _line_height);
			this.Invalidate();
			this.Update();
		}

		private void HexControl_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(_tooltip_region.IsVisible(e.X,e.Y)){
				toolTip.Show(_tooltip_text,this,e.X+15,e.Y+15);
			}else{
				toolTip.Hide(this);
			}
		}

		private void HexControl_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Delta is 120 per wheel notch; e.g. one notch up with 3 scroll lines gives s = 3,
			// moving the view up 3 rows. offset is only used to return early when s is 0.
			int	s = e.Delta * SystemInformation.MouseWheelScrollLines / 120;
			int offset		= s * _fontsize;
			// to scroll window by this amount of rows //
			
			if(offset == 0)		return;

			int	new_value = vScrollBar.Value - s;

					
			// Clamped to rows 0 through _length / _size_per_line; e.g. 40 bytes allow a top row up
			// to 2.
			int max =_length / _size_per_line;
			if(new_value < 0){
				new_value = 0;
			}else if(new_value > max){
				new_value = max;
			}
			vScrollBar.Value = new_value;
			_offset = new_value * _size_per_line;
			this.Refresh();
		}

		public byte GetByte(int offset){			
			Debug.Assert((offset < _length));

			// Reads the internal copy, so typed edits are included.
			return _stream[offset];
		}

		private void HexControl_Resize(object sender, System.EventArgs e)
		{
			Graphics g = this.CreateGraphics();
			// Only place GetMeasure runs; widths, line height and _view_line all depend on it.
			GetMeasure(g);
			g.Dispose();
		}

		private void HexControl_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Acts only when the caret is inside the data (-1 counts as 0) and the key is a hex
			// digit: A-F, top-row digits or numpad digits. Letters are compared by key code, so
			// shift does not matter.
			if( Math.Max(_caret_offset,0) < _length && (
				(e.KeyValue >= 'A' && e.KeyValue <= 'F')||
				(e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)||
				(e.KeyValue >= '0' && e.KeyValue <= '9')
				)){

				// First digit after a click selects just the caret byte; later digits edit the
				// selection's last byte.
				if(_b_key_down_first_time){
					if(_caret_offset == -1) _caret_offset = 0;
					_selected_offset = _caret_offset;
					_selected_length = 1;
					_b_key_down_first_time = false;
				}

				int caret_value = 0;
				if(e.KeyValue >= '0' && e.KeyValue <= '9'){
					caret_value = e.KeyValue - '0';
				}else if(e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9){
					caret_value = e.KeyCode - Keys.NumPad0;
				}else if(e.KeyValue >= 'A' && e.KeyValue <= 'F'){
					caret_value = e.KeyValue - 'A' + 10;
				}
				
				int selection_field_last = _selected_offset + _selected_length - 1;

				if(_is_caret_low_nibble){	// low nibble of the byte
					// Digits fill the high nibble and then the low one. E.g. caret on byte 5, high
					// nibble, keys 4 then B: byte 5 becomes 0x4_, then 0x4B, the selection grows
					// to bytes 5 and 6, and the caret moves to byte 6, high nibble.
					this._stream[selection_field_last] = (byte)((_stream[selection_field_last]&0xf0) + caret_value);
				}else{	// high nibble of the byte
					this._stream[selection_field_last] = (byte)(caret_value * 0x10 +(_stream[selection_field_last]&0x0f));
				}
				// At the final byte the selection stays put, and the flag flips back, so the next
				// digit rewrites that byte's high nibble.
				if(_is_caret_low_nibble && selection_field_last < _length - 1){
					selection_field_last++;
					_selected_length++;
				}
				
				_is_caret_low_nibble = !_is_caret_low_nibble;
				_caret_offset = selection_field_last;

				this.Invalidate();
				this.Update();
			}
		}

		private void HexControl_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
		}

		private void HexControl_MouseHover(object sender, System.EventArgs e)
		{
		}
		#endregion private method
	}
}
