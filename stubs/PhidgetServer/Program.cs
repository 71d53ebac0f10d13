// Stand-in for the PhidgetServer, the server that reads the Phidget RFID reader (a device).
// It listens on 127.0.0.1 at the port on its command line (default 4321) and, for each line
// typed on its standard input, sends every connected client one ASCII line: a tag id typed
// alone goes out as "In,RFID,<id>" (a tag placed on the reader), an empty line as "In,RFID,0"
// (no tag).
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PhidgetServer
{
	public class Program
	{
		static ArrayList clients = new ArrayList();

		static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 4321;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:{0}; type a tag id, or an empty line for no tag.", port);

			Thread acceptThread = new Thread(delegate()
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					lock (clients) clients.Add(client);
					Console.WriteLine("Client connected.");
				}
			});
			acceptThread.IsBackground = true;
			acceptThread.Start();

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string id = line.Trim();
				byte[] data = Encoding.ASCII.GetBytes("In,RFID," + (id == "" ? "0" : id) + "\r\n");
				lock (clients)
				{
					foreach (TcpClient client in clients.ToArray())
					{
						try
						{
							client.GetStream().Write(data, 0, data.Length);
						}
						catch (Exception)
						{
							client.Close();
							clients.Remove(client);
							Console.WriteLine("Client disconnected.");
						}
					}
				}
			}
			listener.Stop();
		}
	}
}
