/*
 * Runs the viewer on sample files from the test's base directory and checks the path from a
 * reported byte offset through the tree to the property grid.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using StructureTree;
using Viewer;
using Xunit;

namespace Tests
{
	public class ViewerTests
	{
		[Fact]
		public void RightClickedOffsetPicksItsFieldForTheGrid()
		{
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
			using (MainForm form = new MainForm(Path.Combine(sample, "sample.bin"), Path.Combine(sample, "sample.xml")))
			{
				// Show runs OnLoad, which reads the data and loads the format.
				form.Show();
				((HexControl.IHexControlEventHandler)form).ClickedOffset(10);
				PropertyGrid grid = form.Controls.OfType<PropertyGrid>().Single();
				Assert.Equal("records\\record(0)\\name", ((FormatNode)grid.SelectedObject).Path);
			}
		}
	}
}
