/*
 * Exercises the tag edit dialog and row deletion through the list. The dialog and the file picker
 * are modal and block the test's own calls. OnForm therefore queues each step on a WinForms Timer,
 * whose ticks still run inside the modal loop. Nested OnForm calls chain the steps one dialog at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PhidgetLauncher.Tests
{
	public class ItemTests
	{
		/// <summary>Runs act, from the modal loop, on the first open form that which picks once it shows.</summary>
		static void OnForm(Func<Form, bool> which, Action<Form> act)
		{
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
				if (form == null) return;
				// The timer is disposed before act runs, so act fires once, even when act opens
				// another modal loop that keeps pumping ticks.
				timer.Dispose();
				act(form);
			};
			timer.Start();
		}

		static bool Listed(Control c)
		{
			ListView list = c as ListView;
			// && binds tighter than ||, so a form matches if it is a ListView with rows or if any
			// nested child does.
			return list != null && list.Items.Count > 0 || c.Controls.Cast<Control>().Any(Listed);
		}

		[Fact]
		public void EditStoresTheFieldsOnOkOnly()
		{
			using (Ui ui = new Ui("5\tfive\t/bin/s\ta&b\t/bin/e\tc\n"))
			{
				Item item = ui.Item("5");
				string shown = null;
				ui.List.Items[0].Selected = true;
				OnForm(f => f is ItemForm, form =>
				{
					shown = Ui.Find<TextBox>(form, "textBoxOptionStart").Text;
					// The file picker is cancelled once it lists its folder, as Mono's listing thread
					// ends the program if the picker closes first; the tag's form must stay open.
					OnForm(f => !(f is ItemForm || f is MainForm) && Listed(f), picker => picker.Close());
					Ui.Find<Button>(form, "buttonFileDialog1").PerformClick();
					// This is queued only after PerformClick returns, that is, after the modal
					// picker has closed.
					OnForm(f => f == form, edited =>
					{
						Ui.Find<TextBox>(edited, "textBoxName").Text = "named";
						Ui.Find<TextBox>(edited, "textBoxProgramStart").Text = "/bin/start";
						Ui.Find<TextBox>(edited, "textBoxOptionStart").Text = "x&y";
						Ui.Find<TextBox>(edited, "textBoxProgramEnd").Text = "/bin/end";
						Ui.Find<TextBox>(edited, "textBoxOptionEnd").Text = "z";
						Ui.Find<Button>(edited, "buttonOK").PerformClick();
					});
				});
				// With the row selected, a double click opens the ItemForm modally. The test
				// continues once OK or Cancel closes it.
				Ui.Raise(ui.List, "OnDoubleClick", EventArgs.Empty);

				// The form shows the options joined with &, and on OK "x&y" splits back into two
				// strings.
				Assert.Equal("a&b", shown);
				Assert.Equal("named", item.name);
				Assert.Equal("/bin/start", item.programStart);
				Assert.Equal(new[] { "x", "y" }, item.optionsStart);
				Assert.Equal("/bin/end", item.programEnd);
				Assert.Equal(new[] { "z" }, item.optionsEnd);
				Assert.Equal("named", ui.List.Items[0].SubItems[1].Text);

				OnForm(f => f is ItemForm, form =>
				{
					Ui.Find<TextBox>(form, "textBoxName").Text = "dropped";
					// Cancel must leave both the item and the row untouched.
					Ui.Find<Button>(form, "buttonCancel").PerformClick();
				});
				Ui.Raise(ui.List, "OnDoubleClick", EventArgs.Empty);
				Assert.Equal("named", item.name);
				Assert.Equal("named", ui.List.Items[0].SubItems[1].Text);
			}
		}

		[Fact]
		public void DeleteRemovesTheRowAndTheTag()
		{
			using (Ui ui = new Ui("5\tfive\t\t\t\t\n6\tsix\t\t\t\t\n"))
			{
				ui.List.Items[0].Selected = true;
				Ui.Raise(ui.List, "OnKeyDown", new KeyEventArgs(Keys.Delete));
				Assert.Single(ui.List.Items);
				Assert.Equal("6", ui.List.Items[0].SubItems[0].Text);
			}
			// These are read after Dispose, so they check that the deletion reached the items file
			// on close.
			Assert.DoesNotContain("five", File.ReadAllText(Ui.ItemFile));
			Assert.Contains("six", File.ReadAllText(Ui.ItemFile));
		}
	}
}
