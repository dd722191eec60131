using System;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.IO;

namespace ftps
{
	//exception used to abort and thereby start shutdown sequqence on a session
	internal class FTP_Session_Abort_Exception : Exception
	{
		public FTP_Session_Abort_Exception():base(){}
	}//FTP_Session_Abort_Exception

	public class ftp_session
	{
		private Socket client;
		private bool mode;
		private DataChannel data;
		private string path; //relative path in filesystem
		//parent server
		private ftp_server owner;
		//local access
		private LocalFileSystem fs;
		//public user authentication data
		public ftpuser user;
        public bool active; //this object has not been killed
        private Mutex activeflag; //sync active
        //error if a constructor fails
        public string error;
        // SERIAL NUMBER STUFF =================
        
        private static long nextserialno = 0;
        public long serialno;
        private static Mutex nsn_lock = new Mutex();
        // ===================================================
        public ftp_session(Socket connection,LocalFileSystem filesys,ftp_server ownr)
        {
			nsn_lock.WaitOne();
			serialno = nextserialno++;
			nsn_lock.ReleaseMutex();
        	//set file access and user
        	error="";
        	mode = false; //default this to ASCII
        	data = null;
        	user = null;
        	path = "";
        	//file access
        	fs = filesys;
        	//setup parent
        	owner = ownr;
        	//setup sync mutex
        	activeflag = new Mutex();
			//begin actual connection
			try
			{
				client = connection.Accept(); //blocking call
                //await login
                active = true;

                //in case of login, main service sequence is put into a seperate thread
                Thread t_logincheck = new Thread(new ThreadStart(start_thread));
                t_logincheck.Start();
			}//try
			catch(Exception e)
			{
                active = false;
				//pass the socket parent
				error=e.Message;
				return;
			}//catch
		}//constructor
		
	    private void start_thread()
	    {
	    	//wrapping function for engine - controls shutdown
			try
			{
				engine();
			}//try
			catch(FTP_Session_Abort_Exception e)
			{
				//control socket is shutting down - probably do a last minute cleanup
				if (data != null) //close data stream
				{
					data.kill();
				}
				error = "Session killed by external command : " + e.Message;
			}//catch
			catch(SocketException){} //parent has been closed
			//close up shop
			try
			{
                client.Shutdown(SocketShutdown.Both);
                client.Close();
			}//try
			catch(Exception e)
			{
				error = "Couldn't close connection: " + e.Message;
			}//catch
			signalchange();
            statuschangeHandlers = null;
            owner.removeclient(this);
        }//start_thread
        
        private void engine()
        { //1) login and 2) parse stages
			bool continue_status = login();
			if (continue_status)
			{
				parse();
			}//if
			kill(); //end session
        }//engine
        
        
        
        //active access methods
        public bool check_active()
        {
        	activeflag.WaitOne();
        	bool retval = active;
        	activeflag.ReleaseMutex();
        	return retval;
        }//check_active
        
        public void kill()
        {
        	activeflag.WaitOne();
        	active = false;
        	activeflag.ReleaseMutex();
        }//kill
		
		private bool login()
		{//login				
			string buf=null;
			//greet first-timers
			send_msg("220-NOTE - This server only implements a subset of the FTP protocol.");
			send_msg("220-All functions may not be available to an end user.");
			send_msg("220----------");
			send_msg("220 Server Ready. Please give username.");
			while(true)
			{
				//enforce login order
				if (buf != null)
				{
					send_msg("530 Please login with USER and PASS.");
				}
				buf = recv_msg(10,1024);
				if (buf.ToUpper().StartsWith("QUIT"))
				{
					return false;
				}//if
				if (buf.ToUpper().StartsWith("SYST"))
				{
					send_msg("502 Command not implemented.");
					buf = null;
				}//if
				else if (buf.ToUpper().StartsWith("USER "))
				{
					string username = buf.Substring(5);
					send_msg("331 Username Okay.  Please provide password.");
					buf = null; //reset for login sequence
					do //login sequence
					{
						if (buf != null)
						{
							send_msg("530 Please login with USER and PASS.");
						}
						buf = recv_msg(10,1024);
						if (buf.ToUpper().StartsWith("QUIT")) //abort if requested
						{
							return false;
						}
						if (buf.ToUpper().StartsWith("SYST"))
						{
							send_msg("502 Command not implemented.");
							buf = null;
						}//if
					}while(buf == null || !buf.ToUpper().StartsWith("PASS ")); //do logon sequence while only PASS or QUIT commands
					string password = buf.Substring(5);
					user = new ftpuser(username,password);
					//check login
					if (!user.authenticated) //user flagged for explicit authentication - check accounts and supply password
					{
						send_msg("530 Invalid Login");
						buf = null; //answered
					}//if
					if (user.authenticated)
					{
						break;
					}//if
				}//if
			}//while
			//authenticated - check for lockout
			user.setRenamer(new renamer(((IPEndPoint)client.RemoteEndPoint).Address,user));
			send_msg("230 User sucessfully logged in.");
			owner.signalLogin(); //notify owner of login
			return true;
		}//login
		private void parse()
		{
			string buf=null;
			bool quitstatus = false;
			//emit session change
			signalchange();
			while(quitstatus == false)
			{
				buf = recv_msg(10,1024); //TCP protocol layer seperates with \r\n, we convert this to terminate with \n, so max command length is 1024
				if (buf.ToUpper().StartsWith("TYPE")) //I|A
				{
					type(buf);
				}//type
				else if (buf.ToUpper().StartsWith("PASV")) //generate a new passive session on a seperate port (new socket)
				{
					string return_string = "";
					if (data != null)
					{
						if(data.check_active())
						{
							data.kill(); //close an open data connection
						}//if
					}
					//new passive data channel
					data = new DataChannel(this,(IPEndPoint)client.LocalEndPoint,ref return_string,ref error);
					if (data.check_active())
					{
						send_msg("227 Entering Passive Mode " + return_string);
					}//if
					else
					{
						send_msg("425 Can't Open Data Connection!");
					}
				}
				else if (buf.ToUpper().StartsWith("PORT")) //start a data thread by connecting to the user
				{//recv IP/port info
					IPEndPoint port_info = null;
					//kill the data thread if its open
					if(data != null)
					{
						if(data.check_active())
						{
							data.kill(); //close an open data connection
						}//if
					}
					try
					{
						data = new DataChannel(this,buf.Substring(5),ref port_info,ref error);
						if (data.check_active())
							send_msg("200 Port Command Sucessful");
						else
							send_msg("425 Can't Open Data Connection!");
					}
					catch(Exception) //no or malformed h1,h2,h3,h4,p1,p2
					{
						send_msg("501 Syntax Error in Arguments");
					}
				}
				else if (buf.ToUpper().StartsWith("STOR"))
				{
					if (data == null || !data.check_active())
					{
						send_msg("503 Data Channel Not Open! " + error);
					}
					else
					{
						if (buf.Length > 5)
						{
							//hidden approach to creating paths
							if (user.createpath)
							{
								fs.createpath(user.path(path));
							}
							string filename = filepath(buf.Substring(5));
							data.putfile(fs.LoadFile(user.path(filename),true,user.overwrite,user.path_inactive(filename)),mode);
						}
						else
						{
							send_msg("501 Filename not given.");
						}
					}
				}//STOR
				else if(buf.ToUpper().StartsWith("CWD"))
				{
					cwd(buf);
				}//CWD
				else if(buf.ToUpper().StartsWith("PWD"))
				{
					//return root directory
					send_msg("257 \"~/" + path + "\" is current directory.");
				}
				else if(buf.ToUpper().StartsWith("QUIT"))
				{
					quitstatus = true;
					send_msg("221 Closing control connection. Goodbye!"); //assume all data connections are closed...
				}//QUIT
				else if(buf.ToUpper().StartsWith("ABOR"))
				{
					//abort file transfer
					if (data != null && data.check_active())
					{
						data.kill();
						while(!data.check_shutdown()); //wait for transfer to finish
					}//if
					send_msg("226 Data Transfer Aborted!");
				}//ABOR
				else if(buf.ToUpper().StartsWith("SYST"))
				{
					send_msg("502 Command not implemented.");
				}//SYST
				else if(buf.ToUpper().StartsWith("LIST"))
				{
					if (data == null)
					{
						send_msg("503 Data Channel Not Open! " + error);
					}
					else
					{
						data.send_list();
					}
				}//LIST
				else if (buf.ToUpper().StartsWith("NLST"))
				{
					if (data == null)
					{
						send_msg("503 Data Channel Not Open! " + error);
					}
					else
					{
						data.send_nlist();
					}
				}//NLST
				else
				{
					//otherwise parse extended commands
					if (!parse_extended(buf))
					{
						send_msg("500 Command not understood."); //always an error response, run through aux parsers first
					}//if
				}
			}//while
		}//parse
		//combines the current directory with a file name, resolving relative directories
		private string filepath(string name)
		{
			string[] elements = (path + name).Replace("\\","/").Split(new Char[]{'/'});
			string[] kept = new string[elements.Length];
			int count = 0;
			foreach (string element in elements)
			{
				if (element == "" || element == ".")
				{
					continue;
				}//if
				if (element == "..")
				{
					if (count > 0)
					{
						count--;
					}//if
					continue;
				}//if
				kept[count++] = element;
			}//foreach
			return String.Join("/", kept, 0, count);
		}//filepath
		//extended command parser - returns true to indicate it is parsed
		private bool parse_extended(string buf)
		{
			return false;
		}//parse_extended
		private void type(string buffer)
		{
			if (buffer.Length < 6)
			{
				send_msg("501 Syntax Error in Arguments");
				return;
			}//if
			if ((buffer[5] == 'I') || buffer[5] == 'i')
			{
				mode = true;
				send_msg("200 Type set to I");
			}
			else if ((buffer[5] == 'A') || (buffer[5] == 'a'))
			{
				mode = false;
				send_msg("200 Type set to A");
			}
			else
			{
				send_msg("501 Syntax Error in Arguments");
			}
		}//type
    	//platform dependent - possible parent path conversion - IPS treats "/\" as being the parent direcotry sep.
    	private void cwd(string buffer)
    	{
    		string oldpath = path; //always return to your roots
    		if (buffer.Length < 5)
    		{
    			send_msg("250 Directory sucessfully changed (No path supplied)");
    			return;
    		}//if
    		string temppath = buffer.Substring(4);
    		if (!temppath.StartsWith("/")) //the path is relative
    		{
    			path += temppath;
    		}//if
			else if(temppath.Length >= 1) //the path is absolute
			{
				path = temppath.Substring(1);
			}//else if
			else
			{
				path = "";
			}//else
			path = path.Replace("\\","/");
			if (!path.EndsWith("/") && path.Length > 0)
			{
				path += "/";
			}//convert the tail portion to standardized representation
			path = user.properties.rename(path); //check for rename property
			path = path.Replace("//","/"); //remove any duplicate mapping seps
			//squash off any leading root indicators
			while(path.StartsWith("/"))
			{
				if(path.Length > 1)
				{
					path = path.Substring(1);
				}//if
				else
				{
					path = "";
				}//else
			}//while
			//strip relative directories
			if(path.IndexOf("..") != -1 || path.IndexOf("./") != -1)
			{
				string newpath = "";
				string[] elements = path.Split(new Char[]{'/'});
				//pass 1 - substitutions
				for(int i=0;i<elements.Length;i++)
				{
					if(elements[i] == ".." && i > 0)
					{
						for(int j=i-1;j>=0;j--)
						{
							if (elements[j] != "..")
							{
								elements[j] = "..";
								break;
							}//if
						}//for
					}//if
				}//for
				//pass 2 - contraction
				for(int i=0;i<elements.Length;i++)
				{
					if (elements[i] != ".." && elements[i] != "." && elements[i] != "")
					{
						newpath += elements[i] + "/";
					}//if
				}//for
				path = newpath;
			}//if
			if (user.createpath == false && fs.verifypath(user.path(path)) == false) 
			{
				send_msg("550 Directory does not exist");
				//revert path
				path = oldpath;
				return;
			}//if
			send_msg("250 Directory sucessfully changed to ~/" + path);
    		signalchange(); //emit sessions update
    	}//cwd
    	public ftp_session_info getinfo()
    	{
    		bool data_active = false;
    		//update status
    		if (data != null)
    		{
    			data_active = data.check_active();
    		}
    		return new ftp_session_info(user,client,data_active,path,this);
    	}
    	//send data
    	public void send_text(string msg)
    	{
    		Byte[] buf = System.Text.Encoding.ASCII.GetBytes(msg);
    		try
    		{
    			client.Send(buf,SocketFlags.None);
    		}
    		catch (Exception)
    		{
    		}
    	}//send_text
    	public void send_msg(string msg)
    	{
    		send_text(msg + "\r\n");
    		//write the message to logfile
    		if (user != null && user.authenticated == true && user.log == true)
    		{
    			try
    			{
	    			StreamWriter logs = new StreamWriter(user.username + ".log",true,System.Text.Encoding.ASCII);
	    			logs.WriteLine("server> " + msg);
	    			logs.Close();
    			}
    			catch(Exception){} //ignore failures
    		}
    	}//send_msg
    	
    	//receives data - takes rcvfrom, 1) maximum length and
    	// terminate sequence of chars
    	private string recv_msg(byte terminate,int maxlength)
    	{
    		Byte[] buffer = new byte[maxlength];
    		Byte[] monobyte = new byte[1];
    		int length = 0;
    		//read loop, one byte at a time until terminate char
    		do
    		{
    			if (!check_active()) //session abort
    			{
    				throw new FTP_Session_Abort_Exception();
    			}
    			//wait for data, checking for a session abort meanwhile
    			while (client.Available == 0 && !client.Poll(1000,SelectMode.SelectRead))
    			{
    				if (!check_active())
    				{
    					throw new FTP_Session_Abort_Exception();
    				}
    				Thread.Sleep(100);
    			}//while
    			if (client.Receive(monobyte,1,SocketFlags.None) == 0)
    			{
					kill(); //set the object so that its marked as in the destructive state
					return "";
    			}//if
    			buffer[length] = monobyte[0]; //add to buffer
    			if(length < maxlength-1)
    			{
    				length++;
    			}//if
    		}while(monobyte[0] != terminate); //ignore terminate sequence
    		//convert back and trim the terminator and a CR before it
    		string retval = System.Text.Encoding.ASCII.GetString(buffer,0,buffer.Length).Substring(0,length-1).TrimEnd('\r');
    		//log data
    		if (user != null && user.authenticated == true && user.log == true)
    		{
    			try
    			{
	    			StreamWriter logs = new StreamWriter(user.username + ".log",true,System.Text.Encoding.ASCII);
	    			logs.WriteLine("client> " + retval);
	    			logs.Close();
    			}
    			catch(Exception){} //ignore failures
    		}
    		return retval;
    	}//recv_msg
    		
    	//message sent on client amendment (info related to data channel)
		public delegate void SessionStatusChanged();

        private event SessionStatusChanged statuschangeHandlers = null; //refresh info, does not imply death
        
	    public event SessionStatusChanged statuschange //client change
	    {
			add
			{
           		statuschangeHandlers += value;
		    }
		    remove
		    {
		    	statuschangeHandlers -= value;
			}
	    }//event
		public void signalchange()
		{
			//notify subscribers of a status change
			if (statuschangeHandlers != null)
			{
				statuschangeHandlers();
			}//if
		}
		//message sent a file has been recieved
		public delegate void FileRecieved(string filename);

        private event FileRecieved filerecv = null; //new file notification
        
    	public event FileRecieved NewFileRecieved //recivefilename change
		    {
				add
				{
               		filerecv += value;
			    }
			    remove
			    {
			    	filerecv -= value;
				}
			}//event
		public void signalnewfile(string filename)
		{
			//set the message to a filename which has been recieved
			if (filerecv != null)
			{
				filerecv(filename);
			}//if
		}//signalnewfile
		
    	
	}//ftp_session
	//information about a specific session
	public class ftp_session_info
	{
		//needs thread mutexing
		public string username;
		public string path;
		public string remotehost;
		public bool running;
		//auto process file and lastfile
		private string lastfile;
		private Mutex lastfile_sync;

		private ftp_session.SessionStatusChanged ssc_event;
		//monitorfiles subscription event object
		private ftp_session.FileRecieved filemonitor;
		public bool activefilexfer;
		public ftp_session inst;
		public long serialno //readonly
		{
			get
			{
				return inst.serialno;
			}//get
		}//serialno
		public delegate void InfoUpdate();
    	private event InfoUpdate infoupdate = null;
	    public event InfoUpdate InfoUpdateEvent //user access
	    {
			add
			{
           		infoupdate += value;
		    }
		    remove
		    {
		    	infoupdate -= value;
			}
	    }//event
		public ftp_session_info(ftpuser user,Socket controlconnection,bool activexfer,string pathv,ftp_session session)
		{
			if (user!= null)
			{
				username=user.username;
			}//if
			else
			{
				username="Not logged in";
			}//else
			path = pathv;
			inst = session;
			try
			{
				remotehost = controlconnection.RemoteEndPoint.ToString();
			}
			catch
			{
				remotehost = "unknown";
			}//catch
			activefilexfer = activexfer;
			lastfile = "";
			lastfile_sync = new Mutex();
			ssc_event = null;
			filemonitor = null;
			running = true;
		}//constructor
		public void getupdate()
		{
			//confirm first that its running
			if(inst.check_active() == false)
			{
				running = false;
				signalupdate();
				return;
			}
			//then actually update
			ftp_session_info tgt = inst.getinfo();
			username = tgt.username;
			path = tgt.path;
			remotehost = tgt.remotehost;
			activefilexfer = tgt.activefilexfer;
			signalupdate();
		}//getupdate
		public void autoupdate()
		{
			ssc_event = new ftp_session.SessionStatusChanged(getupdate);
			inst.statuschange += ssc_event;
		}//autoupdate
		public void stopupdate()
		{
			if(ssc_event != null)
			{
				inst.statuschange -= ssc_event;
			}//if
			ssc_event = null;
		}//stopupdate
		private void signalupdate()
		{
			if(infoupdate!=null)
			{
				infoupdate();
			}//if
		}//signalupdate
		//wrapper for InfoUpdateEvent
		public void subscribeUpdate(InfoUpdate evnt)
		{
			infoupdate += evnt;
		}//subscribeUpdate
		public void unsubscribeUpdate(InfoUpdate evnt)
		{
			infoupdate -= evnt;
		}//unsubscribe
		public void CancelAllUpdates()
		{
			//user attempt to get rid of all the subscriptions
			infoupdate = null;
		}//cancelallUpdates
		// Auto Processing Section with common subscriber methods //////
		private void setlastfile(string filename)
		{
			//threadsafe current status
			lastfile_sync.WaitOne();
			lastfile = filename;
			lastfile_sync.ReleaseMutex();
			//update client
			signalupdate();
		}//setlastfile
		public string getlastfile()
		{
			//threadsafe retrieval of last file
			lastfile_sync.WaitOne();
			string ret = lastfile;
			lastfile_sync.ReleaseMutex();
			return ret;
		}//getlastfile
		//Lastfile (above) method for monitoring
		public void monitorfiles()
		{
			if (filemonitor == null)
			{
				filemonitor = new ftp_session.FileRecieved(setlastfile);
				inst.NewFileRecieved += filemonitor;
			}//if
		}//monitorfiles
		public void monitorfiles_stop()
		{	//undo monitoring
			if (filemonitor != null)
			{
				inst.NewFileRecieved -= filemonitor;
				filemonitor = null;
			}
		}//monitorfiles stop
		public void auto_process(ftp_session.FileRecieved delegatefunc)
		{
			inst.NewFileRecieved += delegatefunc;
		}//auto_process
		//Traditional filemonitor method above
		/// #######################################
	}//ftp_session_info
}//namespace
