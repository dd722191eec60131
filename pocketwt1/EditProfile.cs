/*
 * Lets the user edit one camera profile (a wt1file) on three tabs for wireless, TCP/IP and FTP
 * settings. A constructor picks the profile, and the Load handler copies its values into the
 * controls and fills the FTP user list. The check box and radio button handlers keep dependent
 * fields enabled or disabled as those values are set or changed. Save checks the fields in tab
 * order and writes each one into setup as it passes; the first failure shows a message and leaves
 * the form open. Cancel sets setup to null and closes, so the caller reads setup after the form
 * closes to tell a save from a cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using wt1c;

namespace pocketwt1
{
	/// <summary>
	/// This class is the editor for modifying the wt-1's autostored profiles
	/// </summary>
	public class EditProfile : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TabControl ProfileEditor;
		private System.Windows.Forms.TabPage Wireless;
		private System.Windows.Forms.TabPage TCPIP;
		private System.Windows.Forms.Label ssidLabel;
		private System.Windows.Forms.TextBox ssid;
		private System.Windows.Forms.Label netTypeLabel;
		private System.Windows.Forms.RadioButton modeInfrastructure;
		private System.Windows.Forms.RadioButton modeAdHoc;
		private System.Windows.Forms.Label channelLabel;
		private System.Windows.Forms.Button ssidHelp;
		private System.Windows.Forms.Button modeHelp;
		private System.Windows.Forms.Button channelHelp;
		private System.Windows.Forms.CheckBox wepEnable;
		private System.Windows.Forms.Label wepKeyLabel;
		private System.Windows.Forms.TextBox wepKey;
		private System.Windows.Forms.Button wepEnableHelp;
		private System.Windows.Forms.Button wepKeyHelp;
		private System.Windows.Forms.Label help;
		private System.Windows.Forms.Label IPAddressLabel;
		private System.Windows.Forms.TextBox IpAddress;
		private System.Windows.Forms.Button ipaHelp;
		private System.Windows.Forms.Label SubnetLabel;
		private System.Windows.Forms.TextBox SubnetMask;
		private System.Windows.Forms.Button subnetHelp;
		private System.Windows.Forms.CheckBox UseGateway;
		private System.Windows.Forms.TextBox gateway;
		private System.Windows.Forms.CheckBox useDns;
		private System.Windows.Forms.TextBox dns;
		private System.Windows.Forms.Button gatewayHelp;
		private System.Windows.Forms.Button dnsHelp;
		private System.Windows.Forms.Label serverAddressLabel;
		private System.Windows.Forms.TextBox serverAddress;
		private System.Windows.Forms.Button serverAddressHelp;
		private System.Windows.Forms.Label serverPathLabel;
		private System.Windows.Forms.TextBox serverPath;
		private System.Windows.Forms.Button serverPathHelp;
		private System.Windows.Forms.ComboBox username;
		private System.Windows.Forms.Label usernameLabel;
		private System.Windows.Forms.Button usernameHelp;
		private System.Windows.Forms.NumericUpDown channel;
		private System.Windows.Forms.TabPage FTP;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.CheckBox useDhcp;
		private System.Windows.Forms.Button dhcpHelp;
		private System.Windows.Forms.MenuItem saveButton;
		private System.Windows.Forms.MenuItem cancelButton;
		/// <summary>
		/// Soft input panel: showSip enables it when a text box gets focus, and Help_Click disables
		/// it before showing a help message.
		/// </summary>
		private InputPanel sipControl;

		#region Results
		/// <summary>
		/// Results of the edit - contains the new profile
		/// that the user has just edited.  This can be null
		/// as well, so be sure to check if the value
		/// is null after the form is closed.  If it IS
		/// null, then the user canceled the changes.
		/// </summary>
		public wt1file setup;
		#endregion

		/// <summary>
		/// Constructor - sets up default values from the user's camera
		/// </summary>
		public EditProfile()
		{
			// The controls must exist before Load runs, and Load reads setup, so setup has to be
			// assigned here before the form is shown.
			InitializeComponent();
            // Starts from the profile returned by autoconfigure.getCurrent rather than an empty
            // one.
            setup = autoconfigure.getCurrent();
		}

		/// <summary>
		/// Basic constructor - allows for the editing or setting of
		/// the values in a particular wt1file object
		/// </summary>
		/// <param name="setupval">this will be initialized from this file if it is not null, else from a new empty profile</param>
		public EditProfile(wt1file setupval)
		{
			InitializeComponent();
			// A null argument becomes a fresh wt1file, so the Load handler and saveResults always
			// have an object to read and write.
			setup = (setupval != null) ? setupval : new wt1file();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}

		#region Windows Forms Designer Generated Code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ProfileEditor = new System.Windows.Forms.TabControl();
			this.Wireless = new System.Windows.Forms.TabPage();
			this.wepKeyHelp = new System.Windows.Forms.Button();
			this.wepEnableHelp = new System.Windows.Forms.Button();
			this.wepKey = new System.Windows.Forms.TextBox();
			this.wepKeyLabel = new System.Windows.Forms.Label();
			this.wepEnable = new System.Windows.Forms.CheckBox();
			this.channelHelp = new System.Windows.Forms.Button();
			this.modeHelp = new System.Windows.Forms.Button();
			this.ssidHelp = new System.Windows.Forms.Button();
			this.channel = new System.Windows.Forms.NumericUpDown();
			this.channelLabel = new System.Windows.Forms.Label();
			this.modeAdHoc = new System.Windows.Forms.RadioButton();
			this.modeInfrastructure = new System.Windows.Forms.RadioButton();
			this.netTypeLabel = new System.Windows.Forms.Label();
			this.ssid = new System.Windows.Forms.TextBox();
			this.ssidLabel = new System.Windows.Forms.Label();
			this.TCPIP = new System.Windows.Forms.TabPage();
			this.dhcpHelp = new System.Windows.Forms.Button();
			this.useDhcp = new System.Windows.Forms.CheckBox();
			this.dnsHelp = new System.Windows.Forms.Button();
			this.gatewayHelp = new System.Windows.Forms.Button();
			this.dns = new System.Windows.Forms.TextBox();
			this.useDns = new System.Windows.Forms.CheckBox();
			this.gateway = new System.Windows.Forms.TextBox();
			this.UseGateway = new System.Windows.Forms.CheckBox();
			this.subnetHelp = new System.Windows.Forms.Button();
			this.SubnetMask = new System.Windows.Forms.TextBox();
			this.SubnetLabel = new System.Windows.Forms.Label();
			this.ipaHelp = new System.Windows.Forms.Button();
			this.IpAddress = new System.Windows.Forms.TextBox();
			this.IPAddressLabel = new System.Windows.Forms.Label();
			this.FTP = new System.Windows.Forms.TabPage();
			this.usernameHelp = new System.Windows.Forms.Button();
			this.usernameLabel = new System.Windows.Forms.Label();
			this.username = new System.Windows.Forms.ComboBox();
			this.serverPathHelp = new System.Windows.Forms.Button();
			this.serverPath = new System.Windows.Forms.TextBox();
			this.serverPathLabel = new System.Windows.Forms.Label();
			this.serverAddressHelp = new System.Windows.Forms.Button();
			this.serverAddress = new System.Windows.Forms.TextBox();
			this.serverAddressLabel = new System.Windows.Forms.Label();
			this.help = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.saveButton = new System.Windows.Forms.MenuItem();
			this.cancelButton = new System.Windows.Forms.MenuItem();
			this.sipControl = new Microsoft.WindowsCE.Forms.InputPanel();
			// 
			// ProfileEditor
			// 
			this.ProfileEditor.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.Wireless,
																						this.TCPIP,
																						this.FTP});
			this.ProfileEditor.SelectedIndex = 0;
			this.ProfileEditor.Size = new System.Drawing.Size(240, 184);
			// 
			// Wireless
			// 
			this.Wireless.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.wepKeyHelp,
																				   this.wepEnableHelp,
																				   this.wepKey,
																				   this.wepKeyLabel,
																				   this.wepEnable,
																				   this.channelHelp,
																				   this.modeHelp,
																				   this.ssidHelp,
																				   this.channel,
																				   this.channelLabel,
																				   this.modeAdHoc,
																				   this.modeInfrastructure,
																				   this.netTypeLabel,
																				   this.ssid,
																				   this.ssidLabel});
			this.Wireless.Location = new System.Drawing.Point(4, 4);
			this.Wireless.Size = new System.Drawing.Size(232, 158);
			this.Wireless.Text = "Wireless";
			// 
			// wepKeyHelp
			// 
			this.wepKeyHelp.Location = new System.Drawing.Point(208, 124);
			this.wepKeyHelp.Size = new System.Drawing.Size(16, 20);
			this.wepKeyHelp.Text = "?";
			this.wepKeyHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// wepEnableHelp
			// 
			this.wepEnableHelp.Location = new System.Drawing.Point(208, 104);
			this.wepEnableHelp.Size = new System.Drawing.Size(16, 20);
			this.wepEnableHelp.Text = "?";
			this.wepEnableHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// wepKey
			// 
			this.wepKey.Location = new System.Drawing.Point(64, 124);
			this.wepKey.Size = new System.Drawing.Size(136, 20);
			this.wepKey.Text = "";
			this.wepKey.LostFocus += new System.EventHandler(this.wepKey_LostFocus);
			this.wepKey.GotFocus += new System.EventHandler(this.showSip);
			// 
			// wepKeyLabel
			// 
			this.wepKeyLabel.Location = new System.Drawing.Point(32, 128);
			this.wepKeyLabel.Size = new System.Drawing.Size(32, 16);
			this.wepKeyLabel.Text = "Key:";
			// 
			// wepEnable
			// 
			this.wepEnable.Checked = true;
			this.wepEnable.CheckState = System.Windows.Forms.CheckState.Checked;
			this.wepEnable.Location = new System.Drawing.Point(8, 104);
			this.wepEnable.Size = new System.Drawing.Size(128, 20);
			this.wepEnable.Text = "Enable Encryption";
			this.wepEnable.CheckStateChanged += new System.EventHandler(this.wepEnable_CheckStateChanged);
			// 
			// channelHelp
			// 
			this.channelHelp.Location = new System.Drawing.Point(208, 72);
			this.channelHelp.Size = new System.Drawing.Size(16, 20);
			this.channelHelp.Text = "?";
			this.channelHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// modeHelp
			// 
			this.modeHelp.Location = new System.Drawing.Point(208, 32);
			this.modeHelp.Size = new System.Drawing.Size(16, 20);
			this.modeHelp.Text = "?";
			this.modeHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// ssidHelp
			// 
			this.ssidHelp.Location = new System.Drawing.Point(208, 8);
			this.ssidHelp.Size = new System.Drawing.Size(16, 20);
			this.ssidHelp.Text = "?";
			this.ssidHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// channel
			// 
			this.channel.Location = new System.Drawing.Point(112, 72);
			this.channel.Maximum = new System.Decimal(new int[] {
																	13,
																	0,
																	0,
																	0});
			this.channel.Minimum = new System.Decimal(new int[] {
																	1,
																	0,
																	0,
																	0});
			this.channel.Size = new System.Drawing.Size(80, 20);
			this.channel.Value = new System.Decimal(new int[] {
																  1,
																  0,
																  0,
																  0});
			// 
			// channelLabel
			// 
			this.channelLabel.Location = new System.Drawing.Point(48, 75);
			this.channelLabel.Size = new System.Drawing.Size(56, 13);
			this.channelLabel.Text = "Channel:";
			// 
			// modeAdHoc
			// 
			this.modeAdHoc.Checked = true;
			this.modeAdHoc.Location = new System.Drawing.Point(48, 52);
			this.modeAdHoc.Size = new System.Drawing.Size(64, 20);
			this.modeAdHoc.Text = "Ad-Hoc";
			this.modeAdHoc.CheckedChanged += new System.EventHandler(this.modeAdHoc_CheckedChanged);
			// 
			// modeInfrastructure
			// 
			this.modeInfrastructure.Location = new System.Drawing.Point(48, 32);
			this.modeInfrastructure.Size = new System.Drawing.Size(96, 20);
			this.modeInfrastructure.Text = "Infrastructure";
			// 
			// netTypeLabel
			// 
			this.netTypeLabel.Location = new System.Drawing.Point(8, 35);
			this.netTypeLabel.Size = new System.Drawing.Size(40, 16);
			this.netTypeLabel.Text = "Mode:";
			// 
			// ssid
			// 
			this.ssid.Location = new System.Drawing.Point(48, 8);
			this.ssid.Size = new System.Drawing.Size(152, 20);
			this.ssid.Text = "";
			this.ssid.GotFocus += new System.EventHandler(this.showSip);
			// 
			// ssidLabel
			// 
			this.ssidLabel.Location = new System.Drawing.Point(8, 12);
			this.ssidLabel.Size = new System.Drawing.Size(40, 16);
			this.ssidLabel.Text = "SSID:";
			// 
			// TCPIP
			// 
			this.TCPIP.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.dhcpHelp,
																				this.useDhcp,
																				this.dnsHelp,
																				this.gatewayHelp,
																				this.dns,
																				this.useDns,
																				this.gateway,
																				this.UseGateway,
																				this.subnetHelp,
																				this.SubnetMask,
																				this.SubnetLabel,
																				this.ipaHelp,
																				this.IpAddress,
																				this.IPAddressLabel});
			this.TCPIP.Location = new System.Drawing.Point(4, 4);
			this.TCPIP.Size = new System.Drawing.Size(232, 158);
			this.TCPIP.Text = "TCP/IP";
			// 
			// dhcpHelp
			// 
			this.dhcpHelp.Location = new System.Drawing.Point(208, 88);
			this.dhcpHelp.Size = new System.Drawing.Size(16, 20);
			this.dhcpHelp.Text = "?";
			this.dhcpHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// useDhcp
			// 
			this.useDhcp.Location = new System.Drawing.Point(8, 88);
			this.useDhcp.Size = new System.Drawing.Size(200, 20);
			this.useDhcp.Text = "Obtain Automatically (DHCP)";
			this.useDhcp.CheckStateChanged += new System.EventHandler(this.useDhcp_CheckStateChanged);
			// 
			// dnsHelp
			// 
			this.dnsHelp.Location = new System.Drawing.Point(208, 136);
			this.dnsHelp.Size = new System.Drawing.Size(16, 20);
			this.dnsHelp.Text = "?";
			this.dnsHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// gatewayHelp
			// 
			this.gatewayHelp.Location = new System.Drawing.Point(208, 112);
			this.gatewayHelp.Size = new System.Drawing.Size(16, 20);
			this.gatewayHelp.Text = "?";
			this.gatewayHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// dns
			// 
			this.dns.Enabled = false;
			this.dns.Location = new System.Drawing.Point(88, 136);
			this.dns.Size = new System.Drawing.Size(112, 20);
			this.dns.Text = "";
			this.dns.GotFocus += new System.EventHandler(this.showSip);
			// 
			// useDns
			// 
			this.useDns.Location = new System.Drawing.Point(8, 136);
			this.useDns.Size = new System.Drawing.Size(80, 20);
			this.useDns.Text = "DNS:";
			this.useDns.CheckStateChanged += new System.EventHandler(this.useDns_CheckStateChanged);
			// 
			// gateway
			// 
			this.gateway.Location = new System.Drawing.Point(88, 112);
			this.gateway.Size = new System.Drawing.Size(112, 20);
			this.gateway.Text = "";
			this.gateway.GotFocus += new System.EventHandler(this.showSip);
			// 
			// UseGateway
			// 
			this.UseGateway.Location = new System.Drawing.Point(8, 112);
			this.UseGateway.Size = new System.Drawing.Size(80, 20);
			this.UseGateway.Text = "Gateway:";
			this.UseGateway.CheckStateChanged += new System.EventHandler(this.UseGateway_CheckStateChanged);
			// 
			// subnetHelp
			// 
			this.subnetHelp.Location = new System.Drawing.Point(208, 64);
			this.subnetHelp.Size = new System.Drawing.Size(16, 20);
			this.subnetHelp.Text = "?";
			this.subnetHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// SubnetMask
			// 
			this.SubnetMask.Location = new System.Drawing.Point(8, 64);
			this.SubnetMask.Size = new System.Drawing.Size(192, 20);
			this.SubnetMask.Text = "";
			this.SubnetMask.GotFocus += new System.EventHandler(this.showSip);
			// 
			// SubnetLabel
			// 
			this.SubnetLabel.Location = new System.Drawing.Point(8, 48);
			this.SubnetLabel.Size = new System.Drawing.Size(80, 16);
			this.SubnetLabel.Text = "Subnet Mask:";
			// 
			// ipaHelp
			// 
			this.ipaHelp.Location = new System.Drawing.Point(208, 24);
			this.ipaHelp.Size = new System.Drawing.Size(16, 20);
			this.ipaHelp.Text = "?";
			this.ipaHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// IpAddress
			// 
			this.IpAddress.Location = new System.Drawing.Point(8, 24);
			this.IpAddress.Size = new System.Drawing.Size(192, 20);
			this.IpAddress.Text = "";
			this.IpAddress.GotFocus += new System.EventHandler(this.showSip);
			// 
			// IPAddressLabel
			// 
			this.IPAddressLabel.Location = new System.Drawing.Point(8, 8);
			this.IPAddressLabel.Size = new System.Drawing.Size(120, 16);
			this.IPAddressLabel.Text = "Camera\'s IP Address:";
			// 
			// FTP
			// 
			this.FTP.Controls.AddRange(new System.Windows.Forms.Control[] {
																			  this.usernameHelp,
																			  this.usernameLabel,
																			  this.username,
																			  this.serverPathHelp,
																			  this.serverPath,
																			  this.serverPathLabel,
																			  this.serverAddressHelp,
																			  this.serverAddress,
																			  this.serverAddressLabel});
			this.FTP.Location = new System.Drawing.Point(4, 4);
			this.FTP.Size = new System.Drawing.Size(232, 158);
			this.FTP.Text = "FTP";
			// 
			// usernameHelp
			// 
			this.usernameHelp.Location = new System.Drawing.Point(208, 120);
			this.usernameHelp.Size = new System.Drawing.Size(16, 20);
			this.usernameHelp.Text = "?";
			this.usernameHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// usernameLabel
			// 
			this.usernameLabel.Location = new System.Drawing.Point(8, 104);
			this.usernameLabel.Size = new System.Drawing.Size(100, 16);
			this.usernameLabel.Text = "FTP User:";
			// 
			// username
			// 
			this.username.Location = new System.Drawing.Point(8, 120);
			this.username.Size = new System.Drawing.Size(192, 21);
			// 
			// serverPathHelp
			// 
			this.serverPathHelp.Location = new System.Drawing.Point(208, 72);
			this.serverPathHelp.Size = new System.Drawing.Size(16, 20);
			this.serverPathHelp.Text = "?";
			this.serverPathHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// serverPath
			// 
			this.serverPath.Location = new System.Drawing.Point(8, 72);
			this.serverPath.Size = new System.Drawing.Size(192, 20);
			this.serverPath.Text = "";
			this.serverPath.GotFocus += new System.EventHandler(this.showSip);
			// 
			// serverPathLabel
			// 
			this.serverPathLabel.Location = new System.Drawing.Point(8, 56);
			this.serverPathLabel.Size = new System.Drawing.Size(100, 16);
			this.serverPathLabel.Text = "FTP Server Path:";
			// 
			// serverAddressHelp
			// 
			this.serverAddressHelp.Location = new System.Drawing.Point(208, 24);
			this.serverAddressHelp.Size = new System.Drawing.Size(16, 20);
			this.serverAddressHelp.Text = "?";
			this.serverAddressHelp.Click += new System.EventHandler(this.Help_Click);
			// 
			// serverAddress
			// 
			this.serverAddress.Location = new System.Drawing.Point(8, 24);
			this.serverAddress.Size = new System.Drawing.Size(192, 20);
			this.serverAddress.Text = "";
			this.serverAddress.GotFocus += new System.EventHandler(this.showSip);
			// 
			// serverAddressLabel
			// 
			this.serverAddressLabel.Location = new System.Drawing.Point(8, 8);
			this.serverAddressLabel.Size = new System.Drawing.Size(112, 16);
			this.serverAddressLabel.Text = "FTP Server Address:";
			// 
			// help
			// 
			this.help.Location = new System.Drawing.Point(8, 192);
			this.help.Size = new System.Drawing.Size(232, 72);
			this.help.Text = "Tap the \'?\' button beside any field for a short description of its meaning.  This" +
				" panel will be used to display those messages.";
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.saveButton);
			this.mainMenu1.MenuItems.Add(this.cancelButton);
			// 
			// saveButton
			// 
			this.saveButton.Text = "Save";
			this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// EditProfile
			// 
			this.ControlBox = false;
			this.Controls.Add(this.help);
			this.Controls.Add(this.ProfileEditor);
			this.Menu = this.mainMenu1;
			this.Text = "Edit WT-1 Profile";
			this.Load += new System.EventHandler(this.EditProfile_Load);

		}
		#endregion

		/// <summary>
		/// Setting Checked or CheckState below fires the change handlers, so enabled states follow
		/// the profile. For example, the designer checks wepEnable and modeAdHoc; a profile with
		/// WEP off unchecks wepEnable and disables wepKey, and an infrastructure profile unchecks
		/// modeAdHoc and disables channel.
		/// </summary>
		private void EditProfile_Load(object sender, System.EventArgs e)
		{
			// setup the UI
			ssid.Text = setup.WvLanEssId;
			// A true WvLanMode means ad-hoc; both radio buttons are set explicitly rather than
			// relying on the group.
			modeAdHoc.Checked = setup.WvLanMode;
			modeInfrastructure.Checked = !setup.WvLanMode;
			// The channel control accepts 1 to 13 as set in InitializeComponent, so the stored
			// channel must fall in that range.
			channel.Value = setup.WvLanChannel;
			// The ASCII key wins over the hex key; if WEP is on but both are empty, the key box
			// stays blank.
			if (!setup.WvLanIsWepOn)
				wepEnable.CheckState = System.Windows.Forms.CheckState.Unchecked;
			else if (setup.WvLanWepKeyCodeAscii.Length != 0)
				wepKey.Text = setup.WvLanWepKeyCodeAscii;
			else if (setup.WvLanWepKeyCodeHex.Length != 0)
				wepKey.Text = setup.WvLanWepKeyCodeHex;
			IpAddress.Text = setup.LocalIpAddress;
			SubnetMask.Text = setup.SubnetMask;
			// Checking this fires useDhcp_CheckStateChanged, which disables the static address
			// fields.
			useDhcp.CheckState = setup.IsDhcpOn ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked;
			gateway.Text = setup.GatewayIpAddress;
			UseGateway.CheckState = setup.IsGatewayUse ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked;
			dns.Text = setup.DnsIpAddress;
			useDns.CheckState = setup.IsDnsUse ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked;
			serverAddress.Text = setup.FtpServerName;
			serverPath.Text = setup.FtpServerPath;

			// Each existing local user becomes one entry in the FTP user combo box.
			string[] usernames = autoconfigure.getUsers();
			foreach (string name in usernames)
				username.Items.Add(name);

			// With no users, offers the QuickUser dialog; a non-null entryname afterwards means a
			// user was entered and it is added to the list.
			if (usernames.Length == 0)
				if (MessageBox.Show("There were no local user profiles found on this device.  Would you like to create one now?","No Local Users",MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) == DialogResult.Yes) 
				{
					QuickUser eUser = new QuickUser();
					eUser.ShowDialog();
					eUser.Dispose();
					if (eUser.entryname != null)
						username.Items.Add(eUser.entryname);
				}
			// Any exception is swallowed. For example, with an empty list, SelectedIndex = 0
			// throws and the combo keeps no selection, which saveResults later meets as
			// SelectedIndex -1.
			try
			{
				if (setup.FtpUserName.Length != 0)
				{
					// Matches the stored user name against the list entries exactly, so a name
					// that differs only in case is treated as unknown.
					int index = username.Items.IndexOf(setup.FtpUserName);
					if (index != -1)
						username.SelectedIndex = index;
					else
						if (MessageBox.Show("The user in this file is not present in this server.\nWould you like to create it?","Unknown User",MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button2) == DialogResult.Yes) 
						{
							// Creates the user with the password stored in the profile, then
							// selects the new entry, which is the last item.
							autoconfigure.createUser(setup.FtpUserName,setup.FtpPassword);
							username.Items.Add(setup.FtpUserName);
							username.SelectedIndex = username.Items.Count - 1;
						}
						else
							username.SelectedIndex = 0;
					
				}
				else
					username.SelectedIndex = 0;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Channel can be edited only in ad-hoc mode; in infrastructure mode the control is
		/// disabled but its value is still saved.
		/// </summary>
		private void modeAdHoc_CheckedChanged(object sender, System.EventArgs e)
		{
			channel.Enabled = modeAdHoc.Checked;
		}

		private void wepEnable_CheckStateChanged(object sender, System.EventArgs e)
		{
			wepKey.Enabled = wepEnable.Checked;
		}

		/// <summary>
		/// The gateway box follows its check box; useDhcp_CheckStateChanged also writes this when
		/// DHCP is turned off.
		/// </summary>
		private void UseGateway_CheckStateChanged(object sender, System.EventArgs e)
		{
			gateway.Enabled = UseGateway.Checked;
		}

		private void useDns_CheckStateChanged(object sender, System.EventArgs e)
		{
			dns.Enabled = useDns.Checked;
		}

		/// <summary>
		/// Shared by every '?' button; the sender is compared with each button in turn to pick the
		/// text, and an unmatched sender leaves the help label unchanged.
		/// </summary>
		private void Help_Click(object sender, System.EventArgs e)
		{
			sipControl.Enabled = false;
			if (sender.Equals(ssidHelp))
				help.Text = "The SSID is the name of the network you want to work with.  This must be identical on all devices that you want to communicate.  Note that this IS case sensitive.";
			else if (sender.Equals(modeHelp))
				help.Text = "Ad-Hoc mode allows the camera to communicate directly with the PocketPC and is ideal for use in the field.  Use Infrastructure mode for connecting to larger networks.";
			else if (sender.Equals(channelHelp))
				help.Text = "The channel setting selects what frequency the WT-1 will use to transmit images.  Make sure that both the WT-1 and PocketPC are using the same channel.";
			else if (sender.Equals(wepEnableHelp))
				help.Text = "Encrypt communications between the camera and PocketPC to prevent others from intercepting images.  Enabling this improves security, however it can slow down throughput.";
			else if (sender.Equals(wepKeyHelp))
				help.Text = "This field stores the key used to perform encryption (if enabled).  This must be identical on all devices in order for them to communicate.";
			else if (sender.Equals(ipaHelp))
				help.Text = "The IP Address that the camera will use to communicate when connected to the network.  This value must be unique on the local network.";
			else if (sender.Equals(subnetHelp))
				help.Text = "Specifies the scope of the provided IP Address.  This value must be the same as other devices on the network.";
			else if (sender.Equals(dhcpHelp))
				help.Text = "Obtain all of the information on this page automatically from a router or gateway.  This is typically used for Infrastructure networks but not for Ad-Hoc networks.";
			else if (sender.Equals(gatewayHelp))
				help.Text = "The address of the gateway or router that is used to access other networks such as the internet.  Use this on Infrastructure networks that have internet access.";
			else if (sender.Equals(dnsHelp))
				help.Text = "The address of the server used to resolve domain names to IP Addresses.  Your ISP or network administrator should provide you with the proper value.";
			else if (sender.Equals(serverAddressHelp))
				help.Text = "The address of the FTP server that the files will be sent to.  In most cases this should be the IP Address of the PocketPC running PocketITP.";
			else if (sender.Equals(serverPathHelp))
				help.Text = "The relative path to navigate to once connected to the server.  This should normally be left blank unless you have an explicit need to use it.";
			else if (sender.Equals(usernameHelp))
				help.Text = "The local user account that will be used by this camera to log into the server.  The password will automatically be entered from the local database.";
		}

		private void wepKey_LostFocus(object sender, System.EventArgs e)
		{
			try
			{
				// Used only as a check: the return value is ignored, and any exception's message
				// is shown. Focus still moves on, and saveResults checks the key again through
				// setWepKey.
				wt1file.keyType(wepKey.Text);
			}
			catch (Exception tf)
			{
				// Newlines become spaces so the message reads as one line in the box.
				MessageBox.Show(tf.Message.Replace("\n"," "),"Invalid WEP Key!");
			}
		}

		/// <summary>
		/// With DHCP checked, every static field is disabled. Unchecking it restores the gateway
		/// and DNS boxes from their own check boxes rather than enabling them outright.
		/// </summary>
		private void useDhcp_CheckStateChanged(object sender, System.EventArgs e)
		{
			IpAddress.Enabled = !useDhcp.Checked;
			SubnetMask.Enabled = !useDhcp.Checked;
			UseGateway.Enabled = !useDhcp.Checked;
			useDns.Enabled = !useDhcp.Checked;
			if (useDhcp.Checked)
				gateway.Enabled = dns.Enabled = false;
			else
			{
				gateway.Enabled = UseGateway.Checked;
				dns.Enabled = useDns.Checked;
			}
		}

		private void saveButton_Click(object sender, System.EventArgs e)
		{
			// The form closes only if saveResults gets through every check.
			saveResults();
		}

		/// <summary>
		/// This method saves the user's selections into the setup object
		/// </summary>
		private void saveResults()
		{ 
			// Cancel is the only place that nulls setup, and it closes the form, so this guard has
			// nothing to write into.
			if (setup == null) return;

			// update the values from the form
			if (ssid.Text.Length != 0 && ssid.Text.IndexOf(" ") == -1)
				setup.WvLanEssId = ssid.Text;
			else
			{
				// Spaces are reported before emptiness; either way nothing more is saved and the
				// form stays open.
				if (ssid.Text.IndexOf(" ") != -1)
				{
					MessageBox.Show("SSIDs can not contain space characters!","SSID Error");
					return;
				}
				MessageBox.Show("Please enter a network name in the SSID field!","SSID Error");
				return;
			}
			setup.WvLanMode = modeAdHoc.Checked;
			setup.WvLanChannel = (int)channel.Value;
			setup.WvLanIsWepOn = wepEnable.Checked;
			// setWepKey returns false on a key it rejects. With WEP off, the key already in setup
			// is left untouched.
			if (wepEnable.Checked)
				if (!setup.setWepKey(wepKey.Text))
				{
					MessageBox.Show("The WT-1 uses either 64 or 128-bit keys - for hexidecimal entry the key should be exactly 10 or 26 digits long.","Invalid WEP Key");
					return;
				}
			// With DHCP on, the static address fields are neither checked nor copied, so setup
			// keeps its earlier gateway and DNS values.
			if (useDhcp.Checked)
				setup.IsDhcpOn = true;
			else
			{
				// Both an address that isAddressValid rejects and an empty box fail this check.
				if (!autoconfigure.isAddressValid(IpAddress.Text) || IpAddress.Text.Length == 0)
				{
					MessageBox.Show("Camera's IP Address must be a valid IP Address and not a domain name!","Camera's IP Address error!");
					return;
				}
				if (!autoconfigure.isAddressValid(SubnetMask.Text) || SubnetMask.Text.Length == 0)
				{
					MessageBox.Show("The subnet field must be in the proper format (eg 255.255.255.0)!","Subnet mask error!");
					return;
				}
				setup.IsGatewayUse = UseGateway.Checked;
				if (UseGateway.Checked)
				{
					if (gateway.Text.Length == 0 || !autoconfigure.isAddressValid(gateway.Text))
					{
						MessageBox.Show("The specified gateway address is not a valid IP Address!","Gateway Error");
						return;
					}
				}
				// The gateway text is stored even when the gateway is unused; it is only checked
				// when UseGateway is ticked. DNS below works the same way.
				setup.GatewayIpAddress = gateway.Text;
				setup.IsDnsUse = useDns.Checked;
				if (useDns.Checked)
				{
					if (dns.Text.Length == 0 || !autoconfigure.isAddressValid(dns.Text))
					{
						MessageBox.Show("The specified DNS address is not a valid IP Address!","DNS Error");
						return;
					}
				}
				setup.DnsIpAddress = dns.Text;
				setup.IsDhcpOn = false;
			}
			setup.FtpServerName = serverAddress.Text;
			setup.FtpServerPath = serverPath.Text;
			// No selection (for example after Load's swallowed exception) offers the QuickUser
			// dialog; No, or a dialog closed without a name, returns and keeps the form open.
			if (username.SelectedIndex == -1)
			{
				DialogResult resp = MessageBox.Show("You must select an existing user from the list.  Would you like to create one now?","Invalid User",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
				if (resp == DialogResult.No) return;
				QuickUser usr = new QuickUser();
				usr.ShowDialog();
				usr.Dispose();
				if (usr.entryname == null) return;
				// setup is replaced by what autoconfigure.getUser returns for the chosen name and
				// the profile edited so far.
				setup = autoconfigure.getUser(usr.entryname,setup);
			}
			else
				setup = autoconfigure.getUser((string)username.SelectedItem,setup);
			// Reached only when every check has passed.
			Close();
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			// Null tells the caller the edit was cancelled.
			setup = null;
			Close();
		}

		private void showSip(object sender, System.EventArgs e)
		{
			// Wired to GotFocus of the text boxes, so the soft keyboard appears when typing
			// starts.
			sipControl.Enabled = true;
		}
	}
}
