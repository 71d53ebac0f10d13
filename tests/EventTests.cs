/*
 * Drives MainForm over the loopback server with small shell scripts as each tag's start and end
 * programs. It then checks, from each script's .out file and from /proc, which programs ran, with
 * what arguments, and whether they ended. Script writes the programs, Started waits for a given
 * run and splits its line, and Gone polls until a pid has ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PhidgetLauncher.Tests
{
	public class EventTests : IDisposable
	{
		/// <summary>
		/// A fresh Guid per instance gives each test its own folder, since xUnit builds a new
		/// instance for every test.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "launcher" + Guid.NewGuid().ToString("N"));

		public EventTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		/// <summary>A program that appends its pid and arguments to name.out, then waits unless it quits.</summary>
		string Script(string name, bool quits = false)
		{
			string path = Path.Combine(dir, name);
			// exec turns the shell into sleep, so the pid that $$ writes stays the running process
			// the launcher must kill. $* joins the arguments with spaces, so options a&b log as "a
			// b".
			File.WriteAllText(path, "#!/bin/sh\necho \"$$ $*\" >> " + path + ".out\n" + (quits ? "" : "exec sleep 60\n"));
			Process.Start("chmod", "+x " + path).WaitForExit();
			return path;
		}

		/// <summary>Waits for the count-th line of name.out and returns it as pid and arguments.</summary>
		string[] Started(string name, int count)
		{
			Assert.True(Ui.WaitFor(() => Lines(name) >= count), name + " started");
			// Splitting into at most 2 parts keeps every argument together: "1234 a b" gives
			// "1234" and "a b".
			return File.ReadAllLines(Path.Combine(dir, name + ".out"))[count - 1].Split(new[] { ' ' }, 2);
		}

		int Lines(string name)
		{
			string path = Path.Combine(dir, name + ".out");
			return File.Exists(path) ? File.ReadAllLines(path).Length : 0;
		}

		static bool Gone(string pid)
		{
			return Ui.WaitFor(() =>
			{
				try
				{
					// An exited but unreaped process shows state Z and counts as gone. A pid whose
					// /proc entry no longer exists throws IOException, which also counts as gone.
					return File.ReadAllText("/proc/" + pid + "/status").Contains("State:\tZ");
				}
				catch (IOException)
				{
					return true;
				}
			});
		}

		[Fact]
		public void PlacingAndRemovingATagStartsAndKillsItsPrograms()
		{
			string items = "5\tfive\t" + Script("start") + "\ta&b\t" + Script("end") + "\tc\n";
			using (Ui ui = new Ui(items, "#Setting\n100\tTrue\tTrue\n"))
			{
				ui.Connect();
				ui.Send("In,RFID,5", "5");
				string[] start = Started("start", 1);
				Assert.Equal("a b", start[1]);

				ui.Send("In,RFID,0", "No Card");
				Assert.True(Gone(start[0]), "start program killed");
				string[] end = Started("end", 1);
				Assert.Equal("c", end[1]);

				ui.Send("In,RFID,5", "5");
				Assert.True(Gone(end[0]), "end program killed");
				Started("start", 2);

				// With the event box unchecked, three tag changes must start nothing. Nothing can
				// be waited for, hence the fixed sleep before the line counts still read 2 and 1.
				ui.Get<CheckBox>("checkBoxEvent").Checked = false;
				ui.Send("In,RFID,0", "No Card");
				ui.Send("In,RFID,5", "5");
				ui.Send("In,RFID,0", "No Card");
				System.Threading.Thread.Sleep(500);
				Assert.Equal(2, Lines("start"));
				Assert.Equal(1, Lines("end"));
			}
		}

		[Fact]
		public void ProgramsThatExitedOrNeverStartedLeaveTheLauncherRunning()
		{
			// quick exits right after its echo, and tag 6 names a file that is never created.
			string items = "5\tfive\t" + Script("quick", true) + "\t\t\t\n6\tsix\t" + Path.Combine(dir, "missing") + "\t\t\t\n";
			using (Ui ui = new Ui(items, "#Setting\n100\tTrue\tTrue\n"))
			{
				ui.Connect();
				ui.Send("In,RFID,5", "5");
				Assert.True(Gone(Started("quick", 1)[0]), "quick program exited");
				ui.Send("In,RFID,0", "No Card");

				ui.Send("In,RFID,6", "6");
				Assert.True(Ui.WaitFor(() => ui.Log.Contains("Error: ")), "missing program logged");
				ui.Send("In,RFID,0", "No Card");

				// A second run of quick shows that the launcher survived both failures.
				ui.Send("In,RFID,5", "5");
				Started("quick", 2);
			}
		}
	}
}
