/*
 * Fetches a list of game servers over UDP from a master server, asks each listed server for its
 * details, and shows the replies in a sortable list view. Clicking Refresh starts two background
 * threads. RefreshServerList runs MasterServerQuery on a third thread and polls it once a second,
 * then starts one ServerEnumTemplate thread per server, keeping at most ServerEnumMaxThreads
 * running at once. DisplayThreadFunction copies new entries from ServerResponse into the list
 * every DisplayUpdateInterval milliseconds. All threads share static flags, lists and per-thread
 * arrays indexed by each enumeration thread's ID, and any work on controls is passed to the form's
 * thread through RunOnFormThread.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

//===============================================================================
//							SERVER BROWSE CLASS
//===============================================================================


namespace ServerBrowse
{
    public class ServerBrowse : System.Windows.Forms.Form
    {
		// Set default variables that can either be modified in Advanced Options, or in the code

		public static int MasterServerQueryThreadTimeout = 5;
		/// <summary>
		/// In seconds, converted to ticks by the watchdog in RefreshServerList; a thread older than
		/// this has its socket closed.
		/// </summary>
		public static int ServerEnumQueryThreadTimeout = 10;
		/// <summary>
		/// Compared with ServerEnumThreadsRunning before each new enumeration thread is started.
		/// </summary>
		public static int ServerEnumMaxThreads = 15;
		/// <summary>
		/// Milliseconds slept by DisplayThreadFunction between passes over ServerResponse.
		/// </summary>
		public static int DisplayUpdateInterval = 500;
		public static bool ExitOnGameLaunch = false;
		/// <summary>
		/// Passed through IPAddressToLong at each master query, so it must be a dotted IPv4 string
		/// or the query thread stops on a FormatException.
		/// </summary>
		public static string MasterServerIP = "192.246.40.56";
		public static int MasterServerPort = 27950;
		

        private System.Windows.Forms.ListView MainDisplay;
		public System.Windows.Forms.ColumnHeader columnheader;
		public System.Windows.Forms.Label StatusLabel;
		/// <summary>
		/// Set by ServerList_Click and cleared by RefreshServerList on each of its exits;
		/// DisplayThreadFunction loops while it is set, so clearing it also ends the display
		/// thread.
		/// </summary>
		public static bool RefreshOperationInProgress = false;
		/// <summary>
		/// Cleared by Stop, or by launching the game with ExitOnGameLaunch set; RefreshServerList
		/// checks it between steps and stops starting new enumeration threads.
		/// </summary>
		public static bool ContinueEnum = false;
		/// <summary>
		/// Set for the length of each display pass; column clicks are ignored while it is set.
		/// </summary>
		public static bool DisplayRefreshInProgress = false;
		/// <summary>
		/// A synchronized wrapper, because many enumeration threads add to it while the display
		/// thread reads it by index.
		/// </summary>
		public static ArrayList ServerResponse = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Filled only by the master query thread and read by RefreshServerList after
		/// MasterServerQuerySuccess is set.
		/// </summary>
		public static ArrayList MasterServerResponse = new ArrayList();
		public static ArrayList ServerEnumThreads = new ArrayList();
		public static UdpClient MasterQueryThreadConnectionObject = new UdpClient();
		/// <summary>
		/// These three arrays are indexed by ThreadID, which is the server's position in
		/// MasterServerResponse; the launch loop stops at their length, so at most 10000 servers
		/// are queried.
		/// </summary>
		public static UdpClient[] ServerEnumConnectionObjects = new UdpClient[10000];
		public static DateTime[] ServerEnumThreadStartTimes = new DateTime[10000];
		public static bool[] ThreadToldToDie = new bool[10000];
		public static bool MasterServerQuerySuccess = false;
		/// <summary>
		/// Changed only through Interlocked by the enumeration threads, and reset to zero at the
		/// start of each refresh.
		/// </summary>
		public static int ServerEnumThreadsRunning = 0;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.Button Sh_Advanced;
        private System.Windows.Forms.Button Sh_Info;
		private System.Windows.Forms.Button Stop;
		public System.Windows.Forms.ListViewItem listviewitem; 
		private System.Windows.Forms.Button ServerList;
		private ListViewColumnSorter lvwColumnSorter;


		//===============================================================================
		//									Class It's Self
		//===============================================================================


		public static uint IPAddressToLong(string IPAddr)
		{
			IPAddress a = IPAddress.Parse(IPAddr);
			byte[] byteIP = a.GetAddressBytes();
			uint ip = (uint) byteIP[3] << 24;
			ip += (uint) byteIP[2] << 16;
			ip += (uint) byteIP[1] << 8;
			ip += (uint) byteIP[0]; 
			return ip;
		}

        private System.ComponentModel.Container components = null;

        public ServerBrowse()
        {
            InitializeComponent();

			// Create an instance of a ListView column sorter and assign it 
			// to the ListView control.
			lvwColumnSorter = new ListViewColumnSorter();
			// The sorter is attached once here; clicks on column headers only change its column
			// and order, then call Sort.
			this.MainDisplay.ListViewItemSorter = lvwColumnSorter;

			// Set ListView properties
			this.MainDisplay.View = View.Details;

			// Setup the columns first so we'll have enough space to 
			// find out how big the headers are.
			columnheader = new ColumnHeader();
			columnheader.Text = "Hostname";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "IP Address";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Port";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Protocol";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Game Type";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Game";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Map Name";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Current Clients";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Max Clients";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Punkbuster";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Pure Server";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Ping";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			columnheader.Text = "Max Ping";
			this.MainDisplay.Columns.Add(columnheader);
			columnheader = new ColumnHeader();
			// A blank final column; each row adds an empty subitem for it.
			columnheader.Text = "";
			this.MainDisplay.Columns.Add(columnheader);

			// Resize to fit the size of the contents and headers
			foreach (ColumnHeader ch in this.MainDisplay.Columns)
			{
            // In a ListView, a width of -2 sizes a column to its header text, and on the last
            // column it fills the remaining width.
            ch.Width = -2;				
			}
		}
        
		protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
                
        /// <summary>
        /// Builds and places the controls. ExitButton is also the form's CancelButton, so pressing
        /// Escape acts like clicking Exit.
        /// </summary>
        private void InitializeComponent()
        {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServerBrowse));
			this.ServerList = new System.Windows.Forms.Button();
			this.MainDisplay = new System.Windows.Forms.ListView();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.ExitButton = new System.Windows.Forms.Button();
			this.Sh_Advanced = new System.Windows.Forms.Button();
			this.Sh_Info = new System.Windows.Forms.Button();
			this.Stop = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// ServerList
			// 
			this.ServerList.Location = new System.Drawing.Point(512, 568);
			this.ServerList.Name = "ServerList";
			this.ServerList.Size = new System.Drawing.Size(224, 23);
			this.ServerList.TabIndex = 0;
			this.ServerList.Text = "Refresh Server List";
			this.ServerList.Click += new System.EventHandler(this.ServerList_Click);
			// 
			// MainDisplay
			// 
			this.MainDisplay.BackColor = System.Drawing.Color.Black;
			this.MainDisplay.ForeColor = System.Drawing.Color.Firebrick;
			this.MainDisplay.FullRowSelect = true;
			this.MainDisplay.Location = new System.Drawing.Point(16, 24);
			this.MainDisplay.MultiSelect = false;
			this.MainDisplay.Name = "MainDisplay";
			this.MainDisplay.Size = new System.Drawing.Size(1208, 528);
			this.MainDisplay.TabIndex = 5;
			this.MainDisplay.View = System.Windows.Forms.View.Details;
			this.MainDisplay.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainDisplay_KeyDown);
			this.MainDisplay.DoubleClick += new System.EventHandler(this.MainDisplay_DoubleClick);
			this.MainDisplay.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.MainDisplay_ColumnClick);
			// 
			// StatusLabel
			// 
			this.StatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.StatusLabel.ForeColor = System.Drawing.Color.WhiteSmoke;
			this.StatusLabel.Location = new System.Drawing.Point(32, 568);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(456, 24);
			this.StatusLabel.TabIndex = 6;
			this.StatusLabel.Text = "Ready";
			this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ExitButton
			// 
			this.ExitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.ExitButton.Location = new System.Drawing.Point(1136, 568);
			this.ExitButton.Name = "ExitButton";
			this.ExitButton.TabIndex = 4;
			this.ExitButton.Text = "Exit";
			this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
			// 
			// Sh_Advanced
			// 
			this.Sh_Advanced.Location = new System.Drawing.Point(960, 568);
			this.Sh_Advanced.Name = "Sh_Advanced";
			this.Sh_Advanced.TabIndex = 2;
			this.Sh_Advanced.Text = "Advanced";
			this.Sh_Advanced.Click += new System.EventHandler(this.Sh_Advanced_Click);
			// 
			// Sh_Info
			// 
			this.Sh_Info.Location = new System.Drawing.Point(1048, 568);
			this.Sh_Info.Name = "Sh_Info";
			this.Sh_Info.TabIndex = 3;
			this.Sh_Info.Text = "Info";
			this.Sh_Info.Click += new System.EventHandler(this.Sh_Info_Click);
			// 
			// Stop
			// 
			this.Stop.Location = new System.Drawing.Point(872, 568);
			this.Stop.Name = "Stop";
			this.Stop.TabIndex = 1;
			this.Stop.Text = "Stop";
			this.Stop.Click += new System.EventHandler(this.Stop_Click);
			// 
			// ServerBrowse
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.CancelButton = this.ExitButton;
			this.ClientSize = new System.Drawing.Size(1240, 603);
			this.Controls.Add(this.Stop);
			this.Controls.Add(this.Sh_Info);
			this.Controls.Add(this.Sh_Advanced);
			this.Controls.Add(this.ExitButton);
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.MainDisplay);
			this.Controls.Add(this.ServerList);
			this.ForeColor = System.Drawing.Color.Gainsboro;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "ServerBrowse";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ServerBrowse";
			this.ResumeLayout(false);

		}

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new ServerBrowse());
        }

		private void ServerList_Click(object sender, System.EventArgs e)
		{
			// The flag is set before either thread starts, so the display thread sees it set and
			// enters its loop instead of ending at once.
			if (!RefreshOperationInProgress)
			{
				RefreshOperationInProgress = true;

				// Call the Server Enumeration Handler
				Thread z = new Thread(new ThreadStart(RefreshServerList));
				z.IsBackground = true;
				z.Start();

				// Call the Display Handler
				Thread t = new Thread(new ThreadStart(DisplayThreadFunction));
				t.IsBackground = true;
				t.Start();
			}
			else
			{
				MessageBox.Show("This operation has already been started!\n\nYou must stop the current operation before starting it again.", "ServerBrowse", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		//===============================================================================
		//								Handle Master Server
		//===============================================================================

		public class ServerItem
		{
			/// <summary>
			/// One entry per 7-byte record in the master reply, holding the four address bytes,
			/// their dotted form and the port.
			/// </summary>
			public int Octet_1;
			public int Octet_2;
			public int Octet_3;
			public int Octet_4;
			public string IPAddress;
			public int Port;
		}

		/// <summary>
		/// Runs on its own thread. It sends the request and keeps reading datagrams until one of
		/// 808 bytes or fewer arrives; that one is parsed, then the socket is closed and
		/// MasterServerQuerySuccess is set. A bad header, a socket error (such as the local port
		/// already being bound, or the socket being closed by RefreshServerList), or a parse error
		/// ends the method with the flag still false.
		/// </summary>
		public void MasterServerQuery()
		{
		try
			{
				int MasterQueryClientPort = 27960;
				long ServerIPToLong = IPAddressToLong(MasterServerIP);
				UdpClient MasterQueryClient = new UdpClient(MasterQueryClientPort);
				// Published so RefreshServerList can close the socket on Stop or on timeout, which
				// makes the blocking Receive throw.
				MasterQueryThreadConnectionObject = MasterQueryClient;
				// Only needed as the ref argument of Receive, which overwrites it with the
				// sender's endpoint.
				IPEndPoint remoteEPMSQ = new IPEndPoint(new IPAddress(ServerIPToLong), MasterQueryClientPort);
				IPEndPoint serverEPMSQ = new IPEndPoint(new IPAddress(ServerIPToLong), MasterServerPort);
				// Request datagram; the reply must start with the 22-character header checked
				// below.
				byte[] queryServers = {255, 255, 255, 255, 103, 101, 116, 115, 101, 114, 118, 101, 114, 115, 32, 54, 56, 32, 102, 102, 97};
				MasterQueryClient.Send(queryServers, queryServers.Length, serverEPMSQ);
			
				bool Receive = true;

				while ( Receive )
				{
					byte[] bufferServerResponse = MasterQueryClient.Receive(ref remoteEPMSQ);
					// A datagram longer than 808 bytes means more follow, so the loop reads again;
					// a shorter one is treated as the last.
					if (bufferServerResponse.Length > 808)
					{
						string ConvertedCharArraytoString = null;
						// Each byte maps to the character with the same code, so 255 becomes 'ÿ';
						// a reply shorter than 22 bytes yields a shorter string and fails the
						// compare.
						for (int t = 0; t < 22 && t < bufferServerResponse.Length; t++)
						{
							ConvertedCharArraytoString += Convert.ToChar(bufferServerResponse[t]);
						}
						if (ConvertedCharArraytoString != "ÿÿÿÿgetserversResponse")
						{
							MasterQueryClient.Close();
							break;
						}
						// Records start at offset 22, 7 bytes apart. Byte k is skipped, k+1 to k+4
						// are the address, and k+5, k+6 are the port, high byte first. For
						// example, 0x6D 0x38 gives 109*256+56 = 27960. A 29-byte datagram holds
						// exactly one record; any trailing bytes fewer than 7 are ignored.
						for(int k = 22; k < bufferServerResponse.Length - 4 && k + 6 < bufferServerResponse.Length; k = k + 7)
						{
							ServerItem Server = new ServerItem();
							Server.Octet_1 = Convert.ToInt16(bufferServerResponse[k+1]);
							Server.Octet_2 = Convert.ToInt16(bufferServerResponse[k+2]);
							Server.Octet_3 = Convert.ToInt16(bufferServerResponse[k+3]);
							Server.Octet_4 = Convert.ToInt16(bufferServerResponse[k+4]);
							Server.IPAddress = Convert.ToString(Server.Octet_1) + "." + Convert.ToString(Server.Octet_2) + "." + Convert.ToString(Server.Octet_3) + "." + Convert.ToString(Server.Octet_4);
							Server.Port = (Convert.ToInt16(bufferServerResponse[k+5]) * 256) + Convert.ToInt16(bufferServerResponse[k+6]);
							MasterServerResponse.Add(Server);
						}
					}
					else
					{
						string ConvertedCharArraytoString = null;
						for (int t = 0; t < 22 && t < bufferServerResponse.Length; t++)
						{
							ConvertedCharArraytoString += Convert.ToChar(bufferServerResponse[t]);
						}
						if (ConvertedCharArraytoString != "ÿÿÿÿgetserversResponse")
						{
							MasterQueryClient.Close();
							break;
						}
						for(int k = 22; k < bufferServerResponse.Length - 4 && k + 6 < bufferServerResponse.Length; k = k + 7)
						{
							ServerItem Server = new ServerItem();
							Server.Octet_1 = Convert.ToInt16(bufferServerResponse[k+1]);
							Server.Octet_2 = Convert.ToInt16(bufferServerResponse[k+2]);
							Server.Octet_3 = Convert.ToInt16(bufferServerResponse[k+3]);
							Server.Octet_4 = Convert.ToInt16(bufferServerResponse[k+4]);
							Server.IPAddress = Convert.ToString(Server.Octet_1) + "." + Convert.ToString(Server.Octet_2) + "." + Convert.ToString(Server.Octet_3) + "." + Convert.ToString(Server.Octet_4);
							Server.Port = (Convert.ToInt16(bufferServerResponse[k+5]) * 256) + Convert.ToInt16(bufferServerResponse[k+6]);
							MasterServerResponse.Add(Server);
						}
						// Closes the Feck if it's NOT 808 bytes long
						MasterQueryClient.Close();
						Receive = false;
						MasterServerQuerySuccess = true;
					}
				}
			}
			catch (System.Net.Sockets.SocketException){} // Just dance
			catch (System.FormatException){}             // Just dance
			catch (System.NullReferenceException){}		 // Just dance
		} // End of MasterServerQuery

		//===============================================================================
		//									Handle ListView
		//===============================================================================

		private void MainDisplay_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			// A click on the sorted column flips its order; a click on another column sorts that
			// one ascending. Clicking Port twice gives ascending, then descending.
			if (!DisplayRefreshInProgress)
			{			
				// Determine if clicked column is already the column that is being sorted.
				if ( e.Column == lvwColumnSorter.SortColumn )
				{
					// Reverse the current sort direction for this column.
					if (lvwColumnSorter.Order == SortOrder.Ascending)
					{
						lvwColumnSorter.Order = SortOrder.Descending;
					}
					else
					{
						lvwColumnSorter.Order = SortOrder.Ascending;
					}
				}
				else
				{
					// Set the column number that is to be sorted; default to ascending.
					lvwColumnSorter.SortColumn = e.Column;
					lvwColumnSorter.Order = SortOrder.Ascending;
				}
				
				// Perform the sort with these new sort options.
				this.MainDisplay.Sort();
			}
		} // End of MainDisplay_ColumnClick

		private void MainDisplay_DoubleClick(object sender, System.EventArgs e)
        {
			// Builds "+connect <ip>:<port>" from subitems 1 and 2, the IP Address and Port
			// columns. When called from MainDisplay_KeyDown with no focused row, the
			// NullReferenceException is caught there.
			string Exec = "+connect " + this.MainDisplay.FocusedItem.SubItems[1].Text + ":" + this.MainDisplay.FocusedItem.SubItems[2].Text;
			string regInstallPath = null;
			string regInstallExePath = null;
			// Get game install directory for starting up server using Registry conventions for NT,98,ME,2000,XP
			RegistryKey XPRegKeyLM = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Id\\Quake III Arena");
			if( XPRegKeyLM != null)
			{
				regInstallPath = (string)XPRegKeyLM.GetValue("INSTALLPATH");
				regInstallExePath = (string)XPRegKeyLM.GetValue("INSTALLEXEPATH");
				XPRegKeyLM.Close();
			}
			else
			{
				MessageBox.Show("Could not locate Quake III executable in Registry!", "ServerBrowse", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// Start the game
			Process Player = new Process();
			Player.StartInfo.FileName = regInstallExePath;
			Player.StartInfo.WorkingDirectory = regInstallPath;
			Player.StartInfo.Arguments = Exec;
			Player.Start();

			// Exit SB now?
			if (ExitOnGameLaunch)
			{
				ContinueEnum = false;
				Application.Exit();
			}
        } // End of MainDisplay_DoubleClick

		private void MainDisplay_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			try
			{
				// Keys.Enter and Keys.Return are the same value, so either test matches the one
				// key.
				if ( e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return )
				{
					MainDisplay_DoubleClick(sender, e);
				}
				else if ( e.KeyCode == Keys.Space )
				{
					// Space steps the text colour through a fixed cycle: Firebrick, LawnGreen,
					// Aqua, Magenta, WhiteSmoke, Orange, then back to Firebrick. Any other colour
					// is left as it is.
					if (MainDisplay.ForeColor.Name == "Firebrick")
					{
						MainDisplay.ForeColor = Color.LawnGreen;
					}
					else if (MainDisplay.ForeColor.Name == "LawnGreen")
					{
						MainDisplay.ForeColor = Color.Aqua;
					}
					else if (MainDisplay.ForeColor.Name == "Aqua")
					{
						MainDisplay.ForeColor = Color.Magenta;
					}
					else if (MainDisplay.ForeColor.Name == "Magenta")
					{
						MainDisplay.ForeColor = Color.WhiteSmoke;
					}
					else if (MainDisplay.ForeColor.Name == "WhiteSmoke")
					{
						MainDisplay.ForeColor = Color.Orange;
					}
					else if (MainDisplay.ForeColor.Name == "Orange")
					{
						MainDisplay.ForeColor = Color.Firebrick;
					}
				}
			}
			catch (System.NullReferenceException){}// Just dance
		} // End of MainDisplay_KeyDown
			
		private void ExitButton_Click(object sender, System.EventArgs e)
        {
			Application.Exit();
        } // End of ExitButton_Click

		private void Sh_Advanced_Click(object sender, System.EventArgs e)
        {
			// Both dialogs receive the status label and open modally, owned by the active form.
			Form Advanced = new Advanced(this.StatusLabel);
			Advanced.ShowDialog(ActiveForm);
        } // End of Sh_Advanced_Click

		private void Sh_Info_Click(object sender, System.EventArgs e)
		{
			Form Info = new Info(this.StatusLabel);
			Info.ShowDialog(ActiveForm);
		} // End of Sh_Info_Click

		public class ServerDetails
		{
			/// <summary>
			/// Every field except Port is the raw string from the server's reply; a key the reply
			/// lacks leaves its field null.
			/// </summary>
			public string Game;
			public string Punkbuster;
			public string PureServer;
			public string GameType;
			public string MaxClients;
			public string Clients;
			public string MapName;
			public string HostName;
			public string Protocol;
			public string MaxPing;
			public string Ping;
			public string IPAddress;
			public int Port;
		}
		
			
		//===============================================================================
		//						Server Enumeration Thread Handlers
		//===============================================================================


		public class ServerEnumTemplate
		{
			/// <summary>
			/// One instance per server. ThreadID is that server's index in MasterServerResponse and
			/// in the shared arrays, so RefreshServerList can time out and close each thread's
			/// socket.
			/// </summary>
			public ServerItem LocalServerItem;
			public int ThreadID;
			public void ServerEnumThreadMethod()
			{
				try
				{
					// The exit paths below each decrement this count once, and RefreshServerList
					// compares it with ServerEnumMaxThreads.
					Interlocked.Increment(ref ServerEnumThreadsRunning);
					// A nonzero start time marks this index as started; the watchdog skips indexes
					// still at zero ticks.
					ServerEnumThreadStartTimes[ThreadID] = DateTime.UtcNow;
					
					// Each thread binds its own local port, so ThreadID 5 uses 28005.
					int SEnumClientPort = 28000 + ThreadID;
					long ServerIPToLong = IPAddressToLong(LocalServerItem.IPAddress);

					//Query Attempt
					UdpClient InfoClient = new UdpClient(SEnumClientPort);
					// Stored so the watchdog can close the socket; the Receive below then throws,
					// and a catch block handles it.
					ServerEnumConnectionObjects[ThreadID] = InfoClient;
				
					IPEndPoint ServerClientSEnum = new IPEndPoint(new IPAddress(ServerIPToLong), SEnumClientPort);
					IPEndPoint ServerServerSEnum = new IPEndPoint(new IPAddress(ServerIPToLong), LocalServerItem.Port);
				
					// Info request datagram; a valid reply starts with the 17-character header
					// checked below.
					byte[] InfoQuery = {255, 255, 255, 255, 103, 101, 116, 105, 110, 102, 111, 32, 120, 120, 120};

					DateTime PingTimer = DateTime.UtcNow;
					InfoClient.Send(InfoQuery, InfoQuery.Length, ServerServerSEnum);
					byte[] InfoResponse = InfoClient.Receive(ref ServerClientSEnum);
					// The format gives "hh:mm:ss.fffffff", as in "00:00:00.0781250", even for a time of
					// whole seconds. The time covers both the send and the blocking receive.
					string ServerPing = (DateTime.UtcNow - PingTimer).ToString(@"hh\:mm\:ss\.fffffff");	
				
					ServerDetails NewServerResponse = new ServerDetails();

					// The reply came after the watchdog marked this thread, so it is dropped and
					// no row is added.
					if ( ThreadToldToDie[ThreadID] )
					{				
						Interlocked.Decrement(ref ServerEnumThreadsRunning);
						try
						{
							InfoClient.Close();
						}
						catch(System.Net.Sockets.SocketException){return;}
						catch(System.ObjectDisposedException){return;}
						return;
					}

					string ConvertedCharArraytoString = null;
					for (int i = 0; i < 17 && i < InfoResponse.Length; i++)
					{
						ConvertedCharArraytoString += Convert.ToChar(InfoResponse[i]);
					}
					if (ConvertedCharArraytoString != "ÿÿÿÿinfoResponse\n")
					{
						Interlocked.Decrement(ref ServerEnumThreadsRunning);
						try
						{
							InfoClient.Close();
						}
						catch(System.Net.Sockets.SocketException){return;}
						catch(System.ObjectDisposedException){return;}
						return;
					}
				
					ASCIIEncoding encodingtoascii = new ASCIIEncoding();
					// ASCII decoding turns bytes above 127 into '?'.
					string ConvertedToString = encodingtoascii.GetString(InfoResponse) + @"\";

					// Each value starts right after its "\key\" marker and ends at the next
					// backslash, so every offset added equals the marker's length: 6 for "\game\",
					// 12 for "\punkbuster\", 15 for "\sv_maxclients\". For "\mapname\arena1\" the
					// map value is "arena1". The last value has no backslash after it, so one is
					// appended to the reply. A key that is missing leaves its field null, and the
					// display shows a placeholder for it.
					int ServerGameStart = ConvertedToString.IndexOf(@"\game\");
					int ServerGameEnd = ConvertedToString.IndexOf(@"\", ServerGameStart + 6);
					int ServerPBStart = ConvertedToString.IndexOf(@"\punkbuster\");
					int ServerPBEnd = ConvertedToString.IndexOf(@"\", ServerPBStart + 12);
					int ServerPureStart = ConvertedToString.IndexOf(@"\pure\");
					int ServerPureEnd = ConvertedToString.IndexOf(@"\", ServerPureStart + 6);
					int ServerGameType = ConvertedToString.IndexOf(@"\gametype\");
					int ServerGameTypeEnd = ConvertedToString.IndexOf(@"\", ServerGameType + 10);
					int ServerMaxClient = ConvertedToString.IndexOf(@"\sv_maxclients\");
					int ServerMaxClientEnd = ConvertedToString.IndexOf(@"\", ServerMaxClient + 15);
					int ServerClientNum = ConvertedToString.IndexOf(@"\clients\");
					int ServerClientNumEnd = ConvertedToString.IndexOf(@"\", ServerClientNum + 9);
					int ServerMapStart = ConvertedToString.IndexOf(@"\mapname\");
					int ServerMapEnd = ConvertedToString.IndexOf(@"\", ServerMapStart + 9);
					int ServerHostStart = ConvertedToString.IndexOf(@"\hostname\");
					int ServerHostEnd = ConvertedToString.IndexOf(@"\", ServerHostStart + 10);
					int ServerProtocol = ConvertedToString.IndexOf(@"\protocol\");
					int ServerProtocolEnd = ConvertedToString.IndexOf(@"\", ServerProtocol + 10);
					int ServerMaxPing = ConvertedToString.IndexOf(@"\maxPing\");
					int ServerMaxPingEnd = ConvertedToString.IndexOf(@"\", ServerMaxPing + 9);

					if (ServerGameStart > -1)
					{
						NewServerResponse.Game = ConvertedToString.Substring(ServerGameStart+6, ServerGameEnd-(ServerGameStart+6));
					}
					if (ServerPBStart > -1)
					{
						NewServerResponse.Punkbuster = ConvertedToString.Substring(ServerPBStart+12, ServerPBEnd-(ServerPBStart+12));
					}
					if (ServerPureStart > -1)
					{
						NewServerResponse.PureServer = ConvertedToString.Substring(ServerPureStart+6, ServerPureEnd-(ServerPureStart+6));
					}
					if (ServerGameType > -1)
					{
						NewServerResponse.GameType = ConvertedToString.Substring(ServerGameType+10, ServerGameTypeEnd-(ServerGameType+10));
					}
					if (ServerMaxClient > -1)
					{
						NewServerResponse.MaxClients = ConvertedToString.Substring(ServerMaxClient+15, ServerMaxClientEnd-(ServerMaxClient+15));
					}
					if (ServerClientNum > -1)
					{
						NewServerResponse.Clients = ConvertedToString.Substring(ServerClientNum+9, ServerClientNumEnd-(ServerClientNum+9));
					}
					if (ServerMapStart > -1)
					{
						NewServerResponse.MapName = ConvertedToString.Substring(ServerMapStart+9, ServerMapEnd-(ServerMapStart+9));
					}
					if (ServerHostStart > -1)
					{
						NewServerResponse.HostName = ConvertedToString.Substring(ServerHostStart+10, ServerHostEnd-(ServerHostStart+10));
					}
					if (ServerProtocol > -1)
					{
						NewServerResponse.Protocol = ConvertedToString.Substring(ServerProtocol+10, ServerProtocolEnd-(ServerProtocol+10));
					}
					if (ServerMaxPing > -1)
					{
						NewServerResponse.MaxPing = ConvertedToString.Substring(ServerMaxPing+9, ServerMaxPingEnd-(ServerMaxPing+9));
					}
					// just strap it on here, simple as that.
					NewServerResponse.Ping = ServerPing.Remove(0,6);
					NewServerResponse.IPAddress = LocalServerItem.IPAddress;
					NewServerResponse.Port = LocalServerItem.Port;
					// The synchronized wrapper takes a lock for each Add, so replies from parallel
					// threads are appended one at a time in arrival order.
					ServerResponse.Add(NewServerResponse);
					
					Interlocked.Decrement(ref ServerEnumThreadsRunning);
					try
					{
						InfoClient.Close();
					}
					catch(System.Net.Sockets.SocketException){return;}
					catch(System.ObjectDisposedException){return;}
				} // End of try case
				catch (System.Net.Sockets.SocketException) // Catches timeout-related errors
				{
					// Reached when the watchdog closes the socket during Receive, when the local
					// port is already in use, or on another socket error; the stored socket is
					// closed if one was made.
					Interlocked.Decrement(ref ServerEnumThreadsRunning);
					if (ServerEnumConnectionObjects[ThreadID] != null)
						ServerEnumConnectionObjects[ThreadID].Close();
				}// End of catch case
				catch (System.FormatException)
				{
					Interlocked.Decrement(ref ServerEnumThreadsRunning);
					if (ServerEnumConnectionObjects[ThreadID] != null)
						ServerEnumConnectionObjects[ThreadID].Close();
				}// End of catch case
				catch (System.ObjectDisposedException)
				{
					Interlocked.Decrement(ref ServerEnumThreadsRunning);
					if (ServerEnumConnectionObjects[ThreadID] != null)
						ServerEnumConnectionObjects[ThreadID].Close();
				}// End of catch case
				catch (System.NullReferenceException)
				{
					Interlocked.Decrement(ref ServerEnumThreadsRunning);
					if (ServerEnumConnectionObjects[ThreadID] != null)
						ServerEnumConnectionObjects[ThreadID].Close();
				}// End of catch case

			} // End of ServerEnumThreadMethod
				 
		} //End of ServerEnumTemplate class
		
		//===============================================================================
		//							Stop, Create, Thread List
		//===============================================================================

		private void Stop_Click(object sender, System.EventArgs e)
		{
			// Only clears the flag; RefreshServerList notices it at its next check and then waits
			// for running threads to finish.
			ContinueEnum = false;
		} // End of Stop_Click

		// A control may be used only from the thread that made it, so the refresh and display
		// threads hand their work on the controls to the form's thread here. Once the form is
		// closed, as when Exit is clicked during a refresh, there is nothing left to show and the
		// work is dropped.
		private void RunOnFormThread(MethodInvoker Work)
		{
			try
			{
				// Invoke blocks the calling thread until the delegate has run on the form's
				// thread.
				this.Invoke(Work);
			}
			catch (System.InvalidOperationException){} // Just dance
		} // End of RunOnFormThread
		
		/// <summary>
		/// Runs on a background thread. It resets shared state, waits for the master list, then
		/// starts enumeration threads under the thread cap while timing out slow ones. It then
		/// waits until no started thread is alive, and finally clears RefreshOperationInProgress.
		/// </summary>
		public void RefreshServerList()
		{			
			// Tell everyone we're starting
			ContinueEnum = true;

			// Update Label
			RunOnFormThread(delegate
			{
				StatusLabel.Text = "Retrieving server list from master...";
				StatusLabel.Refresh();
			});
				
			// Resets important variables
			ServerResponse.Clear();
			MasterServerResponse.Clear();
			MasterQueryThreadConnectionObject = null;
			ServerEnumThreads.Clear();
			Array.Clear(ServerEnumConnectionObjects, 0, ServerEnumConnectionObjects.Length);
			Array.Clear(ServerEnumThreadStartTimes, 0, ServerEnumThreadStartTimes.Length);
			Array.Clear(ThreadToldToDie, 0, ThreadToldToDie.Length);
			ServerEnumThreadsRunning = 0;
			MasterServerQuerySuccess = false;

			// Query the Master Server
			Thread x = new Thread(new ThreadStart(MasterServerQuery));
			x.IsBackground = true;
			x.Start();

			// Wait until the Master Server comes back to us, or until
			// the timeout is reached and we bail
			int TimerStart = 0;
			// Success is checked before each sleep and Stop after it, so a reply that arrives
			// early ends the wait on the next one-second step.
			while( TimerStart < MasterServerQueryThreadTimeout)
			{
				if (MasterServerQuerySuccess)
				{
					break;
				}
				Thread.Sleep(1000);
				if (!ContinueEnum)
				{
					// Yay, STOP!
					x.Abort();
					if (MasterQueryThreadConnectionObject != null)
					{
						MasterQueryThreadConnectionObject.Close();
					}
					RunOnFormThread(delegate
					{
						StatusLabel.Text = "Ready";
						StatusLabel.Refresh();
					});
					RefreshOperationInProgress = false;
					return;
				}
				TimerStart++;
			}
			// Check if the timeout killed the loop
			if (!MasterServerQuerySuccess && ContinueEnum)
			{
				x.Abort();
				if (MasterQueryThreadConnectionObject != null)
				{
					MasterQueryThreadConnectionObject.Close();
				}
				RunOnFormThread(delegate
				{
					MessageBox.Show("Master Server Query Failed!", "ServerBrowse", MessageBoxButtons.OK, MessageBoxIcon.Error);
					StatusLabel.Text = "Ready";
					StatusLabel.Refresh();
				});
				RefreshOperationInProgress = false;
				return;
			}

			// Continue on to ServerEnum if the above checks didn't force jumps
			if (ContinueEnum)
			{
				// Update Label
				RunOnFormThread(delegate
				{
					StatusLabel.Text = "Retrieving individual server details...";
					StatusLabel.Refresh();
				});
			}

			// Begin the ServerEnum process (New Thread per-Server, up to ServerEnumMaxThreads)
			int Counter = 0;
			while( Counter < MasterServerResponse.Count && Counter < ThreadToldToDie.Length && Counter < ServerEnumThreadStartTimes.Length && Counter < ServerEnumConnectionObjects.Length && ContinueEnum)
			{
				// Counter is both the ThreadID and the index into ServerEnumThreads, because
				// threads are added in the same order. The new thread increments
				// ServerEnumThreadsRunning itself, so the count rises only once it runs; the 2 ms
				// pause comes before the next check.
				if (ServerEnumThreadsRunning < ServerEnumMaxThreads)
				{
					// Assign the current Indexed Item to the Server ListView
					ServerItem Server = (ServerItem)MasterServerResponse[Counter];

					ServerEnumTemplate ServerEnumMaster = new ServerEnumTemplate();
					ServerEnumMaster.LocalServerItem = Server;
					ServerEnumMaster.ThreadID = Counter;

					ThreadToldToDie[Counter] = false;
					
					Thread a = new Thread(new ThreadStart(ServerEnumMaster.ServerEnumThreadMethod));
					a.IsBackground = true;
					a.Start();
					ServerEnumThreads.Add(a);
					Counter++;

					Thread.Sleep(2);
				}

				else
				{
					// At the cap, wait, then scan every started thread. One that started more than
					// ServerEnumQueryThreadTimeout seconds ago is marked and its socket closed:
					// with a value of 10, a thread started at T is cut off on the first scan after
					// T+10 s.
					Thread.Sleep(500);
					for (int n = 0; n < Counter; n++)
					{
						// If the dates of the ServerEnumStart time array are valid (.Ticks > 0), then
						if (ServerEnumThreadStartTimes[n].Ticks > 0)
						{
							Thread q = (Thread)ServerEnumThreads[n];
							if (q.IsAlive)
							{
								// Check for the current time
								DateTime CurrentTime = DateTime.UtcNow;
								// And check to see if current time is X seconds after the start time
								if (ServerEnumThreadStartTimes[n].Ticks < (CurrentTime.Ticks - ServerEnumQueryThreadTimeout * TimeSpan.TicksPerSecond) && ServerEnumConnectionObjects[n] != null && q.IsAlive) // 5, 10 and 20 seconds
								{
									// Kill thread
									ThreadToldToDie[n] = true;
									ServerEnumConnectionObjects[n].Close();
								}
							}
						}
					}
				}
			}
						
			if (!ContinueEnum)
			{
				RunOnFormThread(delegate
				{
					StatusLabel.Text = "Terminating Server Enumeration...";
					StatusLabel.Refresh();
				});
			}

			// Polls every 500 ms, applying the same timeout, until no started thread is alive;
			// this runs whether the loop above finished or was stopped.
			bool LastThreadIsAlive;
			do
			{
				Thread.Sleep(500);
				LastThreadIsAlive = false;
				for(int m = 0; m < Counter; m++)
				{
					// If the dates of the ServerEnumStart time array are valid (.Ticks > 0), then
					if (ServerEnumThreadStartTimes[m].Ticks > 0)
					{
						Thread q = (Thread)ServerEnumThreads[m];
						if (q.IsAlive)
						{
							LastThreadIsAlive = true;
							DateTime CurrentTime = DateTime.UtcNow;
							if (ServerEnumThreadStartTimes[m].Ticks < (CurrentTime.Ticks - ServerEnumQueryThreadTimeout * TimeSpan.TicksPerSecond) && ServerEnumConnectionObjects[m] != null && q.IsAlive)
							{
								ThreadToldToDie[m] = true;
								ServerEnumConnectionObjects[m].Close();
							}
						}
					}
				}
			}
			while( LastThreadIsAlive );

			// Tells the Display Thread that we've ended the operation
			RunOnFormThread(delegate
			{
				StatusLabel.Text = "Ready";
				StatusLabel.Refresh();
			});
			RefreshOperationInProgress = false;
		} // End of RefreshServerList

		private void DisplayThreadFunction()
		{
			// Clears the rows on the form's thread before the first pass, so each refresh starts
			// with an empty list.
			RunOnFormThread(delegate
			{
				MainDisplay.Items.Clear();
				foreach (ColumnHeader ch in this.MainDisplay.Columns)
				{
					ch.Width = -2;				
				}
			});
			// Index of the first reply not yet shown. It persists across passes, so each reply
			// becomes at most one row.
			int ServerCounter = 0;
			while( RefreshOperationInProgress )
			{
				// Wait to update.. so we don't drive user fucking nuts by seeing
				// what's going on
				Thread.Sleep(DisplayUpdateInterval);

				RunOnFormThread(delegate
				{
					// Indicate we're refreshing the display so multithread faults can be avoided
					DisplayRefreshInProgress = true;

					// BeginUpdate and EndUpdate hold back repainting while a batch of rows is
					// added.
					MainDisplay.BeginUpdate();

					// See which server entries we already processed *FOR SPEED INCREASE*
					for ( int x = ServerCounter; x < ServerResponse.Count; x++)
					{
						// Increase the counter by one so we know when to stop
						ServerCounter++;

						// Make sure we don't null reference error out
						if (ServerResponse[x] != null)
						{
							// Facilitates the reading of the ServerResponse Array List Safely
							ServerDetails GUIFiller = (ServerDetails)ServerResponse[x];
				
							// Assign the current Indexed Item to the Server ListView
							if ( GUIFiller != null && GUIFiller.HostName != null)
							{
								// Filter out color code characters
								string TrimBuffer = GUIFiller.HostName;
								TrimBuffer = TrimBuffer.Trim();
								TrimBuffer = TrimBuffer.Replace("^1", "");
								TrimBuffer = TrimBuffer.Replace("^2", "");
								TrimBuffer = TrimBuffer.Replace("^3", "");
								TrimBuffer = TrimBuffer.Replace("^4", "");
								TrimBuffer = TrimBuffer.Replace("^5", "");
								TrimBuffer = TrimBuffer.Replace("^6", "");
								TrimBuffer = TrimBuffer.Replace("^7", "");
								TrimBuffer = TrimBuffer.Replace("^8", "");
								TrimBuffer = TrimBuffer.Replace("^9", "");
								TrimBuffer = TrimBuffer.Replace("^0", "");
							
								listviewitem = new ListViewItem(TrimBuffer);	
							
								if( GUIFiller.IPAddress != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.IPAddress);
								}
								else
								{
									this.listviewitem.SubItems.Add("0.0.0.0");
								}
								// A missing field shows a placeholder, "0" or "Unknown", so every
								// row has the same number of subitems as there are columns.
								if( GUIFiller.Port != 0)
								{
									this.listviewitem.SubItems.Add(Convert.ToString(GUIFiller.Port));
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.Protocol != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.Protocol);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.GameType != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.GameType);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.Game != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.Game);
								}
								else
								{
									this.listviewitem.SubItems.Add("Unknown");
								}
								if( GUIFiller.MapName != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.MapName);
								}
								else
								{
									this.listviewitem.SubItems.Add("Unknown");
								}
								if( GUIFiller.Clients != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.Clients);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.MaxClients != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.MaxClients);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.Punkbuster != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.Punkbuster);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.PureServer != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.PureServer);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}							
								// SPECIAL ITEM BECAUSE OF ENUM-TIME FORMATTING
								if( GUIFiller.Ping != null)
								{
									// Ping is stored as "ss.fffffff"; its first five characters
									// keep seconds and two decimals, as in "00.07".
									this.listviewitem.SubItems.Add(GUIFiller.Ping.Substring(0,5));
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								if( GUIFiller.MaxPing != null)
								{
									this.listviewitem.SubItems.Add(GUIFiller.MaxPing);
								}
								else
								{
									this.listviewitem.SubItems.Add("0");
								}
								// Subitem for the blank last column.
								this.listviewitem.SubItems.Add("");
								MainDisplay.Items.Add(listviewitem);
							}// End of IF not NULL
						}// End of IF not NULL
					}// End of EnumVals For Statement
						
					MainDisplay.EndUpdate();
				
					// Fix Column Sizes
					if (MainDisplay.Items.Count > 0)
					{
						for (int y = 0; y < this.MainDisplay.Columns.Count; y++)
						{
							ColumnHeader ch = this.MainDisplay.Columns[y];
							// Hostname, IP Address, Port, Game, Map Name and Ping (indexes 0, 1,
							// 2, 5, 6 and 11) are sized to their longest item with -1; the others
							// are sized to their header with -2.
							if (y == 0 || y == 1 || y == 2 || y == 5 || y == 6 || y == 11)
							{
								ch.Width = -1;
							}
							else
							{
								ch.Width = -2;
							}
						}
					} // End of IF Items > 0

					// Indicate we're done refreshing the display
					DisplayRefreshInProgress = false;
				});

			}
		} // End of DisplayThreadFunction
    } // End of ServerBrowse class
} // End of ServerBrowse namespace
