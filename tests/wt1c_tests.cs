/*
 * Tests the wt1c side: wt1file profiles saved to and loaded from .WT1 files in
 * form_fixture.folder, sorting of WEP keys, IPv4 address checks, and autoconfigure's reading of
 * this machine's adapters. Each test gets its own form_fixture, disposed after the test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using wt1c;
using Xunit;

namespace tests
{
	public class wt1c_tests : IDisposable
	{
		private form_fixture fx = new form_fixture();

		public void Dispose()
		{
			fx.Dispose();
		}

		[Fact]
		public void a_saved_profile_loads_back_field_for_field()
		{
			wt1file setup = new wt1file();
			setup.name = "round";
			setup.WvLanEssId = "fieldnet";
			setup.WvLanMode = true;
			setup.WvLanChannel = 11;
			setup.WvLanIsWepOn = true;
			setup.WvLanWepKeyCodeHex = "0123456789";
			setup.LocalIpAddress = "10.1.1.5";
			setup.IsGatewayUse = true;
			setup.FtpUserName = "cam";
			setup.FtpPassword = "pw";
			setup.save();
			// Booleans are saved as 1, one key=value per line, each ended by the platform's
			// newline.
			Assert.Contains("WvLanMode=1\r\nWvLanChannel=11\r\nWvLanIsWepOn=1\r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(form_fixture.folder + "round.WT1"));
			File.Copy(form_fixture.folder + "round.WT1", form_fixture.folder + "copy.WT1");
			wt1file loaded = new wt1file("copy");
			Assert.Equal("copy", loaded.name);
			// Reflection compares every public field except name, so a field that is not both
			// saved and loaded fails this test.
			foreach (System.Reflection.FieldInfo field in typeof(wt1file).GetFields())
				if (field.Name != "name")
					Assert.Equal(field.GetValue(setup), field.GetValue(loaded));
			// A missing profile throws, and so does a non-numeric channel.
			Assert.ThrowsAny<Exception>(() => new wt1file("missing"));
			File.WriteAllText(form_fixture.folder + "bad.WT1", "WvLanChannel=x\n");
			Assert.ThrowsAny<Exception>(() => new wt1file("bad"));
			Assert.Equal("", new wt1file().FtpServerPath);
		}

		[Fact]
		public void wep_keys_are_ascii_or_hex_of_the_right_length()
		{
			// keyType returns false for 5 or 13 characters and true for 10 or 26 hex digits; a
			// non-hex digit throws with a message of several lines, and any other length throws
			// too.
			Assert.False(wt1file.keyType("abcde"));
			Assert.False(wt1file.keyType("abcdefghijklm"));
			Assert.True(wt1file.keyType("0123456789"));
			Assert.True(wt1file.keyType("0123456789abcdefABCDEF0123"));
			Exception bad = Assert.ThrowsAny<Exception>(() => wt1file.keyType("012345678g"));
			Assert.Contains("\n", bad.Message);
			Assert.ThrowsAny<Exception>(() => wt1file.keyType("abcd"));
			wt1file setup = new wt1file();
			Assert.True(setup.setWepKey("0123456789"));
			Assert.Equal("0123456789", setup.WvLanWepKeyCodeHex);
			// An ASCII key clears the hex key, and an invalid key returns false and keeps the
			// previous one.
			Assert.True(setup.setWepKey("abcde"));
			Assert.Equal("abcde", setup.WvLanWepKeyCodeAscii);
			Assert.Equal("", setup.WvLanWepKeyCodeHex);
			Assert.False(setup.setWepKey("abc"));
			Assert.Equal("abcde", setup.WvLanWepKeyCodeAscii);
		}

		[Fact]
		public void only_dotted_ipv4_addresses_are_valid()
		{
			Assert.True(autoconfigure.isAddressValid("192.168.0.255"));
			Assert.True(autoconfigure.isAddressValid("0.0.0.0"));
			// Rejects an empty string, names, 3 or 5 parts, values over 255, an empty part, signs,
			// spaces and more than three digits.
			foreach (string bad in new string[] { "", "camera.local", "1.2.3", "1.2.3.4.5", "1.2.3.256", "1.2..4", "1.2.3.-4", "1.2.3. 4", "1.2.3.0004" })
				Assert.False(autoconfigure.isAddressValid(bad), bad);
		}

		[Fact]
		public void adapters_and_their_addresses_come_from_this_machine()
		{
			string[] all = autoconfigure.getAdapters(false);
			Assert.Equal(all.Length, autoconfigure.countAdapters());
			Assert.DoesNotContain("lo", all);
			// The test expects no wireless adapter on this machine.
			Assert.Empty(autoconfigure.getAdapters(true));
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				Assert.Contains(nic.Name, all);
				wt1file setup = autoconfigure.getCurrent(nic.Name);
				UnicastIPAddressInformation ipv4 = null;
				foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
					if (ipv4 == null && address.Address.AddressFamily == AddressFamily.InterNetwork)
						ipv4 = address;
				if (ipv4 == null)
				{
					Assert.Equal("", setup.FtpServerName);
					Assert.Equal("", setup.LocalIpAddress);
					continue;
				}
				byte[] camera = ipv4.Address.GetAddressBytes();
				Assert.Equal(ipv4.Address.ToString(), setup.FtpServerName);
				Assert.Equal(ipv4.IPv4Mask.ToString(), setup.SubnetMask);
				Assert.True(autoconfigure.isAddressValid(setup.LocalIpAddress));
				byte last = IPAddress.Parse(setup.LocalIpAddress).GetAddressBytes()[3];
				Assert.Equal(camera[3] >= 254 ? camera[3] - 1 : camera[3] + 1, last);
				Assert.Equal(setup.IsGatewayUse, setup.GatewayIpAddress.Length > 0);
				// The network name is expected empty, since networkname returns "" when iwgetid
				// fails or is absent.
				Assert.Equal("", setup.WvLanEssId);
			}
			// With no wireless adapter, automatic finds nothing and returns null.
			Assert.Null(autoconfigure.automatic());
		}
	}
}
