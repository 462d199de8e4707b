using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

using DynCalc;
using TreeNode = System.Windows.Forms.TreeNode;

namespace StructureTree
{
	#region StructureTree
	public class StructureTree : System.Windows.Forms.UserControl
	{
		#region members
		private ITreeEventHandler _eventHandler = null;
		private System.Windows.Forms.TreeView treeView;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ImageList imageList;
		#endregion

		#region Constructors/Destructor
		public StructureTree()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		/// <summary>
		/// Always returns true; load and expression errors are only shown in a message box.
		/// </summary>
		public bool LoadFormatFile(string file)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				// No resolver means external DTDs and entities in the format file are not fetched.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(file);
				
				treeView.Nodes.Clear();

				//---------------add root----------------
				treeView.Nodes.Add(new TreeNode(xmlDoc.DocumentElement.Name));
				TreeNode tNode = treeView.Nodes[0];
				// Naming the root after the document element makes it the first part of every
				// path.
				tNode.Name = xmlDoc.DocumentElement.Name;

				//-----add other nodes-----
				AddNode(xmlDoc.DocumentElement, tNode,0);
			}
			catch(XmlException xe)
			{
				MessageBox.Show(xe.Message);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			return true;
		}

		//##Core Functionality##
		private void AddNode(System.Xml.XmlNode inXmlNode, System.Windows.Forms.TreeNode inTreeNode, int offset)
		{
			System.Xml.XmlNode xNode;
			System.Windows.Forms.TreeNode tNode;
			System.Xml.XmlNodeList nodeList;
			int n;

			if(inXmlNode.Attributes["offset"]!=null)
			{
				//------recalc offset------
				string sOffset = inXmlNode.Attributes["offset"].Value;
				offset = CalculateValue(sOffset);
								
			}

			if(inXmlNode.HasChildNodes)
			{
				int bOffset = offset;
				nodeList = inXmlNode.ChildNodes;
				for(n=0;n<=nodeList.Count-1;n++)
				{
					if(nodeList[n].NodeType==XmlNodeType.Element)
					{
						xNode = nodeList[n];
						if(xNode.Name=="FM_COMMAND_REPEAT")
						{
							//------add child nodes------
							int rCount = CalculateValue(xNode.Attributes["count"].Value);	//repeat count

							int cNodesCount = inTreeNode.Nodes.Count;

							// The repeat block starts right after the previous sibling, so
							// FM_COMMAND_REPEAT must not be the first element child; with no
							// sibling the index is -1 and this throws.
							bOffset = ((FormatNode)inTreeNode.Nodes[cNodesCount - 1].Tag).Offset
								+ ((FormatNode)inTreeNode.Nodes[cNodesCount - 1].Tag).Size;
								
							// Only the first child element of the repeat element is used as the template,
							// copied rCount times with "(n)" appended to its name; a count of 0 or
							// less adds nothing.
							XmlNode template = xNode.SelectSingleNode("*");
							for (int ii=0; ii<rCount; ++ii)
							{
								inTreeNode.Nodes.Add(new TreeNode(
									template.Name + "(" + ii + ")"));
								tNode = inTreeNode.Nodes[cNodesCount + ii];
								tNode.Name = inTreeNode.Name + "\\" + template.Name + "(" + ii + ")";
								AddNode(template, tNode, bOffset);
								// Image 2 marks a leaf field, image 0 a group.
								tNode.ImageIndex = (tNode.Nodes.Count == 0) ? 2 : 0;
								tNode.SelectedImageIndex = tNode.ImageIndex;
								bOffset += ((FormatNode)tNode.Tag).Size;	//setup the child item pos
							}
						}
						else
						{
							//-----add child nodes-----
							inTreeNode.Nodes.Add(new TreeNode(xNode.Name));//get element value
							tNode = inTreeNode.Nodes[inTreeNode.Nodes.Count - 1];// get current node
							tNode.Name = inTreeNode.Name + "\\" + xNode.Name;
							AddNode(xNode, tNode, bOffset);

							tNode.ImageIndex = (tNode.Nodes.Count == 0) ? 2 : 0;
							tNode.SelectedImageIndex = tNode.ImageIndex;

							bOffset = ((FormatNode)tNode.Tag).Offset + ((FormatNode)tNode.Tag).Size;//setup the child item pos
						}
					}
				}
				
				//set Text/Tooltips/Offset/Size
				SetNodeItem(inXmlNode,inTreeNode,offset);
	
	
				// Without a size attribute the size runs from the node's offset to the end of the
				// last child, e.g. 16 with children ending at 24 gives 8.
				if(inXmlNode.Attributes["size"]==null)//if have no size attribute, will calculate the parents size
				{
					((FormatNode)inTreeNode.Tag).Size = bOffset - offset;				
				}
			}
			else
			{
				//don'	t have child nodes
				SetNodeItem(inXmlNode,inTreeNode,offset);
			}
			SetToolTip(inTreeNode);
			
		}

		// get the hexdata to consider it as numerical
		// or refers to other items
		private int CalculateValue(string str)
		{
			string exp = str;
			// Operators, parentheses and spaces only split the text into operands, except a
			// repeated item's "(n)"; the original text with each operand replaced by its number,
			// longest first, goes to DynCalc, e.g. "@h\len+!h\len" becomes "4+2" and gives 6.
			string[] parts = Regex.Matches(str, @"[^\s()+\-*/%]+(\(\d+\)[^\s()+\-*/%]*)*").Cast<Match>().Select(m => m.Value).ToArray();
			foreach (string s in parts.OrderByDescending(p => p.Length))
			{
				int vp = -1;
				switch (s[0])
				{
					case '!':	// size of item
						// An unknown path gives -1, which is put into the expression as a number
						// rather than raising an error.
						vp = FindPathAndReturnSize(s.TrimStart('!')); //reerence from their size
						break;
					case '@':  // offset of item
						vp = FindPathAndReturnOffset(s.TrimStart('@')); //reference from their offset
						break;
					case '#':  // value of item
						vp = FindPathAndReturnValue(s.TrimStart('#')); //replaces the item with their value
						break;
					default:
						// A plain operand must be a decimal integer; anything else throws, and
						// LoadFormatFile reports it in a message box.
						vp = Convert.ToInt32(s);// in numeric format
						break;
				}
				exp = exp.Replace(s, vp.ToString());
			}


			// do some dyncalcing
			Queue<MathOpOrVal> OriginalQueue = Expression.InfixToPostfix(exp);
			DynCalc.TreeNode e = Program.ToTree(OriginalQueue);
			return Program.Execute(e);
		}

		private int FindPathAndReturnValue(String str)
		{
			TreeNode tn = FindPath(treeView.Nodes[0], str);
			if (tn == null)
				return -1;
			int offset = ((FormatNode)tn.Tag).Offset;
			int size = ((FormatNode)tn.Tag).Size;
			byte[] data = _eventHandler.GetValue(offset, size);
			int val = 0;
			// Bytes are read little-endian, byte 0 being the lowest: {0x34, 0x12} gives 0x1234 =
			// 4660. Needs SetEventHandler to have been called first.
			for (int i = size - 1; i >= 0; --i)
			{
				val <<= 8;
				val += data[i];
			}
			return val;
		}

		private int FindPathAndReturnSize(String str)
		{
			TreeNode tn = FindPath(treeView.Nodes[0], str);
			if (tn == null)
				return -1;
			return ((FormatNode)tn.Tag).Size;
		}

		private int FindPathAndReturnOffset(String str)
		{
			TreeNode tn = FindPath(treeView.Nodes[0], str);
			if (tn == null)
				return -1;
			return ((FormatNode)tn.Tag).Offset;
		}

		/// <summary>
		/// Depth-first, children before the node itself. Path is the tree node Name, the root name
		/// followed by child names joined with a backslash.
		/// </summary>
		private TreeNode FindPath(TreeNode inTreeNode, String str)
		{
			Debug.Assert(inTreeNode != null);
			int cc = inTreeNode.GetNodeCount(false);
			if (cc > 0)
			{
				foreach (TreeNode tn in inTreeNode.Nodes)
				{
					TreeNode tnResult = FindPath(tn, str);
					if (tnResult != null)
						return tnResult;
				}
			}
			// Nodes not yet given a FormatNode are still being built and never match.
			if (inTreeNode.Tag == null)
				return null;
			if (str == ((FormatNode)inTreeNode.Tag).Path)
			{
				return inTreeNode;
			}
			return null;
		}

		//set Text/Offset/Size
		private void SetNodeItem(System.Xml.XmlNode xmlNode, System.Windows.Forms.TreeNode treeNode, int offset)
		{
			FormatNode fn = new FormatNode();

			if(xmlNode.Attributes["size"]!=null)
			{//calculate the element value
				fn.Size = CalculateValue(xmlNode.Attributes["size"].Value);
			}
			
			if(xmlNode.Attributes["comment"]!=null)
			{
				fn.Comment = xmlNode.Attributes["comment"].Value;
			}
			
			if(xmlNode.Attributes["name"]!=null)
			{
				treeNode.Text = xmlNode.Attributes["name"].Value;
			}
			fn.Text = treeNode.Text;
			fn.Path = treeNode.Name;
			
			fn.Offset = offset;
			
			treeNode.Tag = fn;
		}
		
		private void SetToolTip(TreeNode treeNode)
		{
			FormatNode fn = ((FormatNode)treeNode.Tag);

			treeNode.ToolTipText = "full name: "  + treeNode.Name + "\nsize: " + fn.Size + "\noffset: " + fn.Offset
				+ "\ncomment: " + fn.Comment;
		}
		//##Core Functionality##

		public void SetEventHandler(ITreeEventHandler eventHandler)
		{
			_eventHandler = eventHandler;
		}

		private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			FormatNode fn = (FormatNode)e.Node.Tag;
			// SetEventHandler must be called before the user can select anything.
			_eventHandler.SelectItem(fn);

			this.Focus();
		}

		// used to select item bsased on their offses
		// when selecting hexview, this function is used
		// by the event handler to focus on the tree item
		// tha relates to the selected hex
		public void SelectItemByOffset(int offset)
		{
			TreeNode tn = FindItemByOffset(treeView.Nodes[0], offset);
			if (tn != null)
			{
				treeView.SelectedNode = tn;
				_eventHandler.SelectItem((FormatNode)tn.Tag);
				this.Focus();
			}
		}

		private TreeNode FindItemByOffset(TreeNode inTreeNode, int offset)
		{
			Debug.Assert(inTreeNode != null);
			FormatNode fn = (FormatNode)inTreeNode.Tag;
			// A leaf holds the offset when it lies between its start and its end.
			if (offset < fn.Size + fn.Offset)
			{
				int cc = inTreeNode.GetNodeCount(false);
				if (cc > 0)
				{
					TreeNode tnResult = null;
					foreach (TreeNode tn in inTreeNode.Nodes)
					{
						tnResult = FindItemByOffset(tn, offset);
						if (tnResult != null)
							return tnResult;
					}
				}
				else
				{
					if (offset < fn.Offset)
					{
						return null;
					}
					return inTreeNode;
				}
			}
			return null;
		}

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StructureTree));
			this.treeView = new System.Windows.Forms.TreeView();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// treeView
			// 
			this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.treeView.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.treeView.HideSelection = false;
			this.treeView.ImageIndex = 0;
			this.treeView.ImageList = this.imageList;
			this.treeView.Location = new System.Drawing.Point(0, 0);
			this.treeView.Name = "treeView";
			this.treeView.SelectedImageIndex = 0;
			this.treeView.ShowNodeToolTips = true;
			this.treeView.Size = new System.Drawing.Size(314, 558);
			this.treeView.TabIndex = 0;
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "element.bmp");
			this.imageList.Images.SetKeyName(1, "element_r.bmp");
			this.imageList.Images.SetKeyName(2, "attribute.bmp");
			// 
			// StructureTree
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.treeView);
			this.Name = "StructureTree";
			this.Size = new System.Drawing.Size(314, 558);
			this.ResumeLayout(false);
		}
        #endregion
	}
	#endregion

	#region ITreeEventHandler
	public interface ITreeEventHandler
	{
		/// <summary>
		/// Raised with the field of the tree node that was selected.
		/// </summary>
		void SelectItem(FormatNode formatNode);

		/// <summary>
		/// Returns the bytes of the data at offset, for '#' (value) references.
		/// </summary>
		byte[] GetValue(int offset, int size);
	}
	#endregion

	#region FormatNode
	/// <summary>
	/// Values of one field as shown in a property grid, grouped by the Category attributes.
	/// </summary>
	[DefaultProperty("Item")]
	public class FormatNode
	{
		#region Member Variables
				
		private string _text;
		[Description("Name of the item")]
		[Category("Description")]
		public string Text
		{
			get{return _text;}
			set{_text = value;}
		}

		private string _path;
		[Description("Path of the item including all the parent items separated by slash(/)")]
		[Category("Description")]
		public string Path
		{
			get{return _path;}
			set{_path = value;}
		}

		private string _comment;
		[Description("Description of the item")]
		[Category("Description")]
		public string Comment
		{
			get{return _comment;}
			set{_comment = value;}
		}

		private int _size;
		[Description("Size of the item (bytes)")]
		[Category("Data")]
		public int Size
		{
			get{return _size;}
			set{_size = value;}
		}

		private int _offset;
		[Description("Offset of the item from the start address")]
		[Category("Data")]
		public int Offset
		{
			get{return _offset;}
			set{_offset = value;}
		}
		#endregion
        #region Constructors

        public FormatNode()
		{
		}
		#endregion

		
	}
	#endregion
}
