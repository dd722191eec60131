/*
 * Main window of the profile manager. It lists profiles kept as .WT1 files in the executable's
 * folder and lets the user add, edit, remove and import them. It also copies the selected profile
 * to the root of a chosen storage card. The list holds only bare names, and every handler rebuilds
 * the file path as that folder + "/" + name + ".WT1", so a list entry and its file stay linked
 * only through that rule. PocketWT1_Load fills both the profile list and the card list before any
 * button can act on a selection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace pocketwt1
{
	/// <summary>
	/// Summary description for PocketWT1.
	/// </summary>
	public class PocketWT1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox Profiles;
		private System.Windows.Forms.Button addProfile;
		private System.Windows.Forms.Button editProfile;
		private System.Windows.Forms.Button removeProfile;
		private System.Windows.Forms.ComboBox storageCards;
		private System.Windows.Forms.MainMenu menuBar;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.OpenFileDialog importProfile;
		private System.Windows.Forms.MenuItem menuImport;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.Button sendProfile;

		public PocketWT1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
		#endregion

		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PocketWT1));
			this.Profiles = new System.Windows.Forms.ListBox();
			this.addProfile = new System.Windows.Forms.Button();
			this.editProfile = new System.Windows.Forms.Button();
			this.removeProfile = new System.Windows.Forms.Button();
			this.storageCards = new System.Windows.Forms.ComboBox();
			this.sendProfile = new System.Windows.Forms.Button();
			this.menuBar = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuImport = new System.Windows.Forms.MenuItem();
			this.importProfile = new System.Windows.Forms.OpenFileDialog();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			// 
			// Profiles
			// 
			this.Profiles.Location = new System.Drawing.Point(8, 56);
			this.Profiles.Size = new System.Drawing.Size(224, 132);
			// 
			// addProfile
			// 
			this.addProfile.Location = new System.Drawing.Point(8, 192);
			this.addProfile.Text = "Add...";
			this.addProfile.Click += new System.EventHandler(this.addProfile_Click);
			// 
			// editProfile
			// 
			this.editProfile.Location = new System.Drawing.Point(85, 192);
			this.editProfile.Text = "Edit...";
			this.editProfile.Click += new System.EventHandler(this.editProfile_Click);
			// 
			// removeProfile
			// 
			this.removeProfile.Location = new System.Drawing.Point(162, 192);
			this.removeProfile.Text = "Remove";
			this.removeProfile.Click += new System.EventHandler(this.removeProfile_Click);
			// 
			// storageCards
			// 
			this.storageCards.Location = new System.Drawing.Point(8, 216);
			this.storageCards.Size = new System.Drawing.Size(168, 21);
			// 
			// sendProfile
			// 
			this.sendProfile.Location = new System.Drawing.Point(184, 216);
			this.sendProfile.Size = new System.Drawing.Size(48, 20);
			this.sendProfile.Text = "Send";
			this.sendProfile.Click += new System.EventHandler(this.sendProfile_Click);
			// 
			// menuBar
			// 
			this.menuBar.MenuItems.Add(this.menuItem1);
			// 
			// menuItem1
			// 
			this.menuItem1.MenuItems.Add(this.menuImport);
			this.menuItem1.MenuItems.Add(this.menuExit);
			this.menuItem1.Text = "File";
			// 
			// menuExit
			// 
			this.menuExit.Text = "Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuImport
			// 
			this.menuImport.Text = "Import...";
			this.menuImport.Click += new System.EventHandler(this.menuImport_Click);
			// 
			// importProfile
			// 
			this.importProfile.Filter = "WT-1 Files|*.wt1;*.WT1|Backup Files|*.WT1.bak;*.wt1.bak";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Size = new System.Drawing.Size(240, 52);
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Location = new System.Drawing.Point(0, 240);
			this.pictureBox2.Size = new System.Drawing.Size(240, 26);
			// 
			// PocketWT1
			// 
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.sendProfile);
			this.Controls.Add(this.storageCards);
			this.Controls.Add(this.removeProfile);
			this.Controls.Add(this.editProfile);
			this.Controls.Add(this.addProfile);
			this.Controls.Add(this.Profiles);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.menuBar;
			this.Text = "WT-1 Configurator";
			this.Load += new System.EventHandler(this.PocketWT1_Load);
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() 
		{
			Application.Run(new PocketWT1());
		}

		private void PocketWT1_Load(object sender, System.EventArgs e)
		{
			// Each returned string goes into the list as is; the other handlers append ".WT1" to
			// it, so these are treated as bare profile names.
			string[] profiles = wt1c.autoconfigure.getProfiles();

			foreach(string profile in profiles) {
				Profiles.Items.Add(profile);
			}

			// Preselecting the first entry lets Send and Edit work at once; with no profiles the
			// index stays -1 and those handlers ask for a selection instead.
			if(Profiles.Items.Count > 0) {
				Profiles.SelectedIndex = 0;
			}

			try {
				// Cards show up as root folders such as "/Storage Card" or "/Storage Card2". Only
				// the folder name is kept, and later handlers rebuild the path as "/" + name +
				// "/". Any failure is swallowed, which leaves the card list empty so Send asks for
				// a card.
				string[] storage = Directory.GetDirectories("/", "Storage Card*");
				foreach(string card in storage) {
					DirectoryInfo dirInfo = new DirectoryInfo(card);
					storageCards.Items.Add(dirInfo.Name);
				}

				if(storageCards.Items.Count > 0) {
					storageCards.SelectedIndex = 0;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Copies the selected profile to the card root, first moving aside any .wt1 files already
		/// there, since the camera works with only one.
		/// </summary>
		private void sendProfile_Click(object sender, System.EventArgs e)
		{
			if(Profiles.SelectedIndex != -1 && storageCards.SelectedIndex != -1) {
				// Location is the executable's path, so curDir is the folder that holds the local
				// profile library.
				string curDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				string pName = (string)Profiles.SelectedItem;
				string sName = (string)storageCards.SelectedItem;

				string cardDir = "/" + sName + "/";
				// Both spellings of the extension are searched so that upper- and lower-case files
				// are both found.
				string[] backupFiles, backupFiles2;
				try {
					backupFiles = Directory.GetFiles(cardDir, "*.WT1");
					backupFiles2 = Directory.GetFiles(cardDir, "*.wt1");
				}
				catch {
					// The card may have been taken out since the list was filled.
					MessageBox.Show("There was a problem copying the profile to the card1", "Error");
					return;
				}

				// The user's answer decides what happens: Yes moves aside every existing file,
				// while No aborts before anything is copied.
				if(backupFiles.Length > 0 || backupFiles2.Length > 0) {
					DialogResult delete_set = MessageBox.Show("The selected storage card already has .wt1 file(s) and the WT-1 will only function when a single profile is present.  Would you like to remove the old profile?"/* Text */, "Existing .wt1 File(s)"/* Title */, MessageBoxButtons.YesNo /* Buttons */, MessageBoxIcon.Question /* Icons */, MessageBoxDefaultButton.Button1 /* Default Button */);					
					if(delete_set == DialogResult.Yes) {
						foreach(string file in backupFiles) {
							try {
								// Renaming to name + ".bak" keeps the old profile recoverable, and
								// the import dialog's filter lists such backups. File.Move throws
								// if the target already exists, for example a backup from an
								// earlier send, and the fallback then deletes the file. A failed
								// delete is ignored, so the copy below still runs.
								File.Move(file, file + ".bak");
							}
							catch {
								try {
									File.Delete(file);
								}
								catch {}
							}
						}
						foreach(string file in backupFiles2) {
							try {
								File.Move(file, file + ".bak");
							}
							catch {
								try {
									File.Delete(file);
								}
								catch {}
							}
						}
					}
					else {
						MessageBox.Show("The profile has not been transfered since there is another profile on the card!", "Transfer Aborted!");
						return;
					}
				}

				try {
					if(File.Exists(curDir + "/" + pName + ".WT1")) {
						// File.Copy without the overwrite flag throws if a file of that name is
						// still on the card, which ends in the catch below.
						File.Copy(curDir + "/" + pName + ".WT1", "/" + sName + "/" + pName + ".WT1");
						MessageBox.Show("The profile has been placed on your memory card.  Place the card in the camera and load it from the menus.", "Success");
					}
				}
				catch {
					MessageBox.Show("There was a problem copying the profile to the card1", "Error");
					return;
				}
			}
			// We need both a destination and a profile selection to be present so we will now notify the user that they failed to do this
			else {
				// Reached when either selection is missing; if both are missing, the profile
				// message wins because it is tested first.
				if(Profiles.SelectedIndex == -1) {
					MessageBox.Show("Please select a WT-1 profile.");
					return;
				}
				else {
					MessageBox.Show("Please select a storage card.");
					return;
				}
			}

		}

		private void removeProfile_Click(object sender, System.EventArgs e)
		{
			if(Profiles.SelectedIndex != -1) {
				// The default button is No, so an accidental tap keeps the profile.
				DialogResult remove_set = MessageBox.Show("This action will perminantly remove this profile from the local database.  Are you sure that you want to do this?"/* Text */, "Remove Profile"/* Title */, MessageBoxButtons.YesNo /* Buttons */, MessageBoxIcon.Question /* Icons */, MessageBoxDefaultButton.Button2 /* Default Button */);					
				if(remove_set == DialogResult.Yes) {
					string curDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
					string pName = (string)Profiles.SelectedItem;
					if(File.Exists(curDir + "/" + pName + ".WT1")) {
						File.Delete(curDir + "/" + pName + ".WT1");
					}
					// The entry is removed even if its file was already gone, so the list never
					// keeps a name without a file after this.
					Profiles.Items.RemoveAt(Profiles.SelectedIndex);
				}
				else return;
			}
			else {
				MessageBox.Show("Please select a WT-1 profile.");
				return;
			}

		}

		private void addProfile_Click(object sender, System.EventArgs e)
		{
			// A null result means nothing was added, and the list is left unchanged.
			string entry = SelectAdapter.go();
			if(entry != null) {
				Profiles.Items.Add(entry);
			}

		}

		private void editProfile_Click(object sender, System.EventArgs e)
		{
			if(Profiles.SelectedIndex != -1) {
				try {
					// Any exception while loading, showing or saving the profile is reported as a
					// load failure.
					EditProfile dialogBox = new EditProfile(new wt1c.wt1file((string)Profiles.SelectedItem));
					dialogBox.ShowDialog();
					// Only a non-null setup from the dialog is written back; a null one leaves the
					// stored profile untouched.
					if(dialogBox.setup != null) dialogBox.setup.save();
				}
				catch(Exception) {
					MessageBox.Show("Could not load profile!", "Error");
					return;				
				}
			}
		}


		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void menuImport_Click(object sender, System.EventArgs e) {
			// Setup the initial directory for the browser
			if(storageCards.SelectedIndex != -1) {
				// Browsing starts at the selected card's root, or at the device root if no card is
				// selected.
				importProfile.InitialDirectory = "/" + storageCards.SelectedItem + "/";
			}
			else importProfile.InitialDirectory = "/";

			if(importProfile.ShowDialog() == DialogResult.OK) {
				string curDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				// The library copy is NAME.WT1, the form that Send, Remove and the list use, so the
				// source's ".wt1" extension and any ".bak" suffix are dropped from its name.
				string destinationFile = curDir+"/"+System.Text.RegularExpressions.Regex.Replace(new FileInfo(importProfile.FileName).Name, @"\.wt1(\.bak)?$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)+".WT1";

				try {
					// With no clash, the file is copied and listed with ".WT1" or ".wt1" removed;
					// for example, "/Storage Card/Field.WT1" becomes library file Field.WT1,
					// listed as "Field".
					if(File.Exists(importProfile.FileName) && !File.Exists(destinationFile)) {
						File.Copy(importProfile.FileName, destinationFile, false);
						Profiles.Items.Add(new FileInfo(destinationFile).Name.Replace(".WT1", "").Replace(".wt1", ""));
					}
					else if(File.Exists(importProfile.FileName)) {						
						// Yes overwrites in place and adds nothing to the list, since the name is
						// already there. No asks for a new name, and Cancel aborts. The default is
						// No.
						DialogResult wantOverwrite = MessageBox.Show("The profile you are trying to import has the same name as one already in the library.  Would you like to overwrite the existing entry?"/* Text */, "Duplicate Profile Name"/* Title */, MessageBoxButtons.YesNoCancel /* Buttons */, MessageBoxIcon.Question /* Icons */, MessageBoxDefaultButton.Button2 /* Default Button */);					
						if(wantOverwrite == DialogResult.Yes) {
							File.Copy(importProfile.FileName, destinationFile, true);
						}
						else if(wantOverwrite == DialogResult.No) {
							string changedName = new FileInfo(destinationFile).Name.Replace(".WT1", "").Replace(".wt1", "");
							SetName rename = new SetName(changedName);
							bool complain = false;
							// The loop repeats until the name is free, and it skips the warning on
							// the first pass because nothing has been typed yet. For example,
							// importing Field.WT1 when Field.WT1 exists opens the dialog seeded
							// with "Field"; typing "Field2" ends the loop if Field2.WT1 is absent.
							// A null result stops the import.
							while(File.Exists(curDir + "/" + changedName + ".WT1")) {
								if(complain) {
									MessageBox.Show("The name you just entered is also being used currently!", "Duplicate Name");
								}
								complain = true;
								rename.ShowDialog();
								if(rename.result != null)
									changedName = rename.result;
								else {
									MessageBox.Show("File import was aborted!", "Import failed");
									return;
								}
							}
							// The renamed copy always gets upper-case ".WT1", the form that Send,
							// Remove and the rename loop look for.
							destinationFile = curDir+"/"+changedName+".WT1";
							File.Copy(importProfile.FileName, destinationFile);

							Profiles.Items.Add(new FileInfo(destinationFile).Name.Replace(".WT1", "").Replace(".wt1", ""));
						}
						else {
							MessageBox.Show("The import procedure was manually aborted!", "Import failed");
							return;
						}
						MessageBox.Show("The profile has been imported into the local library!", "Success");
					}
				}
				catch {
					// Every copy in the branches above comes before its list update, so a failed
					// copy ends here without adding an entry.
					MessageBox.Show("There was a problem moving the profile into the local library!", "Import failed");
				}
			}
		}
	}
}
