using System;
using System.Collections;

namespace ftps
{
	/// <summary>
	/// Starts the server, prints its sessions and the files they receive, and stops it on a line
	/// from standard input.
	/// </summary>
	public class startup
	{
		private static ftp_server server;
		private static ftp_server_info info;
		private static Hashtable seen = new Hashtable();

		public static void Main()
		{
			ftpuser.setserverroot();
			server = new ftp_server();
			server.start_parallel();
			info = server.getinfo();
			info.subscribeServerChange(new ftp_server_info.ServerChange(showsessions));
			Console.WriteLine("Serving " + ftpuser.serverroot + " for the users in " + ftpuser.configpath + ". Press Enter to stop.");
			Console.ReadLine();
			server.hardkill();
		}//Main

		private static void showsessions()
		{
			//sessions signal changes from their own threads
			lock (seen)
			{
				foreach (ftp_session_info session in info.clientlist)
				{
					if (session == null)
						continue;
					Console.WriteLine("session " + session.username + " from " + session.remotehost + " in ~/" + session.path + (session.activefilexfer ? " (transfer open)" : ""));
					if (!seen.Contains(session.serialno))
					{
						seen.Add(session.serialno, null);
						session.auto_process(new ftp_session.FileRecieved(showfile));
					}//if
				}//foreach
			}//lock
		}//showsessions

		private static void showfile(string filename)
		{
			Console.WriteLine("received " + filename);
		}//showfile
	}//startup
}//namespace
