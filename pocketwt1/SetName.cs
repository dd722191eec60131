/*
 * Asks for a profile name and returns it in the public result field, which cancel sets to null. Ok
 * accepts the text only when it is at most eight characters and has no spaces; otherwise the
 * dialog stays open.
 */
namespace pocketwt1
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using Microsoft.WindowsCE.Forms;
	using wt1c;

	public class SetName : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label title;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox profilename;
		private System.Windows.Forms.Button okayButton;
		private System.Windows.Forms.Button cancelButton;
		private Microsoft.WindowsCE.Forms.InputPanel sipControl;

		public string result = null;

		public SetName()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Pre-fills both the box and result with the suggested name.
		/// </summary>
		public SetName(string name)
		{
			InitializeComponent();
			this.result = name;
			this.profilename.Text = name;
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Forms
		/// designer support. Do not change the contents 
		/// of this method.
		/// </summary>
		private void InitializeComponent()
		{       
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.title = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.profilename = new System.Windows.Forms.TextBox();
			this.okayButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.sipControl = new Microsoft.WindowsCE.Forms.InputPanel();
			// 
			// title
			// 
			this.title.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular);
			this.title.Location = new System.Drawing.Point(8, 8);
			this.title.Size = new System.Drawing.Size(224, 32);
			this.title.Text = "Name Profile";
			this.title.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 112);
			this.label1.Size = new System.Drawing.Size(224, 104);
			this.label1.Text = "Please provide a name for this profile.  This does not effect the settings used by" +
				" the camera, however it helps you to keep track of each entry in your library.  P" +
				"rofile names must be eight characters or less and contain no spaces.";
			// 
			// profilename
			// 
			this.profilename.Location = new System.Drawing.Point(32, 48);
			this.profilename.Size = new System.Drawing.Size(176, 20);
			this.profilename.Text = "";
			this.profilename.GotFocus += new System.EventHandler(this.showSip);
			// 
			// okayButton
			// 
			this.okayButton.Location = new System.Drawing.Point(32, 80);
			this.okayButton.Size = new System.Drawing.Size(104, 20);
			this.okayButton.Text = "Ok";
			this.okayButton.Click += new System.EventHandler(this.okayButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(144, 80);
			this.cancelButton.Size = new System.Drawing.Size(64, 20);
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// SetName
			// 
			this.ControlBox = false;
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okayButton);
			this.Controls.Add(this.profilename);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.title);

			this.Menu = this.mainMenu1;
			this.Text = "Name Profile";

		}	                        



		#endregion

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			this.result = null;
			this.Close();
		}

		/// <summary>
		/// Length is checked first. Example: "my net" has six characters and passes, then its space
		/// becomes "my_net" in the box, and the user must press Ok again to accept it.
		/// </summary>
		private void okayButton_Click(object sender, System.EventArgs e)
		{
			if (this.profilename.Text.Length > 8)
			{
				MessageBox.Show("Please select a profile name that is eight characters or shorter.", "Name too Long");
				return;
			}
			else if (this.profilename.Text.IndexOf(" ") != -1)
			{
				this.profilename.Text = this.profilename.Text.Replace(" ", "_");
				MessageBox.Show("Profile names may not contain space characters!", "Illegal characters");
				return;
			}

			this.result = this.profilename.Text;
			this.Close();
		}

		/// <summary>
		/// Shows the soft input panel when the name box takes focus.
		/// </summary>
		private void showSip(object sender, System.EventArgs e)
		{
			this.sipControl.Enabled = true;
		}
	}
}
