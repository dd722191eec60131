using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace wt1c
{
	/// <summary>
	/// One profile of the camera's wireless transmitter, kept as NAME.WT1 in the program's folder:
	/// one Key=Value line per field, in the order below, booleans as 1 or 0.
	/// </summary>
	public class wt1file
	{
		public string name = "";
		public string WvLanEssId = "";
		/// <summary>true = ad-hoc, false = infrastructure</summary>
		public bool WvLanMode = false;
		public int WvLanChannel = 1;
		public bool WvLanIsWepOn = false;
		public string WvLanWepKeyCodeAscii = "";
		public string WvLanWepKeyCodeHex = "";
		public string LocalIpAddress = "";
		public string SubnetMask = "";
		public bool IsDhcpOn = false;
		public string GatewayIpAddress = "";
		public bool IsGatewayUse = false;
		public string DnsIpAddress = "";
		public bool IsDnsUse = false;
		public string FtpServerName = "";
		public string FtpServerPath = "";
		public string FtpUserName = "";
		public string FtpPassword = "";

		/// <summary>
		/// The program's folder, which holds the profile library.
		/// </summary>
		internal static string folder = Path.GetDirectoryName(typeof(wt1file).Assembly.Location);

		public wt1file()
		{
		}

		/// <summary>
		/// Loads the named profile; throws when its file is missing or unreadable.
		/// </summary>
		public wt1file(string profile)
		{
			StreamReader file = new StreamReader(filename(profile), Encoding.ASCII);
			try
			{
				string line;
				while ((line = file.ReadLine()) != null)
				{
					int split = line.IndexOf('=');
					FieldInfo field = (split > 0) ? GetType().GetField(line.Substring(0, split)) : null;
					if (field == null)
						continue;
					string value = line.Substring(split + 1);
					if (field.FieldType == typeof(bool))
						field.SetValue(this, value == "1");
					else
						field.SetValue(this, Convert.ChangeType(value, field.FieldType));
				}
			}
			finally
			{
				file.Close();
			}
			name = profile;
		}

		public void save()
		{
			StreamWriter file = new StreamWriter(filename(name), false, Encoding.ASCII);
			foreach (FieldInfo field in GetType().GetFields())
			{
				object value = field.GetValue(this);
				if (value is bool)
					value = ((bool)value) ? "1" : "0";
				file.WriteLine(field.Name + "=" + value);
			}
			file.Close();
		}

		private static string filename(string profile)
		{
			return folder + "/" + profile + ".WT1";
		}

		/// <summary>
		/// true for a hex key (10 or 26 hex digits), false for an ASCII key (5 or 13 characters);
		/// any other key throws.
		/// </summary>
		public static bool keyType(string key)
		{
			if (key.Length == 5 || key.Length == 13)
				return false;
			if (key.Length == 10 || key.Length == 26)
			{
				bool hex = true;
				foreach (char digit in key)
					hex = hex && Uri.IsHexDigit(digit);
				if (hex)
					return true;
			}
			throw new Exception("A WEP key is either 5 or 13 characters of text (64 or 128-bit),\nor exactly 10 or 26 hexadecimal digits.");
		}

		/// <summary>
		/// Stores the key in the Ascii or the Hex field as keyType tells, clearing the other.
		/// </summary>
		public bool setWepKey(string key)
		{
			bool hex;
			try
			{
				hex = keyType(key);
			}
			catch (Exception)
			{
				return false;
			}
			WvLanWepKeyCodeHex = hex ? key : "";
			WvLanWepKeyCodeAscii = hex ? "" : key;
			return true;
		}
	}
}
