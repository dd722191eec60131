using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ftps;

namespace wt1c
{
	/// <summary>
	/// Finds the profile library, the server's users and this machine's network adapters, and
	/// fills profiles from them.
	/// </summary>
	public class autoconfigure
	{
		public static string[] getProfiles()
		{
			return barenames(wt1file.folder, "*.WT1");
		}

		/// <summary>
		/// The users of the FTP server, from the .usr files in the folder it reads them from.
		/// </summary>
		public static string[] getUsers()
		{
			ftpuser.setserverroot();
			return barenames(ftpuser.configpath, "*.usr");
		}

		private static string[] barenames(string path, string pattern)
		{
			string[] files = Directory.GetFiles(path, pattern);
			for (int i = 0; i < files.Length; i++)
				files[i] = Path.GetFileNameWithoutExtension(files[i]);
			return files;
		}

		/// <summary>
		/// Writes a server user whose home is a folder of its name under the server root.
		/// </summary>
		public static bool createUser(string name, string password)
		{
			ftpuser.setserverroot();
			return new ftpuser(name, password, name, "", true, false, false).authenticated;
		}

		public static wt1file getUser(string name, wt1file setup)
		{
			ftpuser.setserverroot();
			ftpuser user = new ftpuser(name, "");
			setup.FtpUserName = user.username;
			setup.FtpPassword = user.realpassword;
			return setup;
		}

		/// <summary>
		/// true only for a dotted IPv4 address of four numbers from 0 to 255.
		/// </summary>
		public static bool isAddressValid(string text)
		{
			string[] parts = text.Split('.');
			if (parts.Length != 4)
				return false;
			foreach (string part in parts)
			{
				int value;
				if (part.Length == 0 || part.Length > 3 || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value > 255)
					return false;
			}
			return true;
		}

		public static string[] getAdapters(bool wirelessOnly)
		{
			ArrayList names = new ArrayList();
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				if (!wirelessOnly || adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
					names.Add(adapter.Name);
			}
			return (string[])names.ToArray(typeof(string));
		}

		public static int countAdapters()
		{
			return getAdapters(false).Length;
		}

		/// <summary>
		/// A profile from the first adapter, or an empty one when there is none.
		/// </summary>
		public static wt1file getCurrent()
		{
			string[] adapters = getAdapters(false);
			if (adapters.Length == 0)
				return new wt1file();
			return getCurrent(adapters[0]);
		}

		/// <summary>
		/// A profile in which the camera sends to this adapter's IPv4 address, from the next address
		/// of the same network, with the adapter's mask, gateway, DNS server and wireless network.
		/// </summary>
		public static wt1file getCurrent(string adapter)
		{
			wt1file setup = new wt1file();
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.Name != adapter)
					continue;
				IPInterfaceProperties properties = nic.GetIPProperties();
				foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
				{
					if (address.Address.AddressFamily != AddressFamily.InterNetwork)
						continue;
					byte[] camera = address.Address.GetAddressBytes();
					camera[3] = (byte)((camera[3] >= 254) ? camera[3] - 1 : camera[3] + 1);
					setup.FtpServerName = address.Address.ToString();
					setup.SubnetMask = address.IPv4Mask.ToString();
					setup.LocalIpAddress = new IPAddress(camera).ToString();
					foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
					{
						if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							setup.GatewayIpAddress = gateway.Address.ToString();
							setup.IsGatewayUse = true;
							break;
						}
					}
					foreach (IPAddress dns in properties.DnsAddresses)
					{
						if (dns.AddressFamily == AddressFamily.InterNetwork)
						{
							setup.DnsIpAddress = dns.ToString();
							setup.IsDnsUse = true;
							break;
						}
					}
					break;
				}
				setup.WvLanEssId = networkname(adapter);
			}
			return setup;
		}

		/// <summary>
		/// The wireless network the adapter is joined to, as the system tells it, or "".
		/// </summary>
		private static string networkname(string adapter)
		{
			try
			{
				ProcessStartInfo start = new ProcessStartInfo("iwgetid", "-r " + adapter);
				start.UseShellExecute = false;
				start.RedirectStandardOutput = true;
				start.RedirectStandardError = true;
				Process iwgetid = Process.Start(start);
				string essid = iwgetid.StandardOutput.ReadToEnd().Trim();
				iwgetid.WaitForExit();
				return (iwgetid.ExitCode == 0) ? essid : "";
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// A complete profile with no questions: the first wireless adapter with an IPv4 address
		/// and a known network, and the first local user; null when any of these is missing.
		/// </summary>
		public static wt1file automatic()
		{
			foreach (string adapter in getAdapters(true))
			{
				wt1file setup = getCurrent(adapter);
				if (setup.FtpServerName.Length == 0 || setup.WvLanEssId.Length == 0)
					continue;
				string[] users = getUsers();
				if (users.Length == 0)
					return null;
				return getUser(users[0], setup);
			}
			return null;
		}
	}
}
