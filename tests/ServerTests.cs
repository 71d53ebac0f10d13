/*
 * Tests MainForm's link to a TcpListener standing in for the server. The checks cover the connect
 * and disconnect buttons and status bar, errors on failed connects, and how received tag lines set
 * the tag box, the register button and row colours. They also cover when received lines reach the
 * log. Ui.Send waits until the tag box shows the expected text, so each assert follows the form's
 * handling of that line.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PhidgetLauncher.Tests
{
	public class ServerTests
	{
		[Fact]
		public void ConnectAndDisconnectSwapTheButtons()
		{
			using (Ui ui = new Ui(""))
			{
				ui.Connect();
				Assert.Contains("PhidgetServerに接続しました", ui.Get<StatusBar>("statusBar").Text);
				Assert.False(ui.Get<Button>("buttonConnect").Enabled);
				Assert.True(ui.Get<Button>("buttonDisconnect").Enabled);

				ui.Click("buttonDisconnect");
				Assert.Equal("PhidgetServerから切断しました", ui.Get<StatusBar>("statusBar").Text);
				Assert.True(ui.Get<Button>("buttonConnect").Enabled);
				Assert.False(ui.Get<Button>("buttonDisconnect").Enabled);
			}
		}

		[Fact]
		public void ConnectToABadAddressOrWithNothingListeningLogsAnError()
		{
			// Port 0 makes the OS pick a free port; stopping the listener leaves a port with
			// nothing expected to answer.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int port = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			using (Ui ui = new Ui(""))
			{
				ui.Get<TextBox>("textBoxIp").Text = "localhost";
				ui.Click("buttonConnect");
				Assert.Contains("Error: ", ui.Log);
				// A failed connect must leave Connect enabled for another try.
				Assert.True(ui.Get<Button>("buttonConnect").Enabled);

				ui.Get<TextBox>("textBoxIp").Text = "127.0.0.1";
				ui.Get<NumericUpDown>("numericUpDownPort").Value = port;
				ui.Click("buttonConnect");
				Assert.Contains("Error: ", ui.Log);
				Assert.True(ui.Get<Button>("buttonConnect").Enabled);
				Assert.False(ui.Get<Button>("buttonDisconnect").Enabled);
			}
		}

		[Fact]
		public void TagsShowTheirIdAndColourTheirRow()
		{
			using (Ui ui = new Ui("5\tfive\t\t\t\t\n"))
			{
				ui.Connect();
				ui.Send("In,RFID,9", "9");
				// Tag 9 is not in the list, so Register is enabled; for listed tag 5 it stays
				// disabled and its row turns red.
				Assert.True(ui.Get<Button>("buttonRegister").Enabled);
				ui.Send("In,RFID,0", "No Card");
				Assert.False(ui.Get<Button>("buttonRegister").Enabled);
				ui.Send("In,RFID,9", "9");
				// The test expects a line other than In,RFID to leave the tag box showing "No
				// Card".
				ui.Send("Out,Status,1", "No Card");

				ui.Send("In,RFID,5", "5");
				Assert.False(ui.Get<Button>("buttonRegister").Enabled);
				Assert.Equal(Color.Red, ui.List.Items[0].ForeColor);
				ui.Send("In,RFID,0", "No Card");
				Assert.Equal(Color.Black, ui.List.Items[0].ForeColor);
			}
		}

		[Fact]
		public void RegisterAddsTheTagOnceOnly()
		{
			using (Ui ui = new Ui(""))
			{
				ui.Connect();
				ui.Send("In,RFID,42", "42");
				ui.Click("buttonRegister");
				Assert.Equal("42", ui.List.Items[0].SubItems[0].Text);
				Assert.NotNull(ui.Item("42"));

				ui.Click("buttonRegister");
				Assert.Single(ui.List.Items);
				// The test expects the duplicate error at the very start of the log text.
				Assert.StartsWith("Error: IDは既に登録済みです．", ui.Log);
			}
		}

		[Fact]
		public void LogShowsReceivedLinesOnlyWhenMessagesAreChecked()
		{
			using (Ui ui = new Ui(""))
			{
				ui.Get<TabControl>("tabControl").SelectedIndex = 1;
				Thread formThread = Thread.CurrentThread;
				bool fromOtherThread = false;
				// The form was created on this thread, so any change to the log or the register
				// button made directly from a receiving thread sets the flag.
				EventHandler changed = delegate { fromOtherThread |= Thread.CurrentThread != formThread; };
				ui.Get<TextBox>("textBoxMessage").TextChanged += changed;
				ui.Get<Button>("buttonRegister").EnabledChanged += changed;
				ui.Connect();
				ui.Send("In,RFID,11", "11");
				Assert.Contains("In,RFID,11", ui.Log);

				// With messages unchecked, the tag box must still update while the line stays out
				// of the log.
				ui.Get<CheckBox>("checkBoxMessage").Checked = false;
				ui.Send("In,RFID,12", "12");
				Assert.DoesNotContain("In,RFID,12", ui.Log);
				Assert.False(fromOtherThread, "the log and the register button change on the form's thread only");
			}
		}
	}
}
