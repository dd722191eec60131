/*
 * A small dialog that collects a username and password and asks autoconfigure.createUser to make
 * the server account. On success it records the name in entryname and closes. The on-screen
 * keyboard is raised whenever either text box takes focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using wt1c;

namespace pocketwt1
{
	/// <summary>
	/// Summary description for QuickUser.
	/// </summary>
	public class QuickUser : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label usernameLabel;
		private System.Windows.Forms.TextBox username;
		private System.Windows.Forms.Label passwordLabel;
		private System.Windows.Forms.TextBox password;
		private System.Windows.Forms.Button saveUser;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label help;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.MainMenu mainMenu1;
		private Microsoft.WindowsCE.Forms.InputPanel sipControl;

		/// <summary>
		/// Stays null unless creation succeeds, so a caller reading it after the dialog closes can
		/// tell a created account from a cancel or a failure.
		/// </summary>
		public string entryname = null;

		public QuickUser()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.usernameLabel = new System.Windows.Forms.Label();
			this.username = new System.Windows.Forms.TextBox();
			this.passwordLabel = new System.Windows.Forms.Label();
			this.password = new System.Windows.Forms.TextBox();
			this.saveUser = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.help = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.sipControl = new Microsoft.WindowsCE.Forms.InputPanel();
			// 
			// usernameLabel
			// 
			this.usernameLabel.Location = new System.Drawing.Point(8, 40);
			this.usernameLabel.Size = new System.Drawing.Size(104, 16);
			this.usernameLabel.Text = "Username:";
			// 
			// username
			// 
			this.username.Location = new System.Drawing.Point(16, 56);
			this.username.Size = new System.Drawing.Size(208, 20);
			this.username.Text = "";
			this.username.GotFocus += new System.EventHandler(this.showSip);
			// 
			// passwordLabel
			// 
			this.passwordLabel.Location = new System.Drawing.Point(8, 88);
			this.passwordLabel.Size = new System.Drawing.Size(100, 16);
			this.passwordLabel.Text = "Password:";
			// 
			// password
			// 
			this.password.Location = new System.Drawing.Point(16, 104);
			this.password.Size = new System.Drawing.Size(208, 20);
			this.password.Text = "";
			this.password.GotFocus += new System.EventHandler(this.showSip);
			// 
			// saveUser
			// 
			this.saveUser.Location = new System.Drawing.Point(24, 136);
			this.saveUser.Size = new System.Drawing.Size(104, 32);
			this.saveUser.Text = "Save";
			this.saveUser.Click += new System.EventHandler(this.saveUser_Click);
			// 
			// cancel
			// 
			this.cancel.Location = new System.Drawing.Point(136, 136);
			this.cancel.Size = new System.Drawing.Size(80, 32);
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.cancel_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular);
			this.label1.Location = new System.Drawing.Point(24, 8);
			this.label1.Size = new System.Drawing.Size(184, 24);
			this.label1.Text = "Create User";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// help
			// 
			this.help.Location = new System.Drawing.Point(16, 184);
			this.help.Size = new System.Drawing.Size(208, 72);
			this.help.Text = "Quickly create a user account on the server for use with the WT-1.  If you want access to the other options please use the PocketITP User Editor.";
			// 
			// QuickUser
			// 
			this.Controls.Add(this.help);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.saveUser);
			this.Controls.Add(this.password);
			this.Controls.Add(this.passwordLabel);
			this.Controls.Add(this.username);
			this.Controls.Add(this.usernameLabel);
			this.Menu = this.mainMenu1;
			this.Text = "Create User";
		}
		#endregion

		private void cancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Both fields must be non-empty, and the username is checked first. If createUser fails,
		/// the dialog stays open so the user can try again.
		/// </summary>
		private void saveUser_Click(object sender, System.EventArgs e)
		{
			if(username.Text.Length == 0) {
				MessageBox.Show("Please enter a value into the username field!", "Username Error");
				return;
			}
			else if(password.Text.Length == 0) {
				MessageBox.Show("Please enter a value into the password field!", "Password Error");
				return;
			}
			else {
				if(!autoconfigure.createUser(username.Text, password.Text)) {
					MessageBox.Show("Could not generate user profile!", "Error");
					return;
				}
				else entryname = username.Text;
			}
			Close();
		}

		private void showSip(object sender, System.EventArgs e)
		{
			// Shared GotFocus handler for both text boxes; enabling the InputPanel shows the soft
			// keyboard, and nothing here hides it again.
			sipControl.Enabled = true;
		}
	}
}
