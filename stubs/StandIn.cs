// StandIn: a plain stand-in for the outside programs that ServerBrowse talks to, which are not
// here: the game's master server, its game servers, and the game itself. It runs on 127.0.0.1 only.
//	StandIn.exe servers [master port]	the master server (port 27950 unless given), listing one
//										game server a line of servers.txt, and those game servers
//	StandIn.exe install					writes the registry key that ServerBrowse reads to find the
//										game, pointing it at this program
//	StandIn.exe +connect address:port	the game as ServerBrowse starts it: prints the address and
//										appends it to connect.log in its working folder
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace StandIn
{
	public class StandIn
	{
		// The protocol's datagrams are bytes; this encoding maps each byte to one char and back
		static Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
		static string Header = "\xff\xff\xff\xff";

		static void Main(string[] args)
		{
			string Command = args.Length > 0 ? args[0] : "";
			if (Command == "servers")
			{
				int MasterPort = args.Length > 1 ? Int32.Parse(args[1]) : 27950;
				string MasterReply = Header + "getserversResponse";
				foreach (string Line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.txt")))
				{
					int Space = Line.IndexOf(' ');
					if (Space < 0)
					{
						continue;
					}
					// Each server: '\', its address bytes, then its port's two bytes, high first
					int Port = Int32.Parse(Line.Substring(0, Space));
					MasterReply += "\\\x7f\x00\x00\x01" + (char)(Port >> 8) + (char)(Port & 255);
					Answer(Port, "getinfo", Header + "infoResponse\n" + Line.Substring(Space + 1));
				}
				Answer(MasterPort, "getservers", MasterReply);
				Console.WriteLine("Master server on 127.0.0.1:" + MasterPort + ", game servers from servers.txt. Ctrl+C ends.");
				Thread.Sleep(Timeout.Infinite);
			}
			else if (Command == "install")
			{
				RegistryKey Game = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Id\\Quake III Arena");
				Game.SetValue("INSTALLPATH", AppDomain.CurrentDomain.BaseDirectory);
				Game.SetValue("INSTALLEXEPATH", typeof(StandIn).Assembly.Location);
				Game.Close();
				Console.WriteLine("Installed " + typeof(StandIn).Assembly.Location + " as the game.");
			}
			else if (Command == "+connect")
			{
				string Line = String.Join(" ", args);
				Console.WriteLine(Line);
				File.AppendAllText("connect.log", Line + Environment.NewLine);
			}
			else
			{
				Console.WriteLine("Usage: StandIn.exe servers [master port] | install | +connect address:port");
			}
		} // End of Main

		// Answers every datagram on 127.0.0.1:Port that starts with the header and Query with Reply
		static void Answer(int Port, string Query, string Reply)
		{
			UdpClient Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
			byte[] ReplyBytes = Latin1.GetBytes(Reply);
			Thread Listener = new Thread(delegate()
			{
				while (true)
				{
					try
					{
						IPEndPoint Sender = new IPEndPoint(IPAddress.Loopback, 0);
						byte[] Request = Socket.Receive(ref Sender);
						if (Latin1.GetString(Request).StartsWith(Header + Query, StringComparison.Ordinal))
						{
							Socket.Send(ReplyBytes, ReplyBytes.Length, Sender);
						}
					}
					catch (SocketException){}
				}
			});
			Listener.IsBackground = true;
			Listener.Start();
		} // End of Answer
	} // End of StandIn class
} // End of StandIn namespace
