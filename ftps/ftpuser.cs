/*
 * Loads, creates and holds the settings of one FTP login, and maps the paths a client asks for
 * onto disk paths under a server root. The login constructor reads <name>.usr from configpath line
 * by line, checks the password and fills in home, prefix and flags. It then calls setserverroot,
 * which loads setup.cfg, or writes a default one, while no root is set. Static state shared by all
 * users holds a primary and a secondary root behind a mutex-guarded switch, which rooterror flips
 * toward the drive with more free space. path and path_inactive clean the requested name, apply
 * prefix, home and root, then hand it to an attached renamer.
 */
using System;
using System.Text;
using System.IO;

namespace ftps
{
	/// <summary>
	/// Provides a FTP User class.
	/// </summary>
	public class ftpuser
	{
		public string username;
		public string password;
		/// <summary>
		/// The password stored in the file, kept even when the given one did not match.
		/// </summary>
		public string realpassword;
		public string home;
		/// <summary>
		/// When not empty, replaces the text "DSC_" in requested names.
		/// </summary>
		public string prefix;
		/// <summary>
		/// True when the file's prefix began with '*'; then a name after '/' in the login cannot
		/// override it.
		/// </summary>
		public bool forceprefix;
		public bool createpath;
		public bool overwrite;
		public bool log;

		/// <summary>
		/// The loading constructor sets this true only when a password= line matches. The creating
		/// constructor sets it true unless the file cannot be written.
		/// </summary>
		public bool authenticated;

		/// <summary>
		/// Optional renamer, applied as the last step of path and path_inactive.
		/// </summary>
		public renamer properties;

		private static string serverroot_primary = null;
		private static string serverroot_secondary = null;
		/// <summary>
		/// Chooses which of the two roots serverroot reads and writes; rooterror switches it.
		/// </summary>
		private static bool primaryroot = true;
		private static System.Threading.Mutex primaryroot_flag = new System.Threading.Mutex();

		/// <summary>
		/// Reads or writes the active root under primaryroot_flag.
		/// </summary>
		public static string serverroot
		{
			get
			{
				primaryroot_flag.WaitOne();
				if (primaryroot)
				{
					primaryroot_flag.ReleaseMutex();
					return serverroot_primary;
				}
				else
				{
					primaryroot_flag.ReleaseMutex();
					return serverroot_secondary;
				}
			}
			set
			{
				primaryroot_flag.WaitOne();
				if (primaryroot)
					serverroot_primary = value;
				else
					serverroot_secondary = value;
				primaryroot_flag.ReleaseMutex();
			}
		}

		/// <summary>
		/// The other root, which is null when setup.cfg has no root2= line.
		/// </summary>
		public static string serverroot_inactive
		{
			get
			{
				primaryroot_flag.WaitOne();
				if (primaryroot)
				{
					primaryroot_flag.ReleaseMutex();
					return serverroot_secondary;
				}
				else
				{
					primaryroot_flag.ReleaseMutex();
					return serverroot_primary;
				}
			}
		}

		/// <summary>
		/// True while the secondary root is in use.
		/// </summary>
		public static bool backuproot
		{
			get
			{
				primaryroot_flag.WaitOne();
				bool output = !primaryroot;
				primaryroot_flag.ReleaseMutex();
				return output;
			}
		}

		/// <summary>
		/// Read from the equivthresh= line of setup.cfg; it falls back to 0 when that value does
		/// not parse.
		/// </summary>
		public static long equivalencethreshold=0;

		/// <summary>
		/// Directory holding setup.cfg, hosts.cfg and the .usr files; setserverroot sets it from
		/// the program's location.
		/// </summary>
		public static string configpath="";
		
		/// <summary>
		/// Find User in Auth Database
		/// </summary>
		public ftpuser(string username_in, string password_in)
		{
			properties = null;
			string user_call = "";
			bool prefix_defined = false;

			username = username_in;
			password = password_in;

			home = "";
			prefix = "";
			createpath = false;
			overwrite = false;
			log = false;
			authenticated = false;

			// A login like "cam/shots" splits into username "cam" and user_call "shots", with
			// dot-only segments removed. user_call may replace the prefix.
			if (username_in.IndexOf("/")!=-1)
			{
				username = username_in.Substring(0,username_in.IndexOf("/"));
				user_call = stripparentrefs(username_in.Substring(username_in.IndexOf("/")+1));
			}

			int buffer;
			string buffer_str;

			//the name is a file name in configpath, so one with a path separator is no user
			if ((username.IndexOf("\\")!=-1) || (File.Exists(configpath + username + ".usr") == false))
			{
				authenticated = false;
				return;
			}

			FileStream cfg;
			try
			{
				cfg = new FileStream(configpath + username + ".usr",FileMode.Open,FileAccess.Read);
			}
			catch (System.Exception)
			{
				authenticated = false;
				return;
			}
			try
			{

				do
				{
					buffer_str = "";

					// Reads one line byte by byte and drops carriage returns (13). Each byte
					// becomes one char, so the file is read as single-byte text.
					while (((buffer=cfg.ReadByte())!='\n') && (buffer!=-1))
					{
						if (buffer!=13)
							buffer_str += "" + (char)buffer;
					}

					buffer_str = buffer_str.Trim();
					
					if (buffer_str.StartsWith("password="))
					{
						// The comparison is exact and case-sensitive on the text after
						// "password=".
						if (password==buffer_str.Substring(9))
							authenticated = true;
						realpassword = buffer_str.Substring(9);
					}
					if (buffer_str.StartsWith("home="))
						home=buffer_str.Substring(5);
					// "prefix=*abc" forces abc. "prefix=abc" gives way to user_call when the login
					// had one. With no prefix= line, user_call becomes the prefix after the loop.
					if (buffer_str.StartsWith("prefix="))
					{
						prefix_defined = true;
						prefix = buffer_str.Substring(7);

						forceprefix = false;
						if ((prefix.Length>= 1)&&(prefix[0]=='*'))
						{
							prefix = prefix.Substring(1);
							forceprefix = true;
						}
						else
							if (user_call!="")
								prefix = user_call;
					}
					// Only the value 1 sets these flags; they start false.
					if ((buffer_str.StartsWith("createpath="))&&(buffer_str[11]=='1'))
						createpath=true;
					if ((buffer_str.StartsWith("overwrite="))&&(buffer_str[10]=='1'))
						overwrite=true;
					if (buffer_str.StartsWith("log=1"))
					{
						try
						{
							// The log file is opened relative to the current directory, not
							// configpath, and appended to; failures are ignored.
							StreamWriter logfile = new StreamWriter(username + ".log",true);
							logfile.WriteLine("------------------------------------------------------------------------");
							logfile.WriteLine(username + " logged in at " + System.DateTime.Now.ToLongTimeString() + " on " + System.DateTime.Today.ToLongDateString());
							logfile.WriteLine("------------------------------------------------------------------------");
							logfile.Close();
						}
						catch (Exception) { };
						
						log=true;
					}
				}
				while (buffer!=-1);
				
				if (prefix_defined == false)
					prefix = user_call;

				// Root setup runs only after a user file was found and read.
				setserverroot();

				cfg.Close();
			}
			catch (Exception) { cfg.Close(); };

			// home is made to end with '/' and loses one leading '/'. "/pics" becomes "pics/", and
			// an empty home becomes "/" and then "".
			if ((home.Length==0)||(home[home.Length-1]!='/'))
				home=home + "/";
			if (home[0]=='/')
				home=home.Substring(1);
		}

		/// <summary>
		/// Sets the Server Root, if it hasn't been set before.
		/// </summary>
		public static void setserverroot()
		{
			// The body runs only while the active root is null, so setup.cfg is normally read
			// once.
			if (serverroot==null)
			{
				configpath=Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				configpath+="/";
	
				if (File.Exists(configpath + "setup.cfg"))
				{
					try 
					{
						string buffer=null;

						StreamReader cfg = new StreamReader(configpath + "setup.cfg",Encoding.ASCII);
						while ((buffer=cfg.ReadLine())!=null)
						{
							// root= sets whichever root is active; root2= always sets the
							// secondary.
							if (buffer.StartsWith("root="))
							{
								serverroot=buffer.Substring(5);
							}
							else if (buffer.StartsWith("root2="))
							{
								serverroot_secondary=buffer.Substring(6);
							}
							else if (buffer.StartsWith("equivthresh="))
							{
								try
								{
									equivalencethreshold = long.Parse(buffer.Substring(12));
								}
								catch (System.Exception) { equivalencethreshold=0; }
							}
						}
						cfg.Close();

					}
					catch (System.Exception) 
					{
						// Any read error leaves the active root empty rather than null, so the
						// file is not read again.
						serverroot="";
					}
				}
				else //generate default setup config file
				{
					// Writes the default root to setup.cfg and creates an empty hosts.cfg if none
					// exists.
					serverroot="/My Documents/Images/";
					
					try
					{
						StreamWriter cfg = new StreamWriter(configpath + "setup.cfg",false);
						cfg.WriteLine("root=" + serverroot);
						cfg.Close();
					}
					catch (System.Exception) { };

					try
					{
						if (File.Exists(configpath + "hosts.cfg")==false)
						{
							StreamWriter cfg = new StreamWriter(configpath + "hosts.cfg",false);
							cfg.Write("");
							cfg.Close();
						}
					}
					catch (System.Exception) { };
				}
			}
		}

		/// <summary>
		/// Handles server root path errors, such as out of space.
		/// </summary>
		public static bool rooterror(System.IO.IOException ex)
		{
			// Switches to the other root when it is configured and has more free bytes than the
			// active one, and returns true if it switched. With 2 GB free on the primary and 5 GB
			// on the secondary, an active primary flips to the secondary. Errors leave the root as
			// it was.
			bool retval = false;

			winapi_drivespace primary_ds = new winapi_drivespace(serverroot_primary);
			winapi_drivespace secondary_ds = new winapi_drivespace(serverroot_secondary);

			primaryroot_flag.WaitOne();

			try
			{
				if (primaryroot && (serverroot_secondary!=null) && 
					(primary_ds.freebytes() < secondary_ds.freebytes()))
				{
					primaryroot = false;
					retval = true;
				}
				else if (!primaryroot && (serverroot_primary!=null) && 
					     (primary_ds.freebytes() > secondary_ds.freebytes()))
				{
					primaryroot = true;
					retval = true;
				}
			}
			catch (System.Exception) { };

			primaryroot_flag.ReleaseMutex();
			
			return retval;
		}

		/// <summary>
		/// Create an FTP User and Generate Authentication Data for it
		/// </summary>
		public ftpuser(string username_in, string password_in, string homedirectory, string Prefix, bool pathcreate, bool overwrite_en, bool log_en)
		{
			// Writes a new <name>.usr, replacing any existing one, with the given settings in the
			// format the loading constructor reads.
			properties = null;

			username = username_in;
			password = password_in;

			prefix = Prefix;

			home = homedirectory;
			// Backslashes become '/' and a trailing '/' is added. Unlike the loading constructor,
			// this keeps a leading '/'.
			home = home.Replace("\\","/");
			
			if ((home.Length==0)||(home[home.Length-1]!='/'))
				home+='/';
			
			createpath = pathcreate;
			overwrite = overwrite_en;
			log = log_en;

			authenticated = true;

			StreamWriter cfg;

			try
			{
				cfg = new StreamWriter(configpath + username + ".usr",false,Encoding.ASCII);
			}
			catch (System.Exception)
			{
				authenticated = false;
				return;
			}

			cfg.WriteLine("password=" + password);
			cfg.WriteLine("home=" + home);
			cfg.WriteLine("prefix=" + prefix);

			// Only flags that are true get a line, and the loader treats a missing line as false.
			if (createpath)
				cfg.WriteLine("createpath=1");
			if (overwrite)
				cfg.WriteLine("overwrite=1");

			if (log)
				cfg.WriteLine("log=1");

			cfg.Close();
		}

		/// <summary>
		/// Get path, takes in a virtualized file, adjusts for user prefix, adjusts for home, and adjusts for systemroot.
		/// </summary>
		public string path(string filepath)
		{	
			// With prefix "cam_", home "pics/" and root "D:/img/", "DSC_01.jpg" becomes
			// "D:/img/pics/cam_01.jpg".
			filepath = stripparentrefs(filepath);

			string filepath_redir;

			if (!prefix.Equals(""))
				filepath_redir = filepath.Replace("DSC_",prefix);
			else
				filepath_redir = filepath;

			// A home that GetFullPath leaves unchanged apart from slashes is already absolute and
			// is used as is. Any other home goes under the active root.
			if (Path.GetFullPath(home).Replace("\\","/")!=home)
				filepath_redir = serverroot + home + filepath_redir;
			else
				filepath_redir = home + filepath_redir;

			if (properties!=null)
				return properties.rename(filepath_redir);
			else
				return filepath_redir;
		}

		/// <summary>
		/// Gets path, but on the inactive serverroot.
		/// </summary>
		public string path_inactive(string filepath)
		{	
			// Returns null when home is absolute or no inactive root is set, since then there is
			// no other location.
			filepath = stripparentrefs(filepath);

			string filepath_redir;

			if (!prefix.Equals(""))
				filepath_redir = filepath.Replace("DSC_",prefix);
			else
				filepath_redir = filepath;

			if (Path.GetFullPath(home).Replace("\\","/")!=home)
			{
				if (serverroot_inactive!=null)
					filepath_redir = serverroot_inactive + home + filepath_redir;
				else
					filepath_redir = null;
			}
			else
				filepath_redir = null;

			if ((properties!=null)&&(filepath_redir!=null))
				return properties.rename(filepath_redir);
			else
				return filepath_redir;
		}

		/// <summary>
		/// Attaches a Renaming Action to the User
		/// </summary>
		public void setRenamer(renamer prop)
		{
			properties = prop;
		}

		/// <summary>
		/// Removes parent directory references from a virtual path.
		/// </summary>
		private static string stripparentrefs(string filepath)
		{
			// Drops every segment made only of two or more dots (trailing spaces ignored), so
			// "a/../b" gives "a/b". Single dots and empty segments stay, and backslashes become
			// '/'.
			string[] parts = filepath.Replace("\\","/").Split('/');
			StringBuilder output = new StringBuilder();
			bool first = true;

			for (int i=0;i<parts.Length;i++)
			{
				string part = parts[i].TrimEnd(' ');
				if ((part.Length>=2)&&(part.Trim('.').Length==0))
					continue;
				if (!first)
					output.Append('/');
				output.Append(parts[i]);
				first = false;
			}

			return output.ToString();
		}

	}
}
