using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections;

namespace ftps
{
	public class ftp_server
	{
		private const int portno = 21;
		private int queue_limit;
		private IPAddress listenIP;
		private LocalFileSystem fs;
		private int status;
		// -1 values
		// 0 sock == null
		// 1 sock != null

		//lock for when any sort of accessing operation is done
		//that requires syncronization on the userlist
		private Mutex statusflag;
		private string error;
		private AutoResetEvent userlist_lock;
		private Socket sock;
		public ArrayList clientlist;
		//events
		public delegate void ClientChange();
		
		private event ClientChange clientchange = null; //some client has died
		
		public event ClientChange ClientChangeEvent //client change
		{
			add
			{
          		clientchange += value;
          	}
          	remove
          	{
          		clientchange -= value;
       		}
        }//event
        
		public ftp_server()
		{
			queue_limit = 10; //max of 10 clients
			listenIP = IPAddress.Any;
			status = 0;
			error = "";
			sock = null;
			statusflag = new Mutex();
			fs = new LocalFileSystem();
			clientlist = new ArrayList();
			userlist_lock = new AutoResetEvent(true);
		}//constructor

		public ftp_server(int clients)
		{
			queue_limit = clients;
			listenIP = IPAddress.Any;
			status = 0;
			error = "";
			sock = null;
			statusflag = new Mutex();
			fs = new LocalFileSystem();
			clientlist = new ArrayList();
			userlist_lock = new AutoResetEvent(true);
		}//constructor
		public ftp_server(int clients,IPAddress adapter)
		{
			queue_limit = clients;
			listenIP = adapter;
			status = 0;
			error = "";
			sock = null;
			statusflag = new Mutex();
			fs = new LocalFileSystem();
			clientlist = new ArrayList();
			userlist_lock = new AutoResetEvent(true);
		}
		public static ftp_server spawn() //static constructor - spawns a server
		{
			ftp_server instance = new ftp_server(); //create
			instance.start_parallel();
			return instance;
		}//spawn
		public void setFileSystem(LocalFileSystem newfs)
		{
			fs = newfs;
		}//setFileSystem
		public void start_parallel()
		{
			Thread t_thread = new Thread(new ThreadStart(start));
			t_thread.Start();
		}//start_parallel
		public void start()
		{
			try
			{
				sock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
				IPEndPoint point = new IPEndPoint(listenIP,portno);
				sock.Bind(point);
				sock.Listen(queue_limit);
			}
			catch(SocketException e)
			{//any errors - reset and return
				if (sock != null)
					sock.Close();
				error += "Could not establish ftp connection :" + e.Message;
				return;
			}//catch

			//synced change of status
			statusflag.WaitOne(); //start queue
			status = 1;
			statusflag.ReleaseMutex();

			int queue_loop = 1;
			while(queue_loop == 1)
			{
				ftp_session session = new ftp_session(sock,fs,this); //waits for the next client
				userlist_lock.WaitOne();
				clientlist.Add(session);
				userlist_lock.Set();
				//synced read status
				//"temporal fuzziness" is OK here b/c server persist until all connections closed
				statusflag.WaitOne();
				queue_loop = status;
				statusflag.ReleaseMutex();
				signalClientChange();
			}//Main service loop
			try{sock.Close();}
			catch(Exception){}
			//queue broken, status to 0
			statusflag.WaitOne();
			status = 0;
			statusflag.ReleaseMutex();
		}//start

		public int getstatus()
		{
			//update status to -1 - ensure that all sessions are closed
			int ret_status = 0;
			statusflag.WaitOne(); //statusflag-2
			ret_status += status;
			statusflag.ReleaseMutex();//statusflag-2
			if(ret_status == -1 && clientlist.Count == 0)
			{
				statusflag.WaitOne();//statusflag - 2
				status = 0; //then reset to 0
				statusflag.ReleaseMutex();//statusflag - 2
				return 0;
			}//if
			return ret_status;
		}//getstatus
		
		public void kill()
		{
			//kill server - doesn't close connections
			//dodgy by droping socket, but this is how all sessions are forced to die
			statusflag.WaitOne();//statusflag - 1
			status = -1;
			statusflag.ReleaseMutex();//statusflag - 1
			Socket k = null;
			try
			{
				k = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
				//connect the main acceptor, implicitly closing it; on all adapters loopback reaches it
				k.Connect(new IPEndPoint(listenIP.Equals(IPAddress.Any) ? IPAddress.Loopback : listenIP,portno));
				k.Close();
			}//try
			catch (Exception)
			{
				if (k != null)
					k.Close();
			}
		}

		public void hardkill() //just kill all the communication modalities
		{
			kill();
			killclient();
			statusflag.WaitOne(); //statusflag-1
			status = 0;
			statusflag.ReleaseMutex();//statusflag-1
		}
		public void removeclient(ftp_session session)
		{
			userlist_lock.WaitOne();
			try
			{
				clientlist.Remove(session);
			}
			catch(Exception){}
			userlist_lock.Set();
			signalClientChange();
		}
		public void killclient(ftp_session session)
		{
			userlist_lock.WaitOne();
			session.kill();
			try
			{
				clientlist.Remove(session);
			}
			catch(Exception){}
			userlist_lock.Set();
		}
		public void killclient()
		{
			//kill all clients
			userlist_lock.WaitOne();
			IEnumerator ip = clientlist.GetEnumerator();
			while(ip.MoveNext())
			{
				ftp_session session = (ftp_session)ip.Current;
				userlist_lock.Set();
				killclient(session);
				//refresh the iterator - element deleted
				userlist_lock.WaitOne();
				ip = clientlist.GetEnumerator();
			}//foreach
			userlist_lock.Set();
		}//killclient
		public ftp_server_info getinfo()
		{
			userlist_lock.WaitOne(); //prohibit any client alteration of data
			ftp_session_info[] master = new ftp_session_info[clientlist.Count];
			//get info on each client
			try
			{
				IEnumerator ip = clientlist.GetEnumerator();
				int i=0;
				while(ip.MoveNext())
				{
					master[i] = ((ftp_session)(ip.Current)).getinfo();
					i++;
				}//foreach
			}//try
			catch(Exception){}
			userlist_lock.Set();
			return new ftp_server_info(master,this,listenIP,portno);
		}//getinfo
		//client change
        private void signalClientChange()
        {
        	//check for subscribers
        	if (clientchange != null)
        	{
        		clientchange();
        	}
        }
        public void signalLogin()
        {
        	signalClientChange();
        }
        public void subscribeClientChange(ClientChange subscriber)
        {
        	clientchange += subscriber;
        }//subscribeClientChange
	}//ftp_server
	

public class ftp_server_info
{
	//cannot set or return a complex array type acording to microsoft, so you have to create
	//a class to contain that array
	public ftp_session_info[] clientlist;
	public ftp_server owner;
	public IPAddress ipaddress;
	public int socketno;
	//subscription to server event
	private ftp_server.ClientChange subscription;
	//delegate for server change
	public delegate void ServerChange();
	
	//client change event
	private event ServerChange serverchange = null; //some client has died
	
	public event ServerChange ServerChangeEvent //server change
	{
		add
		{
      		serverchange += value;
      	}
      	remove
      	{
      		serverchange -= value;
   		}
    }//event
    
	public ftp_server_info(ftp_session_info[] clientlistv,ftp_server ownr,IPAddress ipa,int port)
	{
		clientlist = clientlistv;
		owner = ownr;
		ipaddress = ipa;
		socketno = port;
		subscription = null;
	}//server_info
	
	public void getupdate()
	{
		ftp_server_info tgt = owner.getinfo();
		clientlist = tgt.clientlist;
	}
	//called by ftp_server
	public void getautoupdate()
	{
		//stop session updating for refresh
		for(int i=0;i<clientlist.Length;i++)
		{
			clientlist[i].stopupdate();
		}
		//get update
		getupdate();
		//resume updates
		for(int i=0;i<clientlist.Length;i++)
		{
			clientlist[i].autoupdate();
		}
		signalServerChange();
	}//getautoupdate
	
	public void autoupdate()
	{
		subscription = new ftp_server.ClientChange(getautoupdate);
		owner.subscribeClientChange(subscription);
		//have to go down for sessions
		for(int i=0;i<clientlist.Length;i++)
		{
			clientlist[i].autoupdate();
		}
	}//autoupdate
	
	public void stopupdate()
	{
		if (subscription != null)
		{
			owner.ClientChangeEvent -= subscription;
		}//if
		subscription = null;
		//go down the stack to turn off updates
		for(int i=0;i<clientlist.Length;i++)
		{
			clientlist[i].stopupdate();
		}//for
		
	}//stopupdate
	
	
	//server change
	private void signalServerChange()
	{
		//check for subscribers
		if (serverchange != null)
		{
			serverchange();
		}
	}
	public void subscribeServerChange(ServerChange subscriber)
	{
		serverchange += subscriber;
		//automatically do this
		autoupdate();
	}//subscribeServerChange
	public void unsubscribeServerChange(ServerChange subscriber)
	{
		serverchange -= subscriber;
	}//unsubscribeServerChange
	public void CancelAllUpdates()
	{
		serverchange = null;
	}//cancall
}//ftp_server_info

}//namespace
