using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhidgetLauncher.Tests
{
	/// <summary>
	/// Runs MainForm as Main creates it, with its files beside the program and a TcpListener on
	/// 127.0.0.1 as the PhidgetServer; pumps the form's messages while it waits.
	/// </summary>
	public class Ui : IDisposable
	{
		public static readonly string ItemFile = Application.StartupPath + "\\" + "items.txt";
		public static readonly string SettingFile = Application.StartupPath + "\\" + "setting.txt";

		public MainForm Form;
		TcpListener listener;
		StreamWriter server;

		/// <summary>Writes the files first; null items keeps both files as they are.</summary>
		public Ui(string items, string settings = null)
		{
			if (items != null)
			{
				File.WriteAllText(ItemFile, items);
				if (settings == null) File.Delete(SettingFile);
				else File.WriteAllText(SettingFile, settings);
			}
			Form = new MainForm();
			Form.Show();
			Application.DoEvents();
		}

		public T Get<T>(string name) where T : Control
		{
			return Find<T>(Form, name);
		}

		public static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		public ListView List { get { return Get<ListView>("listViewId"); } }
		public string Log { get { return Get<TextBox>("textBoxMessage").Text; } }
		public string TagId { get { return Get<TextBox>("textBoxId").Text; } }

		public Item Item(string id)
		{
			return (Item)((System.Collections.Hashtable)Field(Form, "itemHolder"))[id];
		}

		public static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>Raises a protected Control event method, as a user's input does.</summary>
		public static void Raise(Control c, string method, EventArgs e)
		{
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
		}

		public static bool WaitFor(Func<bool> done, int ms = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				if (watch.ElapsedMilliseconds > ms) return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		public void Click(string button)
		{
			Get<Button>(button).PerformClick();
			Application.DoEvents();
		}

		public void Connect()
		{
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Get<NumericUpDown>("numericUpDownPort").Value = ((IPEndPoint)listener.LocalEndpoint).Port;
			Click("buttonConnect");
			server = new StreamWriter(listener.AcceptTcpClient().GetStream());
			server.AutoFlush = true;
		}

		/// <summary>Sends one line and waits until the tag box shows what it should.</summary>
		public void Send(string line, string shown)
		{
			server.WriteLine(line);
			Assert.True(WaitFor(() => TagId == shown), line + " shows " + TagId);
		}

		public void Dispose()
		{
			Form.Close();
			Application.DoEvents();
			if (server != null) server.Dispose();
			if (listener != null) listener.Stop();
		}
	}
}
