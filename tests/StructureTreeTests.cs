/*
 * Loads a small XML format into a shown structure tree, with this class as the host that reads
 * values from a five-byte buffer. It then checks every laid-out field, offset lookup, selection
 * hand-off and the message for a bad size.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using StructureTree;
using Xunit;

namespace Tests
{
	public class StructureTreeTests : IDisposable, ITreeEventHandler
	{
		/// <summary>
		/// The expected layout fits: count 2 gives entries 0 and 1, each 3*2 = 6 bytes, at 5 and
		/// 11. The trailer is 11 (entry(1) offset) - 5 (header size) - 2 (len size) = 4 bytes.
		/// </summary>
		const string Format =
			"<file>" +
			"<header comment=\"fixed part\"><magic size=\"2\"/><count size=\"1\"/><len size=\"2\"/></header>" +
			"<FM_COMMAND_REPEAT count=\"#file\\header\\count\"><!-- template --><entry size=\"#file\\header\\len*2\"/></FM_COMMAND_REPEAT>" +
			"<!-- the end -->" +
			"<tail name=\"trailer\" comment=\"end mark\" size=\"@file\\entry(1)-!file\\header-!file\\header\\len\"/>" +
			"<extra offset=\"32\"><block size=\"4\"/></extra>" +
			"</file>";
		// magic "BD", count 2, len 3 as little-endian 03 00.
		readonly byte[] _data = { 0x42, 0x44, 0x02, 0x03, 0x00 };

		readonly Form _form = new Form();
		readonly StructureTree.StructureTree _tree = new StructureTree.StructureTree { Dock = DockStyle.Fill };
		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, so it still runs inside a message box's
		/// modal loop.
		/// </summary>
		readonly Timer _watch = new Timer { Interval = 50 };
		readonly string _file = Path.GetTempFileName();
		FormatNode _selected;
		bool _messageShown;

		public StructureTreeTests()
		{
			// LoadFormatFile shows its errors in a message box: note it and close it.
			_watch.Tick += (s, e) =>
			{
				Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form);
				if (box != null)
				{
					_messageShown = true;
					box.Close();
				}
			};
			_watch.Start();
			_form.Controls.Add(_tree);
			_form.Show();
			_tree.SetEventHandler(this);
		}

		public void Dispose()
		{
			_watch.Dispose();
			_form.Dispose();
			File.Delete(_file);
		}

		void ITreeEventHandler.SelectItem(FormatNode formatNode) { _selected = formatNode; }

		byte[] ITreeEventHandler.GetValue(int offset, int size)
		{
			byte[] value = new byte[size];
			// Only the five header bytes exist, so every '#' reference must read inside them or
			// Array.Copy throws.
			Array.Copy(_data, offset, value, 0, size);
			return value;
		}

		TreeView View { get { return (TreeView)_tree.Controls[0]; } }

		/// <summary>
		/// Walks depth first, parent before children, the order the expected field list follows.
		/// </summary>
		System.Collections.Generic.IEnumerable<TreeNode> All(TreeNodeCollection nodes)
		{
			foreach (TreeNode node in nodes)
			{
				yield return node;
				foreach (TreeNode child in All(node.Nodes))
					yield return child;
			}
		}

		TreeNode Load()
		{
			File.WriteAllText(_file, Format);
			Assert.True(_tree.LoadFormatFile(_file));
			Assert.False(_messageShown);
			return View.Nodes[0];
		}

		[Fact]
		public void LoadFormatFileLaysOutEachField()
		{
			TreeNode root = Load();
			string[] fields = All(View.Nodes).Select(n => (FormatNode)n.Tag)
				.Select(f => f.Path + " " + f.Text + " " + f.Offset + " " + f.Size + " " + f.Comment).ToArray();
			// Comments make no node, and the name attribute changes only the shown text: tail
			// keeps its path but shows trailer.
			Assert.Equal(new[]
			{
				"file file 0 36 ",
				"file\\header header 0 5 fixed part",
				"file\\header\\magic magic 0 2 ",
				"file\\header\\count count 2 1 ",
				"file\\header\\len len 3 2 ",
				"file\\entry(0) entry(0) 5 6 ",
				"file\\entry(1) entry(1) 11 6 ",
				"file\\tail trailer 17 4 end mark",
				"file\\extra extra 32 4 ",
				"file\\extra\\block block 32 4 ",
			}, fields);
			Assert.Equal("full name: file\\header\nsize: 5\noffset: 0\ncomment: fixed part", root.Nodes[0].ToolTipText);
		}

		[Fact]
		public void SelectItemByOffsetSelectsTheLeafThatHoldsIt()
		{
			Load();
			// Offset 22 falls between the trailer's end at 21 and extra at 32, so the host
			// receives no field.
			_tree.SelectItemByOffset(22);
			Assert.Null(_selected);
			// Offset 34 lies in both extra and block; the leaf, block, is the one chosen.
			_tree.SelectItemByOffset(34);
			Assert.Equal("file\\extra\\block", _selected.Path);
			Assert.Same(_selected, View.SelectedNode.Tag);
		}

		[Fact]
		public void SelectingANodeHandsItsFieldToTheHost()
		{
			TreeNode root = Load();
			// The children of file are header, entry(0), entry(1), tail and extra, so index 2 is
			// entry(1).
			View.SelectedNode = root.Nodes[2];
			Assert.Same(root.Nodes[2].Tag, _selected);
			Assert.Equal("file\\entry(1)", _selected.Path);
		}

		[Fact]
		public void MalformedSizeShowsAMessage()
		{
			File.WriteAllText(_file, "<file><a size=\"2+\"/></file>");
			_tree.LoadFormatFile(_file);
			Assert.True(_messageShown);
		}
	}
}
