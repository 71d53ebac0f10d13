/*
 * Checks that MainForm fills its list and check boxes from items.txt and setting.txt on start, and
 * writes both files back when it closes.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PhidgetLauncher.Tests
{
	public class FileTests
	{
		[Fact]
		public void StartListsTagsAndCheckBoxesFromFiles()
		{
			// The second item leaves every program field empty. The settings fields False and True
			// set the message box off and the event box on.
			using (Ui ui = new Ui("1\tone\t/bin/a\tx&y\t/bin/b\tz\n2\ttwo\t\t\t\t\n", "#Setting\n100\tFalse\tTrue\n"))
			{
				Assert.Equal(2, ui.List.Items.Count);
				Assert.Equal("1", ui.List.Items[0].SubItems[0].Text);
				Assert.Equal("one", ui.List.Items[0].SubItems[1].Text);
				Assert.Equal("two", ui.List.Items[1].SubItems[1].Text);
				Assert.False(ui.Get<CheckBox>("checkBoxMessage").Checked);
				Assert.True(ui.Get<CheckBox>("checkBoxEvent").Checked);
			}
		}

		[Fact]
		public void ShortItemLineIsLoggedAndTheFormStillOpens()
		{
			// The second line has only three fields: the first row must still load, and an error
			// must be logged.
			using (Ui ui = new Ui("1\tone\t/bin/a\t\t\t\n2\ttwo\t/bin/b\n"))
			{
				Assert.True(ui.Form.Visible);
				Assert.Equal("one", ui.List.Items[0].SubItems[1].Text);
				Assert.Contains("Error: ", ui.Log);
			}
		}

		[Fact]
		public void ClosingSavesBothFilesForTheNextStart()
		{
			using (Ui ui = new Ui("7\tseven\t/bin/s\ta&b\t/bin/e\tc\n"))
			{
				ui.Get<CheckBox>("checkBoxMessage").Checked = false;
				ui.Get<CheckBox>("checkBoxEvent").Checked = true;
				// The items file is deleted before Dispose closes the form. Item 7 can only come
				// back, under null items, if closing writes the file again.
				File.Delete(Ui.ItemFile);
			}
			using (Ui ui = new Ui(null))
			{
				Item item = ui.Item("7");
				Assert.Equal("seven", item.name);
				Assert.Equal("/bin/s", item.programStart);
				Assert.Equal(new[] { "a", "b" }, item.optionsStart);
				Assert.Equal("/bin/e", item.programEnd);
				Assert.Equal(new[] { "c" }, item.optionsEnd);
				Assert.False(ui.Get<CheckBox>("checkBoxMessage").Checked);
				Assert.True(ui.Get<CheckBox>("checkBoxEvent").Checked);
			}
		}
	}
}
