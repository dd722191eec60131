/*
 * Drives the profile configurator's forms end to end and checks the files they leave in the
 * profile library, on the test storage card and among the server's users. Each test queues answers
 * on the fixture in the order its modal forms and message boxes will appear, then clicks a
 * control. The fixture's timer feeds those answers into the nested message loops while the click
 * is still running. A test ends with done, which fails if an answer went unused or if the recorded
 * titles and texts differ from the expected list. The last test also logs in to the running server
 * as a user that a form created.
 */
using System;
using System.IO;
using System.Windows.Forms;
using pocketwt1;
using wt1c;
using Xunit;

namespace tests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each one gets a fresh fixture with an empty
	/// library and card folder. Dispose closes any leftover forms and clears both again.
	/// </summary>
	public class form_tests : IDisposable
	{
		private form_fixture fx = new form_fixture();

		public void Dispose()
		{
			fx.Dispose();
		}

		[Fact]
		public void main_window_lists_profiles_and_cards_and_removes_one()
		{
			form_fixture.profile("home", "homenet");
			form_fixture.profile("lab", "labnet");
			PocketWT1 main = form_fixture.open_main();
			ListBox profiles = form_fixture.get<ListBox>(main, "Profiles");
			// items sorts the names, so this holds whatever order getProfiles returns them in.
			Assert.Equal(new string[] { "home", "lab" }, form_fixture.items(profiles.Items));
			Assert.Contains(form_fixture.card, form_fixture.items(form_fixture.get<ComboBox>(main, "storageCards").Items));
			Assert.NotNull(form_fixture.get<PictureBox>(main, "pictureBox1").Image);

			profiles.SelectedItem = "home";
			// The first answer, No, must leave the file in place; only the Yes that follows
			// deletes it and drops the entry.
			fx.then(DialogResult.No);
			form_fixture.click(main, "removeProfile");
			Assert.True(File.Exists(form_fixture.folder + "home.WT1"));
			fx.then(DialogResult.Yes);
			form_fixture.click(main, "removeProfile");
			Assert.False(File.Exists(form_fixture.folder + "home.WT1"));
			Assert.Equal(new string[] { "lab" }, form_fixture.items(profiles.Items));
			fx.done("Remove Profile: This action will perminantly remove this profile from the local database.  Are you sure that you want to do this?",
				"Remove Profile: This action will perminantly remove this profile from the local database.  Are you sure that you want to do this?");

			// With no selection, both handlers take their missing-profile branch, and Send reports
			// the profile even though a card is selected. These boxes have no title, so each
			// recorded line starts with ": ".
			profiles.SelectedIndex = -1;
			fx.then(DialogResult.OK);
			fx.then(DialogResult.OK);
			form_fixture.click(main, "removeProfile");
			form_fixture.click(main, "sendProfile");
			fx.done(": Please select a WT-1 profile.", ": Please select a WT-1 profile.");
		}
	
		[Fact]
		public void send_moves_old_profiles_on_the_card_aside_or_aborts()
		{
			string card = "/" + form_fixture.card + "/";
			form_fixture.profile("home", "homenet");
			// There is one file for each spelling of the extension, so both searches in
			// sendProfile_Click have something to move aside.
			File.WriteAllText(card + "OLD.WT1", "old");
			File.WriteAllText(card + "old2.wt1", "old2");
			PocketWT1 main = form_fixture.open_main();
			form_fixture.get<ComboBox>(main, "storageCards").SelectedItem = form_fixture.card;

			// No aborts before copying, and the second answer closes the Transfer Aborted box.
			fx.then(DialogResult.No);
			fx.then(DialogResult.OK);
			form_fixture.click(main, "sendProfile");
			Assert.False(File.Exists(card + "home.WT1"));
			Assert.True(File.Exists(card + "OLD.WT1"));

			// Yes renames both old files to name + ".bak"; the copy then succeeds, and OK closes
			// the Success box.
			fx.then(DialogResult.Yes);
			fx.then(DialogResult.OK);
			form_fixture.click(main, "sendProfile");
			Assert.Equal(File.ReadAllText(form_fixture.folder + "home.WT1"), File.ReadAllText(card + "home.WT1"));
			Assert.Equal("old", File.ReadAllText(card + "OLD.WT1.bak"));
			Assert.Equal("old2", File.ReadAllText(card + "old2.wt1.bak"));
			Assert.False(File.Exists(card + "OLD.WT1"));

			// With the card folder gone, the file search throws, so the third send shows only the
			// error box and asks no question first.
			Directory.Delete(card, true);
			fx.then(DialogResult.OK);
			form_fixture.click(main, "sendProfile");
			fx.done("Existing .wt1 File(s): The selected storage card already has .wt1 file(s) and the WT-1 will only function when a single profile is present.  Would you like to remove the old profile?",
				"Transfer Aborted!: The profile has not been transfered since there is another profile on the card!",
				"Existing .wt1 File(s): The selected storage card already has .wt1 file(s) and the WT-1 will only function when a single profile is present.  Would you like to remove the old profile?",
				"Success: The profile has been placed on your memory card.  Place the card in the camera and load it from the menus.",
				"Error: There was a problem copying the profile to the card1");
		}

		[Fact]
		public void import_copies_a_profile_and_asks_on_a_clash()
		{
			string source = "/" + form_fixture.card + "/Field.WT1";
			PocketWT1 main = form_fixture.open_main();
			ListBox profiles = form_fixture.get<ListBox>(main, "Profiles");
			OpenFileDialog dialog = form_fixture.get<OpenFileDialog>(main, "importProfile");
			System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			// pick fills the file dialog's name box and presses its open button through non-public
			// fields. The same DialogForm is reused for every import.
			Action<Form> pick = form =>
			{
				((Control)typeof(FileDialog).GetField("fileNameComboBox", hidden).GetValue(dialog)).Text = source;
				((Button)typeof(FileDialog).GetField("openSaveButton", hidden).GetValue(dialog)).PerformClick();
			};
			File.WriteAllText(source, "WvLanEssId=first\n");
			fx.then(pick);
			// With no clash the copy is silent: only the file dialog is recorded, with no Success
			// box.
			form_fixture.click(main, "menuImport");
			Assert.Equal(new string[] { "Field" }, form_fixture.items(profiles.Items));
			Assert.Equal("first", new wt1file("Field").WvLanEssId);

			File.WriteAllText(source, "WvLanEssId=second\n");
			// The same name again: Yes overwrites Field.WT1 in place, so the list still holds one
			// entry and the new content shows through wt1file.
			fx.then(pick);
			fx.then(DialogResult.Yes);
			fx.then(DialogResult.OK);
			form_fixture.click(main, "menuImport");
			Assert.Equal("second", new wt1file("Field").WvLanEssId);

			fx.then(pick);
			fx.then(DialogResult.No);
			string suggested = null;
			// No opens SetName seeded with "Field". "Field2" is free, so the rename loop ends
			// after one pass and the copy is listed as a second entry.
			fx.then(form =>
			{
				suggested = form_fixture.get<TextBox>(form, "profilename").Text;
				form_fixture.type(form, "profilename", "Field2");
				form_fixture.click(form, "okayButton");
			});
			fx.then(DialogResult.OK);
			form_fixture.click(main, "menuImport");
			Assert.Equal("Field", suggested);
			Assert.Equal(new string[] { "Field", "Field2" }, form_fixture.items(profiles.Items));
			Assert.Equal("second", new wt1file("Field2").WvLanEssId);

			fx.then(pick);
			// Cancel aborts after the clash question, leaving two entries.
			fx.then(DialogResult.Cancel);
			fx.then(DialogResult.OK);
			form_fixture.click(main, "menuImport");
			Assert.Equal(2, profiles.Items.Count);

			// The import pattern strips ".WT1.bak" regardless of case, so Backup.WT1.bak becomes
			// library file Backup.WT1, listed as "Backup", with no clash to ask about.
			source = "/" + form_fixture.card + "/Backup.WT1.bak";
			File.WriteAllText(source, "WvLanEssId=backup\n");
			fx.then(pick);
			form_fixture.click(main, "menuImport");
			Assert.Equal(new string[] { "Backup", "Field", "Field2" }, form_fixture.items(profiles.Items));
			Assert.Equal("backup", new wt1file("Backup").WvLanEssId);
			string clash = "Duplicate Profile Name: The profile you are trying to import has the same name as one already in the library.  Would you like to overwrite the existing entry?";
			string imported = "Success: The profile has been imported into the local library!";
			fx.done("Open: DialogForm", "Open: DialogForm", clash, imported, "Open: DialogForm", clash, "Name Profile: SetName", imported,
				"Open: DialogForm", clash, "Import failed: The import procedure was manually aborted!", "Open: DialogForm");
		}
	
		[Fact]
		public void add_creates_a_profile_from_a_listed_adapter_and_names_it()
		{
			autoconfigure.createUser("cam", "pw");
			form_fixture.profile("lab", "labnet");
			// This picks the first adapter whose current setup names an FTP server, and the saved
			// profile below must carry that server and the adapter's addresses.
			string adapter = Array.Find(autoconfigure.getAdapters(false), name => autoconfigure.getCurrent(name).FtpServerName != "");
			wt1file current = autoconfigure.getCurrent(adapter);
			PocketWT1 main = form_fixture.open_main();
			bool automatic = true;
			string suggested = null;
			// Automatic setup fails here: its message takes the next OK and leaves goAuto
			// disabled. The ad hoc button then opens the edit form.
			fx.then(form =>
			{
				form_fixture.get<ComboBox>(form, "adapters").SelectedItem = adapter;
				form_fixture.click(form, "goAuto");
				automatic = form_fixture.get<Button>(form, "goAuto").Enabled;
				form_fixture.click(form, "goAdhoc");
			});
			fx.then(DialogResult.OK);
			fx.then(form =>
			{
				form_fixture.type(form, "ssid", "fieldnet");
				form_fixture.click(form, "saveButton");
			});
			// The naming dialog suggests the SSID. Each rejected name uses one of the three queued
			// OKs: "toolongname" has eleven characters against a limit of eight, "my net" holds a
			// space, and "lab" is already in the library. The duplicate opens a new SetName, which
			// is answered with "field".
			fx.then(form =>
			{
				suggested = form_fixture.get<TextBox>(form, "profilename").Text;
				form_fixture.type(form, "profilename", "toolongname");
				form_fixture.click(form, "okayButton");
				form_fixture.type(form, "profilename", "my net");
				form_fixture.click(form, "okayButton");
				form_fixture.type(form, "profilename", "lab");
				form_fixture.click(form, "okayButton");
			});
			fx.then(DialogResult.OK);
			fx.then(DialogResult.OK);
			fx.then(DialogResult.OK);
			fx.then(form =>
			{
				form_fixture.type(form, "profilename", "field");
				form_fixture.click(form, "okayButton");
			});
			form_fixture.click(main, "addProfile");
			fx.done("Select Adapter: SelectAdapter",
				"Automatic Configuration: Unable to generate automatic configuration!  Please use manual configuration options!",
				"Edit WT-1 Profile: EditProfile", "Name Profile: SetName",
				"Name too Long: Please select a profile name that is eight characters or shorter.",
				"Illegal characters: Profile names may not contain space characters!",
				"Duplicate Name: The profile name lab is already being used.  Please select another.", "Name Profile: SetName");
			Assert.False(automatic);
			Assert.Equal("fieldnet", suggested);
			Assert.Equal(new string[] { "field", "lab" }, form_fixture.items(form_fixture.get<ListBox>(main, "Profiles").Items));
			wt1file saved = new wt1file("field");
			// Ad hoc mode is stored as WvLanMode true, with DHCP off and the FTP login taken from
			// the only server user.
			Assert.True(saved.WvLanMode);
			Assert.False(saved.IsDhcpOn);
			Assert.Equal("fieldnet", saved.WvLanEssId);
			Assert.Equal(current.FtpServerName, saved.FtpServerName);
			Assert.Equal(current.LocalIpAddress, saved.LocalIpAddress);
			Assert.Equal(current.SubnetMask, saved.SubnetMask);
			Assert.Equal("cam", saved.FtpUserName);
			Assert.Equal("pw", saved.FtpPassword);

			// Infrastructure mode saves WvLanMode false. Accepting the suggested name stores the
			// profile under its SSID, "office".
			fx.then(form =>
			{
				form_fixture.get<ComboBox>(form, "adapters").SelectedItem = adapter;
				form_fixture.click(form, "goInfrastructure");
			});
			fx.then(form =>
			{
				form_fixture.type(form, "ssid", "office");
				form_fixture.click(form, "saveButton");
			});
			fx.then(form => form_fixture.click(form, "okayButton"));
			form_fixture.click(main, "addProfile");
			Assert.False(new wt1file("office").WvLanMode);
			Assert.Equal(current.FtpServerName, new wt1file("office").FtpServerName);
		}

		[Fact]
		public void edit_shows_and_saves_a_profile_and_cancel_keeps_it()
		{
			autoconfigure.createUser("cam", "pw");
			wt1file setup = new wt1file();
			setup.name = "home";
			setup.WvLanEssId = "homenet";
			setup.WvLanChannel = 6;
			setup.IsDhcpOn = true;
			setup.FtpUserName = "cam";
			setup.save();
			PocketWT1 main = form_fixture.open_main();
			string shown = null;
			bool address_enabled = true;
			fx.then(form =>
			{
				// The form fills its fields from the file: the SSID, the channel, and the user
				// chosen by name.
				shown = form_fixture.get<TextBox>(form, "ssid").Text + " " + form_fixture.get<NumericUpDown>(form, "channel").Value + " " + form_fixture.get<ComboBox>(form, "username").SelectedItem;
				address_enabled = form_fixture.get<TextBox>(form, "IpAddress").Enabled;
				form_fixture.type(form, "ssid", "newnet");
				form_fixture.click(form, "saveButton");
			});
			form_fixture.click(main, "editProfile");
			Assert.Equal("homenet 6 cam", shown);
			// Saving fills in the password from the selected server user, although the stored
			// profile held only a user name.
			Assert.Equal("newnet", new wt1file("home").WvLanEssId);
			Assert.Equal("pw", new wt1file("home").FtpPassword);
			// With DHCP on, the address field is disabled. The next pass turns DHCP off and DNS
			// on, which enables the DNS field.
			Assert.False(address_enabled);

			setup = new wt1file("home");
			setup.IsDhcpOn = false;
			setup.IsDnsUse = true;
			setup.save();
			bool dns_enabled = false;
			fx.then(form =>
			{
				dns_enabled = form_fixture.get<TextBox>(form, "dns").Enabled;
				form_fixture.type(form, "ssid", "other");
				// Cancel discards the typed SSID, so the file keeps "newnet".
				form_fixture.click(form, "cancelButton");
			});
			form_fixture.click(main, "editProfile");
			Assert.True(dns_enabled);
			Assert.Equal("newnet", new wt1file("home").WvLanEssId);

			// Once the file is gone, loading it throws before any edit form appears, so only the
			// error box is recorded.
			File.Delete(form_fixture.folder + "home.WT1");
			fx.then(DialogResult.OK);
			form_fixture.click(main, "editProfile");
			fx.then(form => form_fixture.click(form, "cancelButton"));
			// EditProfile also opens with a null setup, and Cancel closes it.
			new EditProfile(null).ShowDialog();
			fx.done("Edit WT-1 Profile: EditProfile", "Edit WT-1 Profile: EditProfile", "Error: Could not load profile!", "Edit WT-1 Profile: EditProfile");
		}

		[Fact]
		public void edit_refuses_each_bad_field_before_it_saves()
		{
			autoconfigure.createUser("cam", "pw");
			EditProfile edit = new EditProfile(new wt1file());
			// Each bad field stops the save with its own message, answered by one of the seven OKs
			// below, in this order. Fixing a field lets the next check run, and the final save
			// closes the form.
			fx.then(form =>
			{
				form_fixture.type(form, "ssid", "");
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "ssid", "my net");
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "ssid", "net");
				form_fixture.get<CheckBox>(form, "wepEnable").Checked = true;
				// "abc" is rejected, while the five-character "abcde" passes and is kept as an
				// ASCII key, as an assertion below shows.
				form_fixture.type(form, "wepKey", "abc");
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "wepKey", "abcde");
				form_fixture.type(form, "IpAddress", "camera");
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "IpAddress", "10.0.0.2");
				form_fixture.type(form, "SubnetMask", "255.255.0");
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "SubnetMask", "255.255.255.0");
				form_fixture.get<CheckBox>(form, "UseGateway").Checked = true;
				form_fixture.type(form, "gateway", "router");
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "gateway", "10.0.0.1");
				form_fixture.get<CheckBox>(form, "useDns").Checked = true;
				// Turning DNS on with the field still empty gives the last error. The save after
				// an address is typed succeeds and closes the dialog.
				form_fixture.click(form, "saveButton");
				form_fixture.type(form, "dns", "10.0.0.3");
				form_fixture.click(form, "saveButton");
			});
			for (int i = 0; i < 7; i++)
				fx.then(DialogResult.OK);
			edit.ShowDialog();
			fx.done("Edit WT-1 Profile: EditProfile",
				"SSID Error: Please enter a network name in the SSID field!",
				"SSID Error: SSIDs can not contain space characters!",
				"Invalid WEP Key: The WT-1 uses either 64 or 128-bit keys - for hexidecimal entry the key should be exactly 10 or 26 digits long.",
				"Camera's IP Address error!: Camera's IP Address must be a valid IP Address and not a domain name!",
				"Subnet mask error!: The subnet field must be in the proper format (eg 255.255.255.0)!",
				"Gateway Error: The specified gateway address is not a valid IP Address!",
				"DNS Error: The specified DNS address is not a valid IP Address!");
			Assert.Equal("abcde", edit.setup.WvLanWepKeyCodeAscii);
			Assert.Equal("10.0.0.1", edit.setup.GatewayIpAddress);
			Assert.Equal("10.0.0.3", edit.setup.DnsIpAddress);
			// The new profile had no user, so the form picked cam, the only server user.
			Assert.Equal("cam", edit.setup.FtpUserName);
		}

		[Fact]
		public void quick_user_makes_a_server_user_that_the_profile_carries()
		{
			wt1file setup = new wt1file();
			setup.WvLanEssId = "net";
			setup.IsDhcpOn = true;
			EditProfile edit = new EditProfile(setup);
			// The fixture left no .usr files, so the offer to create a user comes before the edit
			// form shows. No declines it, and saving then fails on the missing user.
			fx.then(DialogResult.No);
			fx.then(form => form_fixture.click(form, "saveButton"));
			fx.then(DialogResult.Yes);
			// QuickUser refuses an empty username and then an empty password. The third save
			// creates cam2 and closes, and the profile save that was waiting completes with that
			// user.
			fx.then(form =>
			{
				form_fixture.click(form, "saveUser");
				form_fixture.type(form, "username", "cam2");
				form_fixture.click(form, "saveUser");
				form_fixture.type(form, "password", "pw2");
				form_fixture.click(form, "saveUser");
			});
			fx.then(DialogResult.OK);
			fx.then(DialogResult.OK);
			edit.ShowDialog();
			fx.done("No Local Users: There were no local user profiles found on this device.  Would you like to create one now?",
				"Edit WT-1 Profile: EditProfile",
				"Invalid User: You must select an existing user from the list.  Would you like to create one now?",
				"Create User: QuickUser",
				"Username Error: Please enter a value into the username field!",
				"Password Error: Please enter a value into the password field!");
			Assert.Equal("cam2", edit.setup.FtpUserName);
			Assert.Equal("pw2", edit.setup.FtpPassword);
			// getUsers reports only the new user.
			Assert.Equal(new string[] { "cam2" }, autoconfigure.getUsers());
			using (server_fixture server = new server_fixture())
			{
				// 230 is the FTP reply code for a completed login, so the password that the
				// profile carries is one the server accepts.
				server.start();
				using (ftp_client client = new ftp_client())
					Assert.StartsWith("230", client.login("cam2", "pw2"));
			}
		}
	}
}
