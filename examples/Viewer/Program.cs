using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using StructureTree;

namespace Viewer
{
	/// <summary>
	/// Joins the two controls: a field picked in the tree is highlighted in the hex view and shown
	/// in the property grid, and a right-click on a byte picks its field.
	/// </summary>
	public class MainForm : Form, HexControl.IHexControlEventHandler, ITreeEventHandler
	{
		private StructureTree.StructureTree tree = new StructureTree.StructureTree();
		private HexControl.HexControl hex = new HexControl.HexControl();
		private PropertyGrid grid = new PropertyGrid();
		private string dataFile;
		private string formatFile;

		public MainForm(string dataFile, string formatFile)
		{
			this.dataFile = dataFile;
			this.formatFile = formatFile;
			Text = Path.GetFileName(dataFile) + " - " + Path.GetFileName(formatFile);
			ClientSize = new Size(1180, 560);
			hex.Dock = DockStyle.Fill;
			grid.Dock = DockStyle.Right;
			grid.Width = 300;
			tree.Dock = DockStyle.Left;
			Controls.Add(hex);
			Controls.Add(grid);
			Controls.Add(tree);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			byte[] data = File.ReadAllBytes(dataFile);
			hex.SetStream(data, data.Length);
			hex.SetEventHandler(this);
			tree.SetEventHandler(this);
			// '#' references read the data while the format loads.
			tree.LoadFormatFile(formatFile);
		}

		public void ClickedOffset(int offset)
		{
			tree.SelectItemByOffset(offset);
		}

		public void SelectItem(FormatNode formatNode)
		{
			hex.SelectRegion(formatNode.Path, formatNode.Text, formatNode.Comment, formatNode.Offset, formatNode.Size);
			grid.SelectedObject = formatNode;
		}

		public byte[] GetValue(int offset, int size)
		{
			byte[] value = new byte[size];
			for (int i = 0; i < size; i++)
				value[i] = hex.GetByte(offset + i);
			return value;
		}

		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Viewer.exe DATA_FILE FORMAT_FILE");
				return 1;
			}
			Application.EnableVisualStyles();
			Application.Run(new MainForm(args[0], args[1]));
			return 0;
		}
	}
}
