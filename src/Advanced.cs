// Advanced: the dialog behind the main form's "Advanced" button. It shows the seven settings at
// the top of the ServerBrowse class and, on OK, applies them to its static fields.
using System;
using System.Net;
using System.Windows.Forms;

//===============================================================================
//							ADVANCED OPTIONS CLASS
//===============================================================================


namespace ServerBrowse
{
	/// <summary>
	/// Dialog form over ServerBrowse's static settings. Edits stay in its text boxes until OK
	/// checks every field. Cancel only closes the dialog and leaves the settings as they were.
	/// </summary>
	public class Advanced : System.Windows.Forms.Form
	{
		// The main window's status label, which OK writes its confirmation on
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Label MasterServerIPLabel;
		private System.Windows.Forms.TextBox MasterServerIPBox;
		private System.Windows.Forms.Label MasterServerPortLabel;
		private System.Windows.Forms.TextBox MasterServerPortBox;
		private System.Windows.Forms.Label MasterTimeoutLabel;
		private System.Windows.Forms.TextBox MasterTimeoutBox;
		private System.Windows.Forms.Label ServerTimeoutLabel;
		private System.Windows.Forms.TextBox ServerTimeoutBox;
		private System.Windows.Forms.Label MaxThreadsLabel;
		private System.Windows.Forms.TextBox MaxThreadsBox;
		private System.Windows.Forms.Label DisplayIntervalLabel;
		private System.Windows.Forms.TextBox DisplayIntervalBox;
		private System.Windows.Forms.CheckBox ExitOnLaunchBox;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button CancelDialogButton;

		/// <summary>
		/// Reads the current static values into the boxes, so the dialog always opens on the
		/// settings last applied. The main label is only kept here; it is written on OK.
		/// </summary>
		public Advanced(System.Windows.Forms.Label MainStatusLabel)
		{
			InitializeComponent();
			StatusLabel = MainStatusLabel;

			// Show the current settings
			this.MasterServerIPBox.Text = ServerBrowse.MasterServerIP;
			// The integers are shown as text. OK reads that text back with Int32.TryParse.
			this.MasterServerPortBox.Text = Convert.ToString(ServerBrowse.MasterServerPort);
			this.MasterTimeoutBox.Text = Convert.ToString(ServerBrowse.MasterServerQueryThreadTimeout);
			this.ServerTimeoutBox.Text = Convert.ToString(ServerBrowse.ServerEnumQueryThreadTimeout);
			this.MaxThreadsBox.Text = Convert.ToString(ServerBrowse.ServerEnumMaxThreads);
			this.DisplayIntervalBox.Text = Convert.ToString(ServerBrowse.DisplayUpdateInterval);
			this.ExitOnLaunchBox.Checked = ServerBrowse.ExitOnGameLaunch;
		} // End of Advanced

		/// <summary>
		/// Tab order runs from the address box (0) down to Cancel (8), top to bottom. OK is the
		/// AcceptButton, so Enter runs the checks. Cancel is the CancelButton and has
		/// DialogResult.Cancel, so Escape closes the dialog without applying anything.
		/// </summary>
		private void InitializeComponent()
		{
			this.MasterServerIPLabel = new System.Windows.Forms.Label();
			this.MasterServerIPBox = new System.Windows.Forms.TextBox();
			this.MasterServerPortLabel = new System.Windows.Forms.Label();
			this.MasterServerPortBox = new System.Windows.Forms.TextBox();
			this.MasterTimeoutLabel = new System.Windows.Forms.Label();
			this.MasterTimeoutBox = new System.Windows.Forms.TextBox();
			this.ServerTimeoutLabel = new System.Windows.Forms.Label();
			this.ServerTimeoutBox = new System.Windows.Forms.TextBox();
			this.MaxThreadsLabel = new System.Windows.Forms.Label();
			this.MaxThreadsBox = new System.Windows.Forms.TextBox();
			this.DisplayIntervalLabel = new System.Windows.Forms.Label();
			this.DisplayIntervalBox = new System.Windows.Forms.TextBox();
			this.ExitOnLaunchBox = new System.Windows.Forms.CheckBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelDialogButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// MasterServerIPLabel
			// 
			this.MasterServerIPLabel.Location = new System.Drawing.Point(16, 16);
			this.MasterServerIPLabel.Name = "MasterServerIPLabel";
			this.MasterServerIPLabel.Size = new System.Drawing.Size(176, 20);
			this.MasterServerIPLabel.Text = "Master Server IP Address";
			// 
			// MasterServerIPBox
			// 
			this.MasterServerIPBox.BackColor = System.Drawing.Color.Black;
			this.MasterServerIPBox.ForeColor = System.Drawing.Color.Firebrick;
			this.MasterServerIPBox.Location = new System.Drawing.Point(200, 16);
			this.MasterServerIPBox.Name = "MasterServerIPBox";
			this.MasterServerIPBox.Size = new System.Drawing.Size(136, 20);
			this.MasterServerIPBox.TabIndex = 0;
			// 
			// MasterServerPortLabel
			// 
			this.MasterServerPortLabel.Location = new System.Drawing.Point(16, 48);
			this.MasterServerPortLabel.Name = "MasterServerPortLabel";
			this.MasterServerPortLabel.Size = new System.Drawing.Size(176, 20);
			this.MasterServerPortLabel.Text = "Master Server Port";
			// 
			// MasterServerPortBox
			// 
			this.MasterServerPortBox.BackColor = System.Drawing.Color.Black;
			this.MasterServerPortBox.ForeColor = System.Drawing.Color.Firebrick;
			this.MasterServerPortBox.Location = new System.Drawing.Point(200, 48);
			this.MasterServerPortBox.Name = "MasterServerPortBox";
			this.MasterServerPortBox.Size = new System.Drawing.Size(136, 20);
			this.MasterServerPortBox.TabIndex = 1;
			// 
			// MasterTimeoutLabel
			// 
			this.MasterTimeoutLabel.Location = new System.Drawing.Point(16, 80);
			this.MasterTimeoutLabel.Name = "MasterTimeoutLabel";
			this.MasterTimeoutLabel.Size = new System.Drawing.Size(176, 20);
			this.MasterTimeoutLabel.Text = "Master Query Timeout (seconds)";
			// 
			// MasterTimeoutBox
			// 
			this.MasterTimeoutBox.BackColor = System.Drawing.Color.Black;
			this.MasterTimeoutBox.ForeColor = System.Drawing.Color.Firebrick;
			this.MasterTimeoutBox.Location = new System.Drawing.Point(200, 80);
			this.MasterTimeoutBox.Name = "MasterTimeoutBox";
			this.MasterTimeoutBox.Size = new System.Drawing.Size(136, 20);
			this.MasterTimeoutBox.TabIndex = 2;
			// 
			// ServerTimeoutLabel
			// 
			this.ServerTimeoutLabel.Location = new System.Drawing.Point(16, 112);
			this.ServerTimeoutLabel.Name = "ServerTimeoutLabel";
			this.ServerTimeoutLabel.Size = new System.Drawing.Size(176, 20);
			this.ServerTimeoutLabel.Text = "Server Query Timeout (seconds)";
			// 
			// ServerTimeoutBox
			// 
			this.ServerTimeoutBox.BackColor = System.Drawing.Color.Black;
			this.ServerTimeoutBox.ForeColor = System.Drawing.Color.Firebrick;
			this.ServerTimeoutBox.Location = new System.Drawing.Point(200, 112);
			this.ServerTimeoutBox.Name = "ServerTimeoutBox";
			this.ServerTimeoutBox.Size = new System.Drawing.Size(136, 20);
			this.ServerTimeoutBox.TabIndex = 3;
			// 
			// MaxThreadsLabel
			// 
			this.MaxThreadsLabel.Location = new System.Drawing.Point(16, 144);
			this.MaxThreadsLabel.Name = "MaxThreadsLabel";
			this.MaxThreadsLabel.Size = new System.Drawing.Size(176, 20);
			this.MaxThreadsLabel.Text = "Max Server Query Threads";
			// 
			// MaxThreadsBox
			// 
			this.MaxThreadsBox.BackColor = System.Drawing.Color.Black;
			this.MaxThreadsBox.ForeColor = System.Drawing.Color.Firebrick;
			this.MaxThreadsBox.Location = new System.Drawing.Point(200, 144);
			this.MaxThreadsBox.Name = "MaxThreadsBox";
			this.MaxThreadsBox.Size = new System.Drawing.Size(136, 20);
			this.MaxThreadsBox.TabIndex = 4;
			// 
			// DisplayIntervalLabel
			// 
			this.DisplayIntervalLabel.Location = new System.Drawing.Point(16, 176);
			this.DisplayIntervalLabel.Name = "DisplayIntervalLabel";
			this.DisplayIntervalLabel.Size = new System.Drawing.Size(176, 20);
			this.DisplayIntervalLabel.Text = "Display Update Interval (ms)";
			// 
			// DisplayIntervalBox
			// 
			this.DisplayIntervalBox.BackColor = System.Drawing.Color.Black;
			this.DisplayIntervalBox.ForeColor = System.Drawing.Color.Firebrick;
			this.DisplayIntervalBox.Location = new System.Drawing.Point(200, 176);
			this.DisplayIntervalBox.Name = "DisplayIntervalBox";
			this.DisplayIntervalBox.Size = new System.Drawing.Size(136, 20);
			this.DisplayIntervalBox.TabIndex = 5;
			// 
			// ExitOnLaunchBox
			// 
			this.ExitOnLaunchBox.Location = new System.Drawing.Point(16, 208);
			this.ExitOnLaunchBox.Name = "ExitOnLaunchBox";
			this.ExitOnLaunchBox.Size = new System.Drawing.Size(320, 20);
			this.ExitOnLaunchBox.TabIndex = 6;
			this.ExitOnLaunchBox.Text = "Exit ServerBrowse when the game is launched";
			// 
			// OKButton
			// 
			this.OKButton.Location = new System.Drawing.Point(168, 248);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 7;
			this.OKButton.Text = "OK";
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// CancelDialogButton
			// 
			this.CancelDialogButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelDialogButton.Location = new System.Drawing.Point(256, 248);
			this.CancelDialogButton.Name = "CancelDialogButton";
			this.CancelDialogButton.TabIndex = 8;
			this.CancelDialogButton.Text = "Cancel";
			// 
			// Advanced
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.CancelButton = this.CancelDialogButton;
			this.ClientSize = new System.Drawing.Size(352, 287);
			this.Controls.Add(this.CancelDialogButton);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.ExitOnLaunchBox);
			this.Controls.Add(this.DisplayIntervalBox);
			this.Controls.Add(this.DisplayIntervalLabel);
			this.Controls.Add(this.MaxThreadsBox);
			this.Controls.Add(this.MaxThreadsLabel);
			this.Controls.Add(this.ServerTimeoutBox);
			this.Controls.Add(this.ServerTimeoutLabel);
			this.Controls.Add(this.MasterTimeoutBox);
			this.Controls.Add(this.MasterTimeoutLabel);
			this.Controls.Add(this.MasterServerPortBox);
			this.Controls.Add(this.MasterServerPortLabel);
			this.Controls.Add(this.MasterServerIPBox);
			this.Controls.Add(this.MasterServerIPLabel);
			this.ForeColor = System.Drawing.Color.Gainsboro;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Advanced";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Advanced Options";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// OKButton has no DialogResult of its own. The dialog stays open on any return before the
		/// last line, keeping what the user typed.
		/// </summary>
		private void OKButton_Click(object sender, System.EventArgs e)
		{
			// Nothing changes until every field holds a value the browser can use
			IPAddress MasterAddress;
			int MasterPort;
			int MasterTimeout;
			int ServerTimeout;
			int MaxThreads;
			int DisplayInterval;
			// The || chain stops at the first field that fails. An empty box fails TryParse, so a
			// blank port or thread count sends control to the message.
			if (!IPAddress.TryParse(this.MasterServerIPBox.Text, out MasterAddress)
				|| !Int32.TryParse(this.MasterServerPortBox.Text, out MasterPort)
				|| !Int32.TryParse(this.MasterTimeoutBox.Text, out MasterTimeout)
				|| !Int32.TryParse(this.ServerTimeoutBox.Text, out ServerTimeout)
				|| !Int32.TryParse(this.MaxThreadsBox.Text, out MaxThreads)
				|| !Int32.TryParse(this.DisplayIntervalBox.Text, out DisplayInterval))
			{
				MessageBox.Show("Every field must be filled in!\n\nThe master server needs an IP address, and every other field a whole number.", "ServerBrowse", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Nothing has been assigned yet, so a rejected OK leaves all seven settings
				// unchanged.
				return;
			}

			// Apply them all
			ServerBrowse.MasterServerIP = this.MasterServerIPBox.Text;
			// The address above is stored as the typed text. The numbers are stored as the values
			// parsed by the check.
			ServerBrowse.MasterServerPort = MasterPort;
			ServerBrowse.MasterServerQueryThreadTimeout = MasterTimeout;
			ServerBrowse.ServerEnumQueryThreadTimeout = ServerTimeout;
			ServerBrowse.ServerEnumMaxThreads = MaxThreads;
			ServerBrowse.DisplayUpdateInterval = DisplayInterval;
			ServerBrowse.ExitOnGameLaunch = this.ExitOnLaunchBox.Checked;

			StatusLabel.Text = "Advanced options applied, master server " + ServerBrowse.MasterServerIP + ":" + Convert.ToString(ServerBrowse.MasterServerPort);
			// Repaints the label now rather than waiting for the main window's next paint.
			StatusLabel.Refresh();
			// Setting DialogResult on a modal form closes it and returns OK to the ShowDialog
			// caller.
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		} // End of OKButton_Click
	} // End of Advanced class
} // End of ServerBrowse namespace
