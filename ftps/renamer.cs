/*
 * Expands %name% placeholders in a path with the client's address, host name, user name, prefix
 * and a date fixed when the renamer is created.
 */
using System;
using System.IO;
using System.Net;

namespace ftps
{
	/// <summary>
	/// Expands placeholders in paths for a user.
	/// </summary>
	public class renamer
	{
		private string ipaddress;
		private string hostname;
		private string username;
		private string prefix;
		private DateTime date;

		public renamer(IPAddress remoteip, ftpuser user, DateTime datev)
		{
			// Without an address, both the address and host placeholders expand to "unspecified".
			if (remoteip!=null)
			{
				ipaddress = remoteip.ToString();
				hostname = gethostname(remoteip);
			}
			else
			{
				ipaddress = hostname = "unspecified";
			}
			username = user.username;
			prefix = user.prefix;
			date = datev;
		}

		public renamer(IPAddress remoteip, ftpuser user) : this(remoteip, user, DateTime.Now)
		{
		}

		public renamer(ftpuser user) : this(null,user)
		{
		}

		public string rename(string path)
		{
			path = path.Replace("%ipaddress%",ipaddress);
			path = path.Replace("%host%",hostname);
			path = path.Replace("%user%",username);
			path = path.Replace("%prefix%",prefix);

			path = path.Replace("%date%",date.ToLongDateString());
			// The short date depends on the culture; its slashes become dashes so it stays one
			// path segment.
			path = path.Replace("%daten%",date.ToShortDateString().Replace("/","-"));

			path = path.Replace("%datern%",date.ToString("yyyy-MM-dd"));

			// The "yyy/MM/dd" formats give year, month and day folders; "yyy" still prints every
			// digit of a four-digit year.
			path = path.Replace("%datetree%",date.ToString("yyy/MM/dd"));
			path = path.Replace("%datetreelong%",date.ToString("yyy/MMMM/dd"));

			return path;
		}

		private string gethostname(IPAddress ipa)
		{
			// hosts.cfg entries win over DNS. If none matches, a reverse DNS lookup is tried, and
			// on failure the address text is returned.
			string output = ipa.ToString();

			if (File.Exists(ftpuser.configpath + "hosts.cfg"))
			{
				string buffer;
				StreamReader file = new StreamReader(ftpuser.configpath + "hosts.cfg",System.Text.Encoding.ASCII);
				
				while ((buffer = file.ReadLine())!=null)
				{
					//a line is name=address, and the address must be the client's whole address
					if ((buffer.IndexOf("=")!=-1) && (buffer.Substring(buffer.IndexOf("=")+1).Trim()==output))
					{
						// Returns the first matching line's name, taken untrimmed from before the
						// '='.
						output = buffer.Substring(0,buffer.IndexOf("="));
						file.Close();
						return output;
					}
				}
				file.Close();
			}

			try
			{	
				output = Dns.GetHostByAddress(ipa).HostName;
			}
			catch (System.Exception) { };

			return output;
		}
	}
}
