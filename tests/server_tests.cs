/*
 * Runs the FTP server end to end through ftp_client against a live server on port 21, and calls
 * its storage, configuration and monitoring types directly. Each test gets its own server_fixture
 * when the class is constructed, so every test starts with a fresh temporary root written into
 * setup.cfg and an empty hosts.cfg, and Dispose kills any server the fixture started and deletes
 * that root. Users come from adduser, whose '|' separators become the lines of a .usr file. Tests
 * then check reply codes on the control connection and poll with wait_for for the files that
 * appear under the root.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ftps;
using Xunit;

namespace tests
{
	public class server_tests : IDisposable
	{
		/// <summary>
		/// Built once per test instance, so each Fact waits for port 21 to be free and gets its own
		/// root; Dispose below must run for the server to be killed and the root deleted.
		/// </summary>
		private server_fixture fx = new server_fixture();
		/// <summary>
		/// Every upload sends these bytes, and the stored files are compared with them.
		/// </summary>
		private static byte[] photo = Encoding.ASCII.GetBytes("picture bytes");

		public void Dispose()
		{
			fx.Dispose();
		}

		[Fact]
		public void start_command_serves_an_upload_and_prints_the_session_and_the_file()
		{
			fx.adduser("alice", "password=secret|home=alice|createpath=1");
			// Runs the built ftps.exe as a separate process instead of fx.start, so fx.server
			// stays null and this test has to end the process itself.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + ftpuser.configpath + "ftps.exe\"");
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			Process process = Process.Start(start);
			try
			{
				// Synchronized because OutputDataReceived fires on another thread while the test
				// thread reads Count and Contains.
				ArrayList lines = ArrayList.Synchronized(new ArrayList());
				process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
				process.BeginOutputReadLine();
				// The first output line shows the process is running; a separate process has no
				// getstatus to poll, so a fixed pause follows before connecting.
				Assert.True(server_fixture.wait_for(() => lines.Count > 0));
				System.Threading.Thread.Sleep(500);
				using (ftp_client client = new ftp_client())
				{
					Assert.StartsWith("230", client.login("alice", "secret"));
					Assert.StartsWith("226", client.stor("DSC_0001.jpg", photo));
					client.send("QUIT");
				}
				// The expected line carries the full path under the fixture root, such as root +
				// "alice/DSC_0001.jpg".
				string received = "received " + fx.file("alice/DSC_0001.jpg");
				Assert.True(server_fixture.wait_for(() => lines.Contains(received)), string.Join("\n", lines.ToArray()));
				Assert.Contains(lines.ToArray(), l => ((string)l).StartsWith("session alice from 127.0.0.1:"));
				// The test expects one empty line on standard input to make the process exit
				// within ten seconds.
				process.StandardInput.WriteLine();
				Assert.True(process.WaitForExit(10000));
			}
			finally
			{
				// Ends a process that did not exit so that port 21 is free for the next fixture.
				if (!process.HasExited)
					process.Kill();
			}
			Assert.Equal(photo, File.ReadAllBytes(fx.file("alice/DSC_0001.jpg")));
		}

		[Fact]
		public void login_takes_the_usr_file_and_refuses_a_wrong_password()
		{
			fx.start();
			fx.adduser("alice", "password=secret|home=alice");
			// Creates bob directly through the ftpuser constructor rather than a .usr file; the
			// login below expects this account to work.
			new ftpuser("bob", "pw", "bob", "", false, false, false);
			// alice.usr is written after the server started, so this test relies on .usr files
			// being read at login.
			using (ftp_client client = new ftp_client())
				Assert.StartsWith("530", client.login("alice", "wrong"));
			using (ftp_client client = new ftp_client())
				Assert.StartsWith("230", client.login("alice", "secret"));
			using (ftp_client client = new ftp_client())
				Assert.StartsWith("230", client.login("bob", "pw"));
			using (ftp_client client = new ftp_client())
				Assert.StartsWith("530", client.login("nobody", "pw"));
		}

		[Fact]
		public void passive_stor_lands_under_root_home_and_path_with_the_prefix()
		{
			fx.start();
			// With prefix ALC_, the test expects the leading DSC_ of an uploaded name to be
			// replaced: DSC_0001.jpg lands as alice/day1/ALC_0001.jpg.
			fx.adduser("alice", "password=secret|home=alice|prefix=ALC_|createpath=1");
			fx.adduser("carol", "password=pw|home=/carol/|prefix=|createpath=1");
			using (ftp_client client = new ftp_client())
			{
				client.login("alice", "secret");
				// STOR with no PASV or PORT before it is refused with 503.
				Assert.StartsWith("503", client.send("STOR DSC_0001.jpg"));
				Assert.StartsWith("250", client.send("CWD day1"));
				Assert.StartsWith("226", client.stor("DSC_0001.jpg", photo));
				// Opens and drops a data connection so that a transfer is prepared; STOR with no
				// name then gets 501 instead of 503.
				client.pasv().Close();
				Assert.StartsWith("501", client.send("STOR"));
				// A name that climbs out of the folder with ../ is refused with 450.
				Assert.StartsWith("450", client.stor("../day1", photo));
				// The working path now names the file just stored, and the upload there is
				// expected to be refused with 450.
				Assert.StartsWith("250", client.send("CWD ALC_0001.jpg"));
				Assert.StartsWith("450", client.stor("DSC_0001.jpg", photo));
			}
			Assert.True(server_fixture.wait_for(() => File.Exists(fx.file("alice/day1/ALC_0001.jpg"))));
			Assert.Equal(photo, File.ReadAllBytes(fx.file("alice/day1/ALC_0001.jpg")));
			using (ftp_client client = new ftp_client())
			{
				// The prefix after the slash in the login name is expected to replace carol's
				// empty prefix, and home=/carol/ still resolves under the root, giving
				// carol/CAM1_0002.jpg.
				client.login("carol/CAM1_", "pw");
				Assert.StartsWith("226", client.stor("DSC_0002.jpg", photo));
			}
			Assert.True(server_fixture.wait_for(() => File.Exists(fx.file("carol/CAM1_0002.jpg"))));
		}

		[Fact]
		public void active_stor_through_port()
		{
			fx.start();
			fx.adduser("alice", "password=secret|home=alice|createpath=1");
			using (ftp_client client = new ftp_client())
			{
				client.login("alice", "secret");
				Assert.StartsWith("226", client.stor_active("DSC_0003.jpg", photo));
				// Binds an ephemeral loopback port and stops the listener at once, giving a port
				// nobody listens on; PORT encodes it as two bytes, for example 50000 as 195,80.
				TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
				closed.Start();
				int port = ((IPEndPoint)closed.LocalEndpoint).Port;
				closed.Stop();
				Assert.StartsWith("200", client.send("PORT 127,0,0,1," + (port / 256) + "," + (port % 256)));
				Assert.StartsWith("150", client.send("STOR DSC_0009.jpg"));
				// The failed connection is reported as a second reply after 150, so it is read
				// with reply(), since send returns only the first.
				Assert.StartsWith("426", client.reply());
				// PWD still answers, so the control connection survives the failed transfer.
				Assert.StartsWith("257", client.send("PWD"));
			}
			Assert.True(server_fixture.wait_for(() => File.Exists(fx.file("alice/DSC_0003.jpg"))));
			Assert.Equal(photo, File.ReadAllBytes(fx.file("alice/DSC_0003.jpg")));
		}

		[Fact]
		public void cwd_resolves_relative_absolute_and_parent_paths_and_checks_the_folder()
		{
			fx.start();
			fx.adduser("dave", "password=pw|home=dave");
			Directory.CreateDirectory(fx.file("dave/a/b"));
			Directory.CreateDirectory(fx.file("dave/c"));
			using (ftp_client client = new ftp_client())
			{
				client.login("dave", "pw");
				Assert.StartsWith("250", client.send("CWD a"));
				Assert.StartsWith("250", client.send("CWD b"));
				// Paths are shown relative to the user's home, written as ~.
				Assert.Equal("257 \"~/a/b/\" is current directory.", client.send("PWD"));
				Assert.StartsWith("250", client.send("CWD ../../c"));
				Assert.Equal("257 \"~/c/\" is current directory.", client.send("PWD"));
				Assert.StartsWith("250", client.send("CWD /a"));
				Assert.Equal("257 \"~/a/\" is current directory.", client.send("PWD"));
				// dave has no createpath, so a missing folder gets 550 and the current folder
				// stays as it was, as the next PWD shows.
				Assert.StartsWith("550", client.send("CWD /missing"));
				Assert.Equal("257 \"~/a/\" is current directory.", client.send("PWD"));
			}
		}

		[Fact]
		public void same_name_gets_a_number_and_an_identical_upload_is_merged()
		{
			fx.start();
			fx.adduser("alice", "password=secret|home=alice|createpath=1");
			using (ftp_client client = new ftp_client())
			{
				client.login("alice", "secret");
				Assert.StartsWith("226", client.stor("a.jpg", photo));
				// Different bytes under a taken name get a counter before the extension: a.1.jpg.
				Assert.StartsWith("226", client.stor("a.jpg", Encoding.ASCII.GetBytes("other picture")));
				Assert.True(server_fixture.wait_for(() => File.Exists(fx.file("alice/a.1.jpg"))));
				Assert.StartsWith("226", client.stor("a.jpg", photo));
			}
			// The third upload repeats the first file's bytes and is merged into a.jpg, so the
			// folder holds exactly two files.
			Assert.True(server_fixture.wait_for(() => Directory.GetFiles(fx.file("alice")).Length == 2 && File.Exists(fx.file("alice/a.jpg"))));
			Assert.Equal(photo, File.ReadAllBytes(fx.file("alice/a.jpg")));
			Assert.Equal("other picture", File.ReadAllText(fx.file("alice/a.1.jpg")));
			using (ftp_client client = new ftp_client())
			{
				client.login("alice", "secret");
				Assert.StartsWith("226", client.stor("noext", photo));
				Assert.StartsWith("226", client.stor("noext", photo));
			}
			// A name without an extension gets the counter at its end, as noext.1.
			Assert.True(server_fixture.wait_for(() => File.Exists(fx.file("alice/noext.1"))));
		}

		[Fact]
		public void other_commands_answer_with_their_codes()
		{
			fx.start();
			fx.adduser("alice", "password=secret|home=alice");
			using (ftp_client client = new ftp_client())
			{
				// SYST answers 502 both before login and after it.
				Assert.StartsWith("502", client.send("SYST"));
				client.login("alice", "secret");
				Assert.StartsWith("503", client.send("LIST"));
				string[] list = client.listing("LIST");
				Assert.StartsWith("150", list[0]);
				Assert.Contains("Directory Listings Disabled", list[1]);
				Assert.StartsWith("226", list[2]);
				// Listings are disabled: NLST sends "." and the notice, each ended by a bare
				// newline.
				Assert.Equal(".\nDirectory Listings Disabled\n", client.listing("NLST")[1]);
				Assert.Equal("200 Type set to A", client.send("TYPE A"));
				Assert.Equal("200 Type set to I", client.send("TYPE I"));
				Assert.StartsWith("501", client.send("TYPE X"));
				Assert.StartsWith("501", client.send("TYPE"));
				Assert.StartsWith("501", client.send("PORT"));
				Assert.StartsWith("501", client.send("PORT 127,0,0,x"));
				// A command ended by a bare \n is accepted; an empty line gets 500.
				Assert.StartsWith("257", client.send("PWD", "\n"));
				Assert.StartsWith("500", client.send("", "\n"));
				Assert.StartsWith("502", client.send("SYST"));
				// MKD is expected to get 500, not the 502 that SYST gets.
				Assert.StartsWith("500", client.send("MKD x"));
				Assert.StartsWith("221", client.send("QUIT"));
			}
		}

		[Fact]
		public void placeholders_in_home_and_path_are_expanded()
		{
			fx.start();
			File.WriteAllText(ftpuser.configpath + "hosts.cfg", "# cameras from 127.0.0.1 on\ncamera12=127.0.0.12\ncamera1=127.0.0.1\n");
			fx.adduser("erin", "password=pw|home=%user%/%host%|prefix=E_|createpath=1");
			string workdir = Environment.CurrentDirectory;
			// The process's working directory is the root for the session only, and finally
			// restores it for later tests.
			Environment.CurrentDirectory = fx.root;
			try
			{
				using (ftp_client client = new ftp_client())
				{
					client.login("erin", "pw");
					client.send("CWD %prefix%/%ipaddress%/%datern%");
					Assert.StartsWith("226", client.stor("DSC_0004.jpg", photo));
				}
			}
			finally
			{
				Environment.CurrentDirectory = workdir;
			}
			// %prefix% becomes E_, %ipaddress% the client's address and %datern% today's date as
			// yyyy-MM-dd.
			string expected = fx.file("erin/camera1/E_/127.0.0.1/" + DateTime.Now.ToString("yyyy-MM-dd") + "/E_0004.jpg");
			Assert.True(server_fixture.wait_for(() => File.Exists(expected)));
		}

		[Fact]
		public void abor_ends_an_upload_before_and_after_the_client_connects()
		{
			fx.start();
			fx.adduser("alice", "password=secret|home=alice|createpath=1");
			using (ftp_client client = new ftp_client())
			{
				client.login("alice", "secret");
				// This data connection is opened but never written to, so the upload waits on it
				// until ABOR, which answers 426 and then 226.
				TcpClient data = client.pasv();
				Assert.StartsWith("150", client.send("STOR idle.jpg"));
				System.Threading.Thread.Sleep(300); // the transfer waits on the idle client
				Assert.StartsWith("426", client.send("ABOR"));
				Assert.StartsWith("226", client.reply());
				data.Close();
				// Takes the port bytes from the PASV reply without connecting, so the second ABOR
				// comes while the server still waits for a client.
				System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(client.send("PASV"), @",(\d+),(\d+)\)");
				Assert.StartsWith("150", client.send("STOR waiting.jpg"));
				Assert.Matches("^42[56] ", client.send("ABOR")); // 425 when ABOR comes before the data thread looks
				Assert.StartsWith("226", client.reply());
				// After ABOR the passive port no longer accepts connections.
				Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", int.Parse(m.Groups[1].Value) * 256 + int.Parse(m.Groups[2].Value)));
			}
			// Both aborted uploads are expected to leave .frag files.
			Assert.True(server_fixture.wait_for(() => File.Exists(fx.file("alice/idle.jpg.frag")) && File.Exists(fx.file("alice/waiting.jpg.frag"))));
		}

		[Fact]
		public void store_block_data_reaches_the_file()
		{
			string name = fx.file("block.jpg");
			// No server runs in this test; the fixture only provides the root that holds the file.
			LocalFileSystem file = new LocalFileSystem(name, true, false);
			Assert.True(file.store_block(photo, photo.Length));
			file.store_eof();
			Assert.Equal(photo, File.ReadAllBytes(name));
		}

		[Fact]
		public void kill_stops_a_server_that_listens_on_one_adapter()
		{
			// Made directly instead of through fx, so fx.Dispose does not kill it; getstatus 1
			// means listening and 0 stopped.
			ftp_server server = new ftp_server(10, IPAddress.Parse("127.0.0.2"));
			server.start_parallel();
			Assert.True(server_fixture.wait_for(() => server.getstatus() == 1));
			server.kill();
			Assert.True(server_fixture.wait_for(() => server.getstatus() == 0));
		}

		[Fact]
		public void setup_cfg_sets_the_root_and_a_missing_one_is_written()
		{
			Assert.Equal(fx.root, ftpuser.serverroot);
			File.Delete(ftpuser.configpath + "setup.cfg");
			File.Delete(ftpuser.configpath + "hosts.cfg");
			// With both .cfg files gone and serverroot cleared, setserverroot is expected to fall
			// back to /My Documents/Images/, write it to setup.cfg and create hosts.cfg.
			ftpuser.serverroot = null;
			ftpuser.setserverroot();
			Assert.Equal("/My Documents/Images/", ftpuser.serverroot);
			Assert.Equal("root=/My Documents/Images/", File.ReadAllText(ftpuser.configpath + "setup.cfg").Trim());
			Assert.True(File.Exists(ftpuser.configpath + "hosts.cfg"));
		}

		[Fact]
		public void log_writes_the_conversation()
		{
			fx.start();
			fx.adduser("logger", "password=pw|home=logger|log=1");
			// log=1 is expected to write <user>.log in the process's working directory, so the
			// file is deleted before and after the test.
			string log = Path.Combine(Environment.CurrentDirectory, "logger.log");
			File.Delete(log);
			using (ftp_client client = new ftp_client())
			{
				client.login("logger", "pw");
				client.send("PWD");
				client.send("QUIT");
			}
			// Waits for the 221 reply to QUIT to reach the log before reading it.
			Assert.True(server_fixture.wait_for(() => File.Exists(log) && File.ReadAllText(log).Contains("server> 221")));
			string text = File.ReadAllText(log);
			Assert.Contains("logger logged in at", text);
			Assert.Contains("client> PWD", text);
			Assert.Contains("server> 257 \"~/\" is current directory.", text);
			File.Delete(log);
		}

		[Fact]
		public void monitoring_sees_the_session_and_its_files_and_hardkill_ends_it()
		{
			ftp_server server = fx.start();
			fx.adduser("alice", "password=secret|home=alice|createpath=1");
			ftp_server_info info = server.getinfo();
			Hashtable seen = new Hashtable();
			ArrayList files = ArrayList.Synchronized(new ArrayList());
			ftp_session_info watched = null;
			// Both the server and the session call this from their own threads, so seen is locked
			// and keyed by serialno, which hooks each session once.
			info.subscribeServerChange(() =>
			{
				// the server and the session both signal, each from its own thread
				lock (seen)
				{
					foreach (ftp_session_info session in info.clientlist)
					{
						if (session != null && !seen.Contains(session.serialno))
						{
							seen.Add(session.serialno, null);
							watched = session;
							session.monitorfiles();
							// auto_process is expected to pass the full path of each stored file.
							session.auto_process(name => files.Add(name));
						}
					}
				}
			});
			ftp_client client = new ftp_client();
			client.login("alice", "secret");
			client.send("CWD day2");
			// Waits until the session info reflects the CWD, with path "day2/".
			Assert.True(server_fixture.wait_for(() => Array.Exists(info.clientlist, s => s != null && s.username == "alice" && s.path == "day2/")));
			Assert.StartsWith("226", client.stor("DSC_0005.jpg", photo));
			string full = fx.file("alice/day2/DSC_0005.jpg");
			Assert.True(server_fixture.wait_for(() => files.Contains(full)));
			Assert.Equal(full, watched.getlastfile());
			server.hardkill();
			// hardkill returns with the status already 0, while kill is polled.
			Assert.Equal(0, server.getstatus());
			// The control connection is closed, so ReadLine reaches end of stream and reply
			// returns null.
			Assert.Null(client.reply());
			// The server is already dead, so fx.Dispose must not kill it again.
			fx.server = null;
		}
	}
}
