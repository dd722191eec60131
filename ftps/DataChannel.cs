/*
 * Runs one FTP data connection for an ftp_session, either listening for the client (passive) or
 * connecting out to an address the client gave (active). A constructor prepares the socket and
 * records the mode. A later call to putfile, send_list or send_nlist sends the 150 reply, gets a
 * connected client socket, moves the data and answers with a final code. Uploads run on their own
 * thread and poll the active flag every 100 ms, so a kill from another thread aborts them. Two
 * mutexes guard the active and shutdown flags that callers and that thread share.
 */
using System;
using System.IO;

namespace ftps
{
	/// <summary>
	/// Controls FTP Data Channels.
	/// </summary>
	internal class DataChannel
	{
		/// <summary>
		/// In passive mode this is the listening socket. In active mode it is an unconnected socket
		/// that later becomes the client connection itself.
		/// </summary>
		private System.Net.Sockets.Socket dataconnection;
		/// <summary>
		/// Client endpoint to connect to; only the active mode constructor sets it.
		/// </summary>
		private System.Net.IPEndPoint dc_address;

		private ftp_session owner;

		/// <summary>
		/// True while the channel may still be used. It is cleared by kill or a failed constructor,
		/// and transfer loops read it through check_active.
		/// </summary>
		private bool active;
		private System.Threading.Mutex activeflag;
		
		/// <summary>
		/// True for active mode (the server connects out), false for passive mode (the server
		/// accepts).
		/// </summary>
		private bool mode;
		/// <summary>
		/// True when no transfer thread is using dataconnection, so kill may close it.
		/// putfile_start holds it false while it runs.
		/// </summary>
		private bool shutdown;
		private System.Threading.Mutex shutdownflag;

		/// <summary>
		/// The file an upload writes into, set by putfile before the thread starts.
		/// </summary>
		private LocalFileSystem datafile;

		/// <summary>
		/// passive mode constructor
		/// </summary>
		public DataChannel(ftp_session owner_decl, System.Net.IPEndPoint master, 
			             ref string sockinfo, ref string error)
		{
			shutdownflag = new System.Threading.Mutex();
			activeflag = new System.Threading.Mutex();

			// The channel starts idle, so a kill before any transfer closes the socket.
			shutdownflag.WaitOne();
			shutdown = true;
			shutdownflag.ReleaseMutex();

			try
			{
				dataconnection = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
					System.Net.Sockets.SocketType.Stream,System.Net.Sockets.ProtocolType.Tcp);
				//bind socket
				System.Net.IPEndPoint dc_info = new System.Net.IPEndPoint(master.Address,0);
				// Port 0 lets the system pick a free port on the local address of the control
				// connection (master).
				dataconnection.Bind(dc_info);
				//listen!
				dataconnection.Listen(1);

				//get server info
				dc_info = (System.Net.IPEndPoint)dataconnection.LocalEndPoint;
				// Builds the PASV tail h1,h2,h3,h4,p1,p2 by splitting the port into high and low
				// bytes; port 5001 gives 19 and 137 (19*256+137). The Replace below turns every
				// dot in sockinfo into a comma, including any text the caller put before it.
				sockinfo += "(" + (dc_info.Address.ToString()) + "," + 
					(dc_info.Port / 256).ToString() + "," + 
					(dc_info.Port - (dc_info.Port/256) * 256).ToString() + ")";
				sockinfo=sockinfo.Replace('.',',');

				active = true;
				mode = false;
				owner = owner_decl;
			}
			catch (System.Net.Sockets.SocketException x)
			{
				// On failure the caller gets sockinfo "ERROR" and an appended message, and the
				// channel stays inactive.
				error += "Couldn't open Data Channel! : " + x.Message;
				sockinfo = "ERROR";
				active = false;
			}
		}

		/// <summary>
		/// active mode constructor, address must be in "h1,h2,h3,h4,p1,p2" format
		/// </summary>
		public DataChannel(ftp_session owner_decl, string command, 
			                 ref System.Net.IPEndPoint sockinfo, ref string error)
		{
			shutdownflag = new System.Threading.Mutex();
			activeflag = new System.Threading.Mutex();

			shutdownflag.WaitOne();
			shutdown = true;
			shutdownflag.ReleaseMutex();

			string ip_address = "";
			string port = "";
			int dec_port = 0;

			int i;
			int commas = 0;

			for (i=0;i<command.Length;i++)
				if (command[i]!=',')
					ip_address += "" + command[i];
				else
				{
					if (commas == 3)
						break;
					ip_address += ".";
					commas +=1;
				}

			// Reads the port bytes after that comma. The first non-digit folds the digits so far
			// in as dec_port*256+byte and raises commas to 4. The loop ends at the end of the
			// string or at the next non-digit.
			while (i < command.Length - 1)
			{
				i++;
				if ((command[i]>='0')&&(command[i]<='9'))
					port += "" + command[i];
				else
				{
					if (commas == 4)
						break;
					commas += 1;
					dec_port = dec_port * 256 + int.Parse(port);
					port = "";
				}
			}

			// Folds in the last byte: for "19,137" this gives 19*256+137 = 5001. This parsing runs
			// before the try, so a malformed address or port throws out of the constructor.
			dec_port = dec_port * 256 + int.Parse(port);
			sockinfo = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip_address),dec_port);

			try
			{
				// The socket is only created here; the connection to dc_address is made when a
				// transfer starts.
				dataconnection = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
					System.Net.Sockets.SocketType.Stream,System.Net.Sockets.ProtocolType.Tcp);

				dc_address = sockinfo;

				active = true;
				mode = true;
				owner = owner_decl;
			}
			catch (System.Net.Sockets.SocketException x)
			{
				error += "Couldn't open Data Channel to Client! : " + x.Message;
				sockinfo = null;
				active = false;
			}
		}

		/// <summary>
		/// Returns true on active, false on not active.
		/// </summary>
		public bool check_active()
		{
			// Reads under activeflag so a transfer thread sees a kill made on another thread.
			activeflag.WaitOne();
			bool output = active;
			activeflag.ReleaseMutex();
			return output;
		}

		/// <summary>
		/// Check Shutdown State.
		/// </summary>
		public bool check_shutdown()
		{
			shutdownflag.WaitOne();
			bool output = shutdown;
			shutdownflag.ReleaseMutex();
			return output;
		}

		/// <summary>
		/// Kill Data Channel!
		/// </summary>
		public void kill()
		{
			// Clears active first so the polling loops in putfile_start and send_string stop, then
			// tells the session.
			activeflag.WaitOne();
			active = false;
			activeflag.ReleaseMutex();

			owner.signalchange();

			shutdownflag.WaitOne();

			// Closes dataconnection only when no transfer thread owns it. A running putfile_start
			// closes its own sockets and then sets shutdown back to true.
			if (shutdown)
			{
				try
				{
					dataconnection.Shutdown(System.Net.Sockets.SocketShutdown.Both);
					dataconnection.Close();
				}
				catch (System.Exception) { }
			}
			shutdownflag.ReleaseMutex();
		}
		
		/// <summary>
		/// Transmit file to FTP Client.
		/// </summary>
		public void getfile(string filename, bool mode)
		{
			getfile(new LocalFileSystem(filename,false,false),mode);
		}

		/// <summary>
		/// Transmit file to FTP Client.
		/// </summary>
		public void getfile(LocalFileSystem fs, bool mode)
		{

		}

		/// <summary>
		/// Receive file from FTP Client.
		/// </summary>
		public void putfile(string filename, bool mode)
		{
			putfile(new LocalFileSystem(filename,true,false),mode);
		}

		/// <summary>
		/// Receive file from FTP Client.
		/// </summary>
		public void putfile(LocalFileSystem fs, bool mode)
		{
			// datafile must be set before the thread starts because putfile_start reads it. This
			// method returns at once, and the replies come from the thread.
			datafile = fs;
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(putfile_start));
			thread.Start();
		}
	
		/// <summary>
		/// Upload thread: sends 150, gets a client socket, lets AsyncTransfer copy data into
		/// datafile while polling for a kill, maps the result to a reply code, then tears down and
		/// announces the new file.
		/// </summary>
		private void putfile_start()
		{
			// Set only after a 226 reply, so signalnewfile fires only for complete uploads.
			bool note = false;

			shutdownflag.WaitOne();
			// Marks the socket as owned by this thread, so kill leaves it open.
			shutdown = false;
			shutdownflag.ReleaseMutex();

			owner.send_msg("150 Opening Data Connection...");

			if (check_active() == false)
			{
				owner.send_msg("425 Could Not Open Data Connection!");
				//killed before this thread ran, while shutdown was false
				datafile.store_abort();
				try{dataconnection.Close();}
				catch (System.Exception) { };

				// Hands the socket back to idle before leaving, as every exit path of this method
				// does.
				shutdownflag.WaitOne();
				shutdown = true;
				shutdownflag.ReleaseMutex();

				return;
			}

			System.Net.Sockets.Socket client_connection = null;

			//open connection to client
			if (mode)
			{
				client_connection = dataconnection; //connected in the transfer's try below
			}
			else
			{
				dataconnection.Blocking = false;
				bool accepted;
				
				accepted = false;
				// A non-blocking Accept throws SocketException while no client has connected, so
				// this loop spins and checks after each miss whether the channel was killed.
				while (accepted==false)
				{
					try
					{
						// Set true before Accept so only a thrown exception keeps the loop going.
						accepted = true;
						client_connection = dataconnection.Accept();
					}
					catch (System.Net.Sockets.SocketException)
					{
						accepted = false;

						if (check_active() == false)
						{
							owner.send_msg("426 File Transfer Manually Aborted");
							datafile.store_abort();
							try{dataconnection.Close();}
							catch (System.Exception) { };

							shutdownflag.WaitOne();
							shutdown = true;
							shutdownflag.ReleaseMutex();

							return;
						}
					}
				}

				try
				{
					// Restores blocking so transfer reads wait for data. The listening socket is
					// then closed, because a channel takes only one connection.
					dataconnection.Blocking = true;
				}
				catch (System.Exception) { };
				try
				{
					client_connection.Blocking = true;
				}
				catch (System.Exception) { };

				try
				{
					dataconnection.Close();
				}
				catch (System.Exception) { };
			}

			owner.signalchange();
			
			try
			{
				// In active mode the connect happens inside this try, so a refused connection
				// becomes a 426 reply.
				if (mode)
					client_connection.Connect(dc_address);
				AsyncTransfer trans = new AsyncTransfer(client_connection,datafile);

				// Polls every 100 ms. On a kill it sets trans.status false and jumps to the
				// manual-abort reply.
				while (trans.isRunning)
				{
					if (check_active()==false)
					{
						trans.status = false;
						throw new FTP_Session_Abort_Exception();
					}
					System.Threading.Thread.Sleep(100);
				}

				// An error the transfer recorded is rethrown here, on this thread, into the
				// handlers below.
				if (trans.error != null)
					throw trans.error;

				// A negative errorcode means the file was never opened, so there is nothing to
				// finish.
				if (datafile.errorcode >= 0)
					datafile.store_eof();
				
				try
				{
					// Reply by errorcode: 0 means success, a negative value means the file could
					// not be opened, 128 means shutdown, and any other positive value means a
					// write error. A failed reply send is ignored so the cleanup still runs.
					if (datafile.errorcode == 0)
					{
						owner.send_msg("226 File Transfer Complete");
						note = true;
					}
					else if (datafile.errorcode < 0)
						owner.send_msg("450 Could not open file for writing");
					else if (datafile.errorcode == 128)
						owner.send_msg("421 Service shutting down, all actions aborted");
					else
						owner.send_msg("450 Error writing file to disc");
				}
				catch (System.Net.Sockets.SocketException) { };
			}
			catch (System.Net.Sockets.SocketException x)
			{
				owner.send_msg("426 File Transfer Aborted - " + x.Message);
				datafile.store_abort();
			}
			catch (FTP_Session_Abort_Exception)
			{
				owner.send_msg("426 File Transfer Manually Aborted");
				datafile.store_abort();
			}

			// shutdown is still false here, so kill only clears active and signals; the sockets
			// are closed just below.
			kill();

			try
			{
				client_connection.Shutdown(System.Net.Sockets.SocketShutdown.Both);
				client_connection.Close();
			}
			catch (System.Exception) { };

			shutdownflag.WaitOne();
			shutdown = true;
			shutdownflag.ReleaseMutex();

			owner.signalchange();

			// Only an upload that got 226 is announced, under the file's final name from datafile.
			if (note)
				owner.signalnewfile(datafile.getfinalfilename());
		}

		/// <summary>
		/// Transmit list of "files" (no files) to FTP Client.
		/// </summary>
		public void send_list()
		{
			string output;

			// A fixed listing in Unix ls -l form; no directory is read.
			output = "total 0\n";
			output += "-rwxrwxr--    1 root     root            0 Jan  1 00:00 .\n";
			output += "-rwxrwxr--    1 root     root            0 Jan  1 00:00 Directory Listings Disabled\n";

			send_string(output);
		}

		/// <summary>
		/// Transmit list of "names to see" (no names) to FTP Client.
		/// </summary>
		public void send_nlist()
		{
			string output;

			// Fixed NLST reply, one name per line.
			output = ".\n";
			output += "Directory Listings Disabled\n";

			send_string(output);
		}

		/// <summary>
		/// Runs on the caller's thread, unlike putfile, with the same 150 reply and
		/// accept-or-connect steps, and a 226 reply once the text is sent.
		/// </summary>
		private void send_string(string msg)
		{
			owner.send_msg("150 Opening Data Connection...");

			if (check_active() == false)
			{
				owner.send_msg("425 Could Not Open Data Connection!");

				shutdownflag.WaitOne();
				shutdown = true;
				shutdownflag.ReleaseMutex();

				return;
			}

			System.Net.Sockets.Socket client_connection = null;

			//open connection to client
			if (mode)
			{
				// Active mode connects right away; a failure replies 425 and kills the channel.
				client_connection = dataconnection;
				try
				{
					client_connection.Connect(dc_address);
				}
				catch (System.Net.Sockets.SocketException x)
				{
					owner.send_msg("425 Could Not Open Data Connection! " + x.Message);
					kill();
					return;
				}
			}
			else
			{
				// Same polling accept loop as in putfile_start.
				dataconnection.Blocking = false;
				bool accepted;
				
				accepted = false;
				while (accepted==false)
				{
					try
					{
						accepted = true;
						client_connection = dataconnection.Accept();
					}
					catch (System.Net.Sockets.SocketException)
					{
						accepted = false;

						if (check_active() == false)
						{
							owner.send_msg("426 File Transfer Manually Aborted");

							shutdownflag.WaitOne();
							shutdown = true;
							shutdownflag.ReleaseMutex();

							return;
						}
					}
				}

				try
				{
					dataconnection.Blocking = true;
				}
				catch (System.Exception) { };
				try
				{
					client_connection.Blocking = true;
				}
				catch (System.Exception) { };

				try
				{
					dataconnection.Close();
				}
				catch (System.Exception) { };
			}

			// The text goes out as ASCII bytes in one Send call.
			client_connection.Send(System.Text.Encoding.ASCII.GetBytes(msg));

			try
			{
				owner.send_msg("226 Transfer Complete");
			}
			catch (System.Exception) { };

			// shutdown is still true here, so kill also shuts down and closes dataconnection,
			// which in active mode is client_connection itself. The second close below sits in a
			// try.
			kill();

			try
			{
				client_connection.Shutdown(System.Net.Sockets.SocketShutdown.Both);
				client_connection.Close();
			}
			catch (System.Exception) { };

			shutdownflag.WaitOne();
			shutdown = true;
			shutdownflag.ReleaseMutex();
		}
	}
}
