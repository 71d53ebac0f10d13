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
				timer.Dispose();
				act(form);
			};
			timer.Start();
		}

		static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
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
					shown = Find<TextBox>(form, "textBoxOptionStart").Text;
					// The file picker is cancelled; the tag's form must stay open for the edit.
					OnForm(f => !(f is ItemForm || f is MainForm), picker => picker.Close());
					Find<Button>(form, "buttonFileDialog1").PerformClick();
					OnForm(f => f == form, edited =>
					{
						Find<TextBox>(edited, "textBoxName").Text = "named";
						Find<TextBox>(edited, "textBoxProgramStart").Text = "/bin/start";
						Find<TextBox>(edited, "textBoxOptionStart").Text = "x&y";
						Find<TextBox>(edited, "textBoxProgramEnd").Text = "/bin/end";
						Find<TextBox>(edited, "textBoxOptionEnd").Text = "z";
						Find<Button>(edited, "buttonOK").PerformClick();
					});
				});
				Ui.Raise(ui.List, "OnDoubleClick", EventArgs.Empty);

				Assert.Equal("a&b", shown);
				Assert.Equal("named", item.name);
				Assert.Equal("/bin/start", item.programStart);
				Assert.Equal(new[] { "x", "y" }, item.optionsStart);
				Assert.Equal("/bin/end", item.programEnd);
				Assert.Equal(new[] { "z" }, item.optionsEnd);
				Assert.Equal("named", ui.List.Items[0].SubItems[1].Text);

				OnForm(f => f is ItemForm, form =>
				{
					Find<TextBox>(form, "textBoxName").Text = "dropped";
					Find<Button>(form, "buttonCancel").PerformClick();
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
			Assert.DoesNotContain("five", File.ReadAllText(Ui.ItemFile));
			Assert.Contains("six", File.ReadAllText(Ui.ItemFile));
		}
	}
}
