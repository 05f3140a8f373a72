// The tests of ServerBrowse: each job driven through the form as Main makes it, its private
// handlers reached by reflection. Refreshes use the stand-in servers on 127.0.0.1 only.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using SB = ServerBrowse.ServerBrowse;

// ServerBrowse's state is static and a refresh binds local UDP port 27960
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerBrowseTests
{
	static string Here = AppDomain.CurrentDomain.BaseDirectory;

	static object Field(object Target, string Name)
	{
		return Target.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Target);
	}

	static void Call(object Target, string Name, object Argument)
	{
		Target.GetType().GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Target, new object[] { Target, Argument });
	}

	// Runs Step on the open forms that the code made, from a timer, while Action waits in a modal loop
	static void WithDialogs(Form Mine, Action<Form> Step, Action Action)
	{
		System.Windows.Forms.Timer Clicker = new System.Windows.Forms.Timer();
		Clicker.Interval = 300;
		Clicker.Tick += delegate
		{
			foreach (Form Open in Application.OpenForms.Cast<Form>().Where(f => f != Mine).ToList())
			{
				Step(Open);
			}
		};
		Clicker.Start();
		try
		{
			Action();
		}
		finally
		{
			Clicker.Stop();
		}
	}

	static bool WaitFor(Func<bool> Done, int Seconds)
	{
		DateTime End = DateTime.UtcNow.AddSeconds(Seconds);
		while (!Done() && DateTime.UtcNow < End)
		{
			Application.DoEvents();
			Thread.Sleep(50);
		}
		return Done();
	}

	// StandIn.exe, copied beside the tests, started as a user starts it
	static Process StartStandIn(string Arguments)
	{
		ProcessStartInfo Start = new ProcessStartInfo(Path.Combine(Here, "StandIn.exe"), Arguments);
		Start.UseShellExecute = false;
		Start.RedirectStandardOutput = true;
		return Process.Start(Start);
	}

	static string[] Column(ListView List, int Index)
	{
		return List.Items.Cast<ListViewItem>().Select(i => i.SubItems[Index].Text).ToArray();
	}

	[Fact]
	public void StartShowsColumnsReadyAndIcon()
	{
		using (SB Form = new SB())
		{
			ListView List = (ListView)Field(Form, "MainDisplay");
			Assert.Equal(new[] { "Hostname", "IP Address", "Port", "Protocol", "Game Type", "Game", "Map Name", "Current Clients", "Max Clients", "Punkbuster", "Pure Server", "Ping", "Max Ping", "" }, List.Columns.Cast<ColumnHeader>().Select(c => c.Text));
			Assert.Equal("Ready", Form.StatusLabel.Text);
			Assert.NotSame(new Form().Icon, Form.Icon);
		}
	}

	[Fact]
	public void SpaceCyclesListColour()
	{
		using (SB Form = new SB())
		{
			ListView List = (ListView)Field(Form, "MainDisplay");
			Assert.Equal("Firebrick", List.ForeColor.Name);
			foreach (string Colour in new[] { "LawnGreen", "Aqua", "Magenta", "WhiteSmoke", "Orange", "Firebrick" })
			{
				Call(Form, "MainDisplay_KeyDown", new KeyEventArgs(Keys.Space));
				Assert.Equal(Colour, List.ForeColor.Name);
			}
		}
	}

	[Fact]
	public void ExitEndsTheProgramDuringARefresh()
	{
		SB Form = new SB();
		Button Exit = (Button)Field(Form, "ExitButton");
		System.Windows.Forms.Timer Clicker = new System.Windows.Forms.Timer();
		Clicker.Interval = 300;
		// The first tick clicks Refresh, waiting on a master that never answers, then Exit; a
		// second one comes only if Exit left the form running
		int Ticks = 0;
		Clicker.Tick += delegate
		{
			if (++Ticks == 1)
			{
				((Button)Field(Form, "ServerList")).PerformClick();
				Exit.PerformClick();
			}
			else
			{
				Form.Close();
			}
		};
		using (UdpClient Silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 27952)))
		{
			SB.MasterServerIP = "127.0.0.1";
			SB.MasterServerPort = 27952;
			SB.MasterServerQueryThreadTimeout = 1;
			try
			{
				Clicker.Start();
				Application.Run(Form);
				Clicker.Stop();
				Assert.Equal(1, Ticks);
				// The refresh runs out with no window left: no message, and it ends
				Assert.True(WaitFor(() => !SB.RefreshOperationInProgress, 5));
				Assert.Empty(Application.OpenForms);
			}
			finally
			{
				SB.MasterServerQueryThreadTimeout = 5;
				// A message left open by the refresh thread is closed on it, so that the refresh ends
				foreach (Form Open in Application.OpenForms.Cast<Form>().ToList())
				{
					Open.Invoke(new MethodInvoker(Open.Close));
				}
			}
		}
	}

	[Fact]
	public void ColumnClickSortsAscendingThenDescending()
	{
		using (SB Form = new SB())
		{
			ListView List = (ListView)Field(Form, "MainDisplay");
			Form.Show();
			List.Items.Add(new ListViewItem(new[] { "Beta", "127.0.0.1", "16" }));
			List.Items.Add(new ListViewItem(new[] { "alpha", "127.0.0.1", "3" }));
			List.Items.Add(new ListViewItem(new[] { "Gamma", "127.0.0.1", "27961" }));
			// Before any click, rows stay in the order they arrived
			Assert.Equal(new[] { "16", "3", "27961" }, Column(List, 2));

			Call(Form, "MainDisplay_ColumnClick", new ColumnClickEventArgs(2));
			Assert.Equal(new[] { "3", "16", "27961" }, Column(List, 2));
			Call(Form, "MainDisplay_ColumnClick", new ColumnClickEventArgs(2));
			Assert.Equal(new[] { "27961", "16", "3" }, Column(List, 2));
			Call(Form, "MainDisplay_ColumnClick", new ColumnClickEventArgs(0));
			Assert.Equal(new[] { "alpha", "Beta", "Gamma" }, Column(List, 0));
		}
	}

	[Fact]
	public void AdvancedAppliesSettingsAndRefusesAnEmptyField()
	{
		string IP = SB.MasterServerIP;
		int Port = SB.MasterServerPort;
		try
		{
			using (SB Form = new SB())
			{
				// An empty field and OK: the error message (closed here), the dialog stays open
				int Errors = 0;
				bool Clicked = false;
				bool StayedOpen = false;
				WithDialogs(Form, delegate(Form Open)
				{
					if (Open.Name == "Advanced" && !Clicked)
					{
						Clicked = true;
						((TextBox)Field(Open, "MaxThreadsBox")).Text = "";
						((TextBox)Field(Open, "MasterServerPortBox")).Text = "1234";
						// Clicked after this tick, as the timer doesn't tick again inside its own handler
						Open.BeginInvoke(new MethodInvoker(((Button)Field(Open, "OKButton")).PerformClick));
					}
					else if (Open.Name == "Advanced" && Errors > 0)
					{
						StayedOpen = true;
						Open.Close();
					}
					else if (Open.Name != "Advanced" && Open.Visible)
					{
						Errors++;
						Open.Close();
					}
				}, delegate { Call(Form, "Sh_Advanced_Click", EventArgs.Empty); });
				Assert.Equal(1, Errors);
				Assert.True(StayedOpen);
				Assert.Equal(Port, SB.MasterServerPort);
				Assert.Equal(15, SB.ServerEnumMaxThreads);

				// New values and OK: all seven applied, and the status label tells
				string Shown = null;
				WithDialogs(Form, delegate(Form Open)
				{
					Shown = ((TextBox)Field(Open, "MasterServerIPBox")).Text;
					((TextBox)Field(Open, "MasterServerIPBox")).Text = "127.0.0.1";
					((TextBox)Field(Open, "MasterServerPortBox")).Text = "27951";
					((TextBox)Field(Open, "MasterTimeoutBox")).Text = "3";
					((TextBox)Field(Open, "ServerTimeoutBox")).Text = "4";
					((TextBox)Field(Open, "MaxThreadsBox")).Text = "6";
					((TextBox)Field(Open, "DisplayIntervalBox")).Text = "200";
					((CheckBox)Field(Open, "ExitOnLaunchBox")).Checked = true;
					((Button)Field(Open, "OKButton")).PerformClick();
				}, delegate { Call(Form, "Sh_Advanced_Click", EventArgs.Empty); });
				Assert.Equal(IP, Shown);
				Assert.Equal(new object[] { "127.0.0.1", 27951, 3, 4, 6, 200, true }, new object[] { SB.MasterServerIP, SB.MasterServerPort, SB.MasterServerQueryThreadTimeout, SB.ServerEnumQueryThreadTimeout, SB.ServerEnumMaxThreads, SB.DisplayUpdateInterval, SB.ExitOnGameLaunch });
				Assert.Contains("127.0.0.1:27951", Form.StatusLabel.Text);
			}
		}
		finally
		{
			SB.MasterServerIP = IP;
			SB.MasterServerPort = Port;
			SB.MasterServerQueryThreadTimeout = 5;
			SB.ServerEnumQueryThreadTimeout = 10;
			SB.ServerEnumMaxThreads = 15;
			SB.DisplayUpdateInterval = 500;
			SB.ExitOnGameLaunch = false;
		}
	}

	[Fact]
	public void InfoShowsTheStatus()
	{
		using (SB Form = new SB())
		{
			Form.StatusLabel.Text = "Retrieving individual server details...";
			string Shown = null;
			WithDialogs(Form, delegate(Form Open)
			{
				Shown = String.Join("\n", Open.Controls.Cast<Control>().Select(c => c.Text));
				Open.Close();
			}, delegate { Call(Form, "Sh_Info_Click", EventArgs.Empty); });
			Assert.Contains("Status: Retrieving individual server details...", Shown);
		}
	}

	[Fact]
	public void RefreshListsTheStandInServers()
	{
		Process Servers = StartStandIn("servers 27951");
		try
		{
			Servers.StandardOutput.ReadLine();
			SB.MasterServerIP = "127.0.0.1";
			SB.MasterServerPort = 27951;
			using (SB Form = new SB())
			{
				ListView List = (ListView)Field(Form, "MainDisplay");
				Form.Show();
				// The status and the list may change only on the form's own thread
				int OffThread = 0;
				Form.StatusLabel.TextChanged += delegate { OffThread += Form.InvokeRequired ? 1 : 0; };
				List.Invalidated += delegate { OffThread += Form.InvokeRequired ? 1 : 0; };
				Button Refresh = (Button)Field(Form, "ServerList");
				Refresh.PerformClick();
				// A second click during the refresh: the message, closed here
				int Errors = 0;
				WithDialogs(Form, delegate(Form Open)
				{
					Errors += Open.Text == "ServerBrowse" && Open.Visible ? 1 : 0;
					Open.Close();
				}, Refresh.PerformClick);
				Assert.Equal(1, Errors);
				Assert.True(WaitFor(() => !SB.RefreshOperationInProgress && List.Items.Count == 3, 20));
				Assert.Equal("Ready", Form.StatusLabel.Text);
				Assert.Equal(0, OffThread);

				ListViewItem[] Rows = List.Items.Cast<ListViewItem>().OrderBy(i => i.SubItems[2].Text).ToArray();
				Assert.Equal(new[] { "Red Arena", "duel corner", "Blue Team" }, Rows.Select(i => i.Text));
				string[] Cells = Rows[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text).ToArray();
				Assert.Matches(@"^\d\d\.\d\d$", Cells[11]);
				Cells[11] = "ping";
				Assert.Equal(new[] { "duel corner", "127.0.0.1", "27962", "68", "1", "osp", "tourney2", "1", "2", "1", "0", "ping", "150", "" }, Cells);
			}
		}
		finally
		{
			Servers.Kill();
		}
	}

	[Fact]
	public void StopEndsARefreshWaitingOnTheMaster()
	{
		// A master that never answers
		using (UdpClient Silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 27952)))
		using (SB Form = new SB())
		{
			SB.MasterServerIP = "127.0.0.1";
			SB.MasterServerPort = 27952;
			Form.Show();
			((Button)Field(Form, "ServerList")).PerformClick();
			Assert.True(WaitFor(() => Form.StatusLabel.Text.StartsWith("Retrieving server list"), 5));
			((Button)Field(Form, "Stop")).PerformClick();
			// Well before the master's timeout, and so before its message
			Assert.True(WaitFor(() => !SB.RefreshOperationInProgress, 3));
			Assert.Equal("Ready", Form.StatusLabel.Text);
			Assert.Equal(1, Application.OpenForms.Count);
		}
	}

	[Fact]
	public void MasterReplyInSeveralDatagramsOrWithAnotherHeader()
	{
		Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
		byte[] Header = Latin1.GetBytes("\xff\xff\xff\xffgetserversResponse");
		// 120 servers in a datagram over 808 bytes, then one more in a short one: parsed only, never asked
		byte[] Long = Header.Concat(Enumerable.Range(0, 120).SelectMany(i => new byte[] { 92, 10, 0, 0, (byte)i, 105, (byte)(120 + i) })).ToArray();
		byte[] Short = Header.Concat(new byte[] { 92, 10, 0, 0, 200, 106, 64 }).ToArray();
		byte[] Other = Latin1.GetBytes("\xff\xff\xff\xffinfoResponse\n\\hostname\\x\\");
		using (UdpClient Master = new UdpClient(new IPEndPoint(IPAddress.Loopback, 27953)))
		using (SB Form = new SB())
		{
			SB.MasterServerIP = "127.0.0.1";
			SB.MasterServerPort = 27953;
			new Thread(delegate()
			{
				IPEndPoint Browser = null;
				Master.Receive(ref Browser);
				Master.Send(Long, Long.Length, Browser);
				Master.Send(Short, Short.Length, Browser);
				Master.Receive(ref Browser);
				Master.Send(Other, Other.Length, Browser);
			}).Start();

			SB.MasterServerResponse.Clear();
			SB.MasterServerQuerySuccess = false;
			Form.MasterServerQuery();
			Assert.True(SB.MasterServerQuerySuccess);
			Assert.Equal(121, SB.MasterServerResponse.Count);
			SB.ServerItem First = (SB.ServerItem)SB.MasterServerResponse[0];
			SB.ServerItem Last = (SB.ServerItem)SB.MasterServerResponse[120];
			Assert.Equal("10.0.0.0:27000 10.0.0.200:27200", First.IPAddress + ":" + First.Port + " " + Last.IPAddress + ":" + Last.Port);

			SB.MasterServerResponse.Clear();
			SB.MasterServerQuerySuccess = false;
			Form.MasterServerQuery();
			Assert.False(SB.MasterServerQuerySuccess);
			Assert.Empty(SB.MasterServerResponse);
		}
	}

	[Fact]
	public void EnterJoinsTheFocusedServerOrTellsTheGameIsMissing()
	{
		// A registry folder of the tests' own, empty: no game installed
		string Registry = Path.Combine(Here, "registry");
		if (Directory.Exists(Registry))
		{
			Directory.Delete(Registry, true);
		}
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
		string Log = Path.Combine(Here, "connect.log");
		File.Delete(Log);
		using (SB Form = new SB())
		{
			ListView List = (ListView)Field(Form, "MainDisplay");
			Form.Show();
			List.Items.Add(new ListViewItem(new[] { "Red Arena", "127.0.0.1", "27961" }));
			List.Items[0].Focused = true;

			// The message, closed here, and nothing started
			int Errors = 0;
			WithDialogs(Form, delegate(Form Open)
			{
				if (Open.Visible)
				{
					Errors++;
					Open.Close();
				}
			}, delegate { Call(Form, "MainDisplay_KeyDown", new KeyEventArgs(Keys.Enter)); });
			Assert.Equal(1, Errors);

			// The stand-in game installed: Enter starts it with the row's address
			StartStandIn("install").WaitForExit();
			Call(Form, "MainDisplay_KeyDown", new KeyEventArgs(Keys.Enter));
			Assert.True(WaitFor(() => File.Exists(Log) && File.ReadAllText(Log) != "", 10));
			Assert.Equal("+connect 127.0.0.1:27961", File.ReadAllText(Log).Trim());
		}
	}
}
