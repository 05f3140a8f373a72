// Info: the dialog behind the main form's "Info" button. It tells what the program is, the uses of
// the list that no button tells, and the main window's current status.
using System;
using System.Windows.Forms;

//===============================================================================
//								INFO CLASS
//===============================================================================


namespace ServerBrowse
{
	/// <summary>
	/// Modal dialog that shows a copy of the main window's status text. The copy is taken when the
	/// dialog is built and does not follow later changes.
	/// </summary>
	public class Info : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label TitleLabel;
		private System.Windows.Forms.Label AboutLabel;
		private System.Windows.Forms.Label UsageLabel;
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Button OKButton;

		/// <summary>
		/// The main label is read once here and not kept.
		/// </summary>
		public Info(System.Windows.Forms.Label MainStatusLabel)
		{
			InitializeComponent();

			// Show the main window's current status
			this.StatusLabel.Text = "Status: " + MainStatusLabel.Text;
		} // End of Info

		/// <summary>
		/// OK is both AcceptButton and CancelButton, so Enter and Escape both close the dialog with
		/// OK. StatusLabel gets its text from the constructor, after this method runs.
		/// </summary>
		private void InitializeComponent()
		{
			this.TitleLabel = new System.Windows.Forms.Label();
			this.AboutLabel = new System.Windows.Forms.Label();
			this.UsageLabel = new System.Windows.Forms.Label();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.OKButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// TitleLabel
			// 
			this.TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.TitleLabel.Location = new System.Drawing.Point(16, 16);
			this.TitleLabel.Name = "TitleLabel";
			this.TitleLabel.Size = new System.Drawing.Size(352, 24);
			this.TitleLabel.Text = "ServerBrowse";
			// 
			// AboutLabel
			// 
			this.AboutLabel.Location = new System.Drawing.Point(16, 48);
			this.AboutLabel.Name = "AboutLabel";
			this.AboutLabel.Size = new System.Drawing.Size(352, 32);
			this.AboutLabel.Text = "Lists the game's internet servers from its master server, with each server's details.";
			// 
			// UsageLabel
			// 
			this.UsageLabel.Location = new System.Drawing.Point(16, 88);
			this.UsageLabel.Name = "UsageLabel";
			this.UsageLabel.Size = new System.Drawing.Size(352, 56);
			this.UsageLabel.Text = "Double-click or Enter on a server joins it.\nSpace in the list changes its colour.\nA click on a column header sorts by that column.";
			// 
			// StatusLabel
			// 
			this.StatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.StatusLabel.ForeColor = System.Drawing.Color.WhiteSmoke;
			this.StatusLabel.Location = new System.Drawing.Point(16, 152);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(352, 24);
			// 
			// OKButton
			// 
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKButton.Location = new System.Drawing.Point(296, 184);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 0;
			this.OKButton.Text = "OK";
			// 
			// Info
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.CancelButton = this.OKButton;
			this.ClientSize = new System.Drawing.Size(384, 223);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.UsageLabel);
			this.Controls.Add(this.AboutLabel);
			this.Controls.Add(this.TitleLabel);
			this.ForeColor = System.Drawing.Color.Gainsboro;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Info";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Info";
			this.ResumeLayout(false);
		}
	} // End of Info class
} // End of ServerBrowse namespace
