/*
 * Drives the creation of a camera network profile from start to save. The static go method opens
 * the profile editor directly when exactly one adapter is reported. Otherwise it shows this
 * adapter picker, whose create buttons store a finished profile in result and close the form. go
 * then reads result, repeats the naming dialog until the name matches no existing profile, and
 * saves.
 */
namespace pocketwt1
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using wt1c;

	public class SelectAdapter : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ComboBox adapters;
		private System.Windows.Forms.Label adaptersLabel;
		private System.Windows.Forms.CheckBox onlyWireless;
		private System.Windows.Forms.Button goAdhoc;
		private System.Windows.Forms.Button goInfrastructure;
		private System.Windows.Forms.Label help;
		private System.Windows.Forms.Button goAuto;
		private System.Windows.Forms.Label createTitle;
		private System.Windows.Forms.Button helpAdapter;
		private System.Windows.Forms.Button helpWireless;
		private System.Windows.Forms.Button helpAdhoc;
		private System.Windows.Forms.Button helpInfra;
		private System.Windows.Forms.Button helpAuto;

		/// <summary>
		/// Stays null until a create path yields a profile; a null here makes go return null
		/// without asking for a name.
		/// </summary>
		protected wt1file result = null;

		public SelectAdapter()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.adapters = new System.Windows.Forms.ComboBox();
			this.adaptersLabel = new System.Windows.Forms.Label();
			this.onlyWireless = new System.Windows.Forms.CheckBox();
			this.goAdhoc = new System.Windows.Forms.Button();
			this.goInfrastructure = new System.Windows.Forms.Button();
			this.help = new System.Windows.Forms.Label();
			this.goAuto = new System.Windows.Forms.Button();
			this.createTitle = new System.Windows.Forms.Label();
			this.helpAdapter = new System.Windows.Forms.Button();
			this.helpWireless = new System.Windows.Forms.Button();
			this.helpAdhoc = new System.Windows.Forms.Button();
			this.helpInfra = new System.Windows.Forms.Button();
			this.helpAuto = new System.Windows.Forms.Button();
			// 
			// adapters
			// 
			this.adapters.Location = new System.Drawing.Point(8, 56);
			this.adapters.Size = new System.Drawing.Size(200, 21);
			// 
			// adaptersLabel
			// 
			this.adaptersLabel.Location = new System.Drawing.Point(8, 40);
			this.adaptersLabel.Size = new System.Drawing.Size(216, 16);
			this.adaptersLabel.Text = "Select Adapter PocketITP will use:";
			// 
			// onlyWireless
			// 
			this.onlyWireless.Checked = true;
			this.onlyWireless.CheckState = System.Windows.Forms.CheckState.Checked;
			this.onlyWireless.Location = new System.Drawing.Point(32, 80);
			this.onlyWireless.Size = new System.Drawing.Size(184, 20);
			this.onlyWireless.Text = "Only show wireless adapters";
			this.onlyWireless.CheckStateChanged += new System.EventHandler(this.onlyWireless_CheckStateChanged);
			// 
			// goAdhoc
			// 
			this.goAdhoc.Location = new System.Drawing.Point(8, 104);
			this.goAdhoc.Size = new System.Drawing.Size(200, 20);
			this.goAdhoc.Text = "Create Ad-Hoc Profile";
			this.goAdhoc.Click += new System.EventHandler(this.goAdhoc_Click);
			// 
			// goInfrastructure
			// 
			this.goInfrastructure.Location = new System.Drawing.Point(8, 128);
			this.goInfrastructure.Size = new System.Drawing.Size(200, 20);
			this.goInfrastructure.Text = "Create Infrastructure Profile";
			this.goInfrastructure.Click += new System.EventHandler(this.goInfrastructure_Click);
			// 
			// help
			// 
			this.help.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic);
			this.help.Location = new System.Drawing.Point(8, 184);
			this.help.Size = new System.Drawing.Size(224, 88);
			this.help.Text = "PocketITP will attempt to extract information from the selected adapter and provi" +
				"de you with a set of working defaults.  Please make sure that the PocketPC is co" +
				"nnected to the desired network!";
			// 
			// goAuto
			// 
			this.goAuto.Location = new System.Drawing.Point(8, 152);
			this.goAuto.Size = new System.Drawing.Size(200, 20);
			this.goAuto.Text = "Automatic";
			this.goAuto.Click += new System.EventHandler(this.goAuto_Click);
			// 
			// createTitle
			// 
			this.createTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular);
			this.createTitle.Location = new System.Drawing.Point(8, 8);
			this.createTitle.Size = new System.Drawing.Size(224, 20);
			this.createTitle.Text = "Create WT-1 Profile";
			this.createTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// helpAdapter
			// 
			this.helpAdapter.Location = new System.Drawing.Point(216, 56);
			this.helpAdapter.Size = new System.Drawing.Size(16, 20);
			this.helpAdapter.Text = "?";
			this.helpAdapter.Click += new System.EventHandler(this.helpButton);
			// 
			// helpWireless
			// 
			this.helpWireless.Location = new System.Drawing.Point(216, 80);
			this.helpWireless.Size = new System.Drawing.Size(16, 20);
			this.helpWireless.Text = "?";
			this.helpWireless.Click += new System.EventHandler(this.helpButton);
			// 
			// helpAdhoc
			// 
			this.helpAdhoc.Location = new System.Drawing.Point(216, 104);
			this.helpAdhoc.Size = new System.Drawing.Size(16, 20);
			this.helpAdhoc.Text = "?";
			this.helpAdhoc.Click += new System.EventHandler(this.helpButton);
			// 
			// helpInfra
			// 
			this.helpInfra.Location = new System.Drawing.Point(216, 128);
			this.helpInfra.Size = new System.Drawing.Size(16, 20);
			this.helpInfra.Text = "?";
			this.helpInfra.Click += new System.EventHandler(this.helpButton);
			// 
			// helpAuto
			// 
			this.helpAuto.Location = new System.Drawing.Point(216, 152);
			this.helpAuto.Size = new System.Drawing.Size(16, 20);
			this.helpAuto.Text = "?";
			this.helpAuto.Click += new System.EventHandler(this.helpButton);
			// 
			// SelectAdapter
			// 
			this.Controls.Add(this.helpAuto);
			this.Controls.Add(this.helpInfra);
			this.Controls.Add(this.helpAdhoc);
			this.Controls.Add(this.helpWireless);
			this.Controls.Add(this.helpAdapter);
			this.Controls.Add(this.createTitle);
			this.Controls.Add(this.goAuto);
			this.Controls.Add(this.help);
			this.Controls.Add(this.goInfrastructure);
			this.Controls.Add(this.goAdhoc);
			this.Controls.Add(this.onlyWireless);
			this.Controls.Add(this.adaptersLabel);
			this.Controls.Add(this.adapters);
			this.Text = "Select Adapter";
			this.Load += new System.EventHandler(this.SelectAdapter_Load);

		}
		#endregion

		/// <summary>
		/// Shared handler for all five question-mark buttons: it matches the sender against each
		/// button and rewrites the one help label, so a new help button needs both its Click wiring
		/// and a branch here.
		/// </summary>
		private void helpButton(object sender, System.EventArgs e)
		{
			if (sender.Equals(this.helpAdapter))
			{
				this.help.Text = "Please select the local network that the WT-1 will be connecting to.  Details from the selected adapter will automatically be entered into the form to simplify configuration.";
			}
			else if (sender.Equals(this.helpWireless))
			{
				this.help.Text = "When checked, the above adapters list will only show wireless adapters available to the PocketPC.  When unchecked, non-wireless adapters will also be shown.";
			}
			else if (sender.Equals(this.helpAdhoc))
			{
				this.help.Text = "Create an Ad-Hoc network profile.  Use this type of WiFi network when you want a direct connection between the WT-1 and this PocketPC without an existing network.";
			}
			else if (sender.Equals(this.helpInfra))
			{
				this.help.Text = "Create an Infrastructure network profile.  Use this type of WiFi network when you want to connect both the WT-1 and the PocketPC to an existing wireless network that allows multiple devices.";
			}
			else if (sender.Equals(this.helpAuto))
			{
				this.help.Text = "Have PocketITP attempt to automatically generate a .wt1 configuration file.  This will not always be able to extract sufficient information to work, however you will not be asked for any further information.";
			}
		}

		/// <summary>
		/// Returns the saved profile's name, or null if the user backs out of creating or naming
		/// it. With exactly one adapter the picker is skipped and the editor opens through its
		/// parameterless constructor.
		/// </summary>
		public static string go()
		{
			wt1file profile;
			if (autoconfigure.countAdapters() == 1)
			{
				EditProfile create = new EditProfile();
				create.ShowDialog();
				profile = create.setup;
			}
			else
			{
				SelectAdapter select = new SelectAdapter();
				select.ShowDialog();
				profile = select.result;
			}

			if (profile == null)
				return null;

			string[] used = autoconfigure.getProfiles();
			SetName name;

			// The suggestion starts as the profile's WvLanEssId; after a clash it becomes the
			// rejected name, so the user edits what they typed.
			string orig = profile.WvLanEssId;
			while (true)
			{
				name = new SetName(orig);
				name.ShowDialog();
				if (name.result == null)
					return null;

				// x is declared outside the loop so the test below can tell whether the scan
				// stopped on a match; the comparison is exact and case-sensitive. Example: with
				// used = {"home","lab"}, "lab" breaks at x = 1 and the prompt repeats, while
				// "lab2" runs x to 2, equal to Length, and ends the loop.
				int x;
				for (x=0; x<used.Length; x++)
				{
					if (used[x] == name.result)
					{
						orig = name.result;
						MessageBox.Show("The profile name " + orig + " is already being used.  Please select another.", "Duplicate Name");
						break;
					}
				}
				if (x == used.Length)
					break;
			}

			profile.name = name.result;

			profile.save();

			return profile.name;
		}


		/// <summary>
		/// The index is read before Clear because clearing drops the selection. Example: index 2
		/// was selected and the new list has two items, so 2 is out of range and item 0 is chosen;
		/// an empty list leaves nothing selected.
		/// </summary>
		private void updateList(bool wirelessOnly)
		{
			string[] choices = autoconfigure.getAdapters(wirelessOnly);
			int selection = this.adapters.SelectedIndex;

			this.adapters.Items.Clear();
			foreach (string one in choices)
				this.adapters.Items.Add(one);

			if (selection != -1 && selection < this.adapters.Items.Count)
				this.adapters.SelectedIndex = selection;
			else if (this.adapters.Items.Count > 0)
				this.adapters.SelectedIndex = 0;
		}

		private void goAdhoc_Click(object sender, System.EventArgs e)
		{
			wt1file attrib;
			// With no adapter selected, No is the default answer and abandons the click; Yes
			// starts from a new empty profile.
			if (this.adapters.SelectedIndex != -1)
			{
				attrib = autoconfigure.getCurrent((string)this.adapters.SelectedItem);
			}
			else
			{
				if (MessageBox.Show("PocketITP will not be able to extract any information from the system so you will have to enter everything manually.  Do you wish to continue?", "No Adapter Selected", MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
					return;

				attrib = new wt1file();
			}

			// Ad-hoc sets WvLanMode true and forces DHCP off; the infrastructure path sets it
			// false and leaves DHCP untouched.
			attrib.WvLanMode = true;
			attrib.IsDhcpOn = false;

			EditProfile create = new EditProfile(attrib);
			create.ShowDialog();
			// The editor's setup, null or not, becomes the result and the picker closes either
			// way.
			this.result = create.setup;
			this.Close();
		}

		private void goInfrastructure_Click(object sender, System.EventArgs e)
		{
			wt1file attrib;
			if (this.adapters.SelectedIndex != -1)
			{
				attrib = autoconfigure.getCurrent((string)this.adapters.SelectedItem);
			}
			else
			{
				if (MessageBox.Show("PocketITP will not be able to extract any information from the system so you will have to enter everything manually.  Do you wish to continue?", "No Adapter Selected", MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
					return;

				attrib = new wt1file();
			}

			attrib.WvLanMode = false;

			EditProfile create = new EditProfile(attrib);
			create.ShowDialog();
			this.result = create.setup;
			this.Close();
		}

		/// <summary>
		/// On failure the button is disabled so automatic generation cannot be retried, and the
		/// form stays open for the manual options.
		/// </summary>
		private void goAuto_Click(object sender, System.EventArgs e)
		{
			this.result = autoconfigure.automatic();

			if (this.result == null)
			{
				this.goAuto.Enabled = false;
				MessageBox.Show("Unable to generate automatic configuration!  Please use manual configuration options!", "Automatic Configuration");
			}
			else
			{
				MessageBox.Show("Your automatic configuration has been successfully generated!", "Success");
				this.Close();
			}
		}

		private void onlyWireless_CheckStateChanged(object sender, System.EventArgs e)
		{
			this.updateList(this.onlyWireless.Checked);
		}

		/// <summary>
		/// If no wireless adapters exist, unchecking the box raises CheckStateChanged, which
		/// reloads the list with every adapter.
		/// </summary>
		private void SelectAdapter_Load(object sender, System.EventArgs e)
		{
			this.updateList(true);
			if (this.adapters.Items.Count == 0)
			{
				this.onlyWireless.CheckState = System.Windows.Forms.CheckState.Unchecked;
			}
		}
	}
}
