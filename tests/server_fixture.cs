using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ftps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
	/// <summary>
	/// Gives each test a fresh server root named in setup.cfg beside the server's assembly and,
	/// where asked, a running ftp_server on port 21, killed at the end.
	/// </summary>
	public class server_fixture : IDisposable
	{
		public string root;
		public ftp_server server;

		public server_fixture()
		{
			// the last test's server may still be closing its socket on port 21
			Assert.True(wait_for(port_free), "port 21 is still taken");
			root = Path.Combine(Path.GetTempPath(), "ftps_" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(root);
			ftpuser.serverroot = null;
			ftpuser.setserverroot();
			File.WriteAllText(ftpuser.configpath + "setup.cfg", "root=" + root + "\n");
			File.WriteAllText(ftpuser.configpath + "hosts.cfg", "");
			ftpuser.serverroot = null;
			ftpuser.setserverroot();
		}

		private static bool port_free()
		{
			try
			{
				TcpListener probe = new TcpListener(IPAddress.Any, 21);
				probe.Start();
				probe.Stop();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public void adduser(string name, string lines)
		{
			File.WriteAllText(ftpuser.configpath + name + ".usr", lines.Replace("|", "\n") + "\n");
		}

		public ftp_server start()
		{
			server = new ftp_server();
			server.start_parallel();
			Assert.True(wait_for(() => server.getstatus() == 1), "the server did not listen on port 21");
			return server;
		}

		public static bool wait_for(Func<bool> condition)
		{
			for (int i = 0; i < 300; i++)
			{
				if (condition())
					return true;
				Thread.Sleep(100);
			}
			return condition();
		}

		public string file(string relative)
		{
			return Path.Combine(root, relative);
		}

		public void Dispose()
		{
			if (server != null)
			{
				server.hardkill();
				wait_for(() => server.getstatus() == 0);
				Thread.Sleep(200);
			}
			Directory.Delete(root, true);
		}
	}
}
