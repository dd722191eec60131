using System;
using System.Net.Sockets;
using System.Threading;

namespace ftps
{
	/// <summary>
	/// ftp file data transfer object for asynchronous transfers
	/// </summary>
	public class AsyncTransfer
	{
		/// <summary>
		/// data buffer
		/// </summary>
		protected byte[] buffer;
        protected VectorBuffer fastbuffer;
        /// <summary>
		/// networking object
		/// </summary>
		protected Socket network;
		/// <summary>
		/// destination of data transferral
		/// </summary>
		protected LocalFileSystem datafile;
		/// <summary>
		/// indicates status of the transfer
		/// </summary>
        private bool runningFlag;
        /// <summary>
        /// syncronization object for read/write on running flag
        /// </summary>
        private Mutex runningFlagSync;
        
        /// <summary>
        /// internal status flag for file transfers
        /// </summary>
        private bool statusFlag;
        /// <summary>
        /// syncronization object for read/write on status flag
        /// </summary>
        private Mutex statusFlagSync;

		/// <summary>
		/// internal data structure for error_status
		/// </summary>
		private SocketException internalError = null;
		/// <summary>
		/// syncronization object for read write on internal_error
		/// </summary>
		private Mutex internalErrorSync = new Mutex();
        /// <summary>
        /// controling interface for async call
        /// </summary>
        protected IAsyncResult controller;
        /// <summary>
        /// syncronization object for maintaining the scope of the controller
        /// </summary>
        internal Mutex controllerLock;
		/// <summary>
		/// status of the last async network read if failed, contains the exception describing the error
		/// </summary>
		public SocketException error
		{
			get
			{
				internalErrorSync.WaitOne();
				SocketException ret = internalError;
				internalErrorSync.ReleaseMutex();
				return ret;
			}//get
			set
			{
				internalErrorSync.WaitOne();
				internalError = value;
				internalErrorSync.ReleaseMutex();
			}//set
		}//error property
		/// <summary>
		/// indicates whether the transfer process is still running
		/// </summary>
		public bool isRunning
		{
			get
			{
                runningFlagSync.WaitOne();
                bool ret = runningFlag;
                runningFlagSync.ReleaseMutex();
                return ret;
			}
		}
		/// <summary>
		/// pause/resume network transfer
		/// </summary>
		public bool status
		{
			get
			{
                statusFlagSync.WaitOne();
                bool ret = statusFlag;
                statusFlagSync.ReleaseMutex();
                return ret;

			}//get
			set
			{
                statusFlagSync.WaitOne();
                statusFlag = value;
				statusFlagSync.ReleaseMutex();
				//false indicates an abort
				if (!value)
				{
					//block for last callback
					try
					{
						controllerLock.WaitOne();
						if(!controller.IsCompleted)
						{
							network.Close(); //ends a receive that waits on an idle client
							network.EndReceive(controller);
                            datafile.signinBuffer(ref fastbuffer);
						}
						controllerLock.ReleaseMutex();
					}//try
					catch
					{
						datafile.signinBuffer(ref fastbuffer);
						controllerLock.ReleaseMutex();
					}//catch
                    runningFlagSync.WaitOne();
                    runningFlag = false;
                    runningFlagSync.ReleaseMutex();
				}//if abort
			}//set
		}//status property
		/// <summary>
		/// constructor - allocates buffer and assigns data
		/// </summary>
		/// <param name="from">the network object to be read</param>
		/// <param name="to">the localfilesystem destination</param>
		public AsyncTransfer(Socket from,LocalFileSystem to)
		{
			network = from;
			datafile = to;
            runningFlagSync = new Mutex();
            runningFlag = true;
            statusFlagSync = new Mutex();
            statusFlag = true;
            controllerLock = new Mutex();
            buffer = new byte[1500];
            fastbuffer = datafile.signoutBuffer();
            fastbuffer.prepareWrite(100000);
            controller = network.BeginReceive(fastbuffer.currentBuffer.data,fastbuffer.currentBuffer.length,100000,SocketFlags.None,new AsyncCallback(recieveCallback),this);
		}//constructor
		/// <summary>
		/// processes a single packet - queues future packets if queueing is enabled
		/// </summary>
		/// <param name="result">the original asynchronous IO request data structure</param>
		protected void recieveCallback(IAsyncResult result)
		{
            int read = 0;
            controllerLock.WaitOne();
            AsyncTransfer callbackData = (AsyncTransfer)result.AsyncState;
            try
            {
               read = callbackData.network.EndReceive(result); //end read and find out how much we read
               callbackData.fastbuffer.commitWrite(read);
            }//try
            catch(SocketException socket_exception)
            {
				//if the socket is being killed - we will get an exception
				//this is fine - see AysncTransfer.status for abort sequence
				//otherwise, we actually want to do something by error code
                if (socket_exception.SocketErrorCode != SocketError.NotConnected) //if its not "Socket is not connected"
                {
                	error = socket_exception;
                }
                runningFlagSync.WaitOne();
                runningFlag = false;
                runningFlagSync.ReleaseMutex();
                datafile.signinBuffer(ref callbackData.fastbuffer);
                controllerLock.ReleaseMutex();
                return;
            }//catch
            catch //any other exceptions are faults
            {
                runningFlagSync.WaitOne();
                runningFlag = false;
                runningFlagSync.ReleaseMutex();
                datafile.signinBuffer(ref callbackData.fastbuffer);
                controllerLock.ReleaseMutex();
                return;
            }//catch
            datafile.signinBuffer(ref callbackData.fastbuffer);
			if(status && read != 0)
			{
				//allocate new buffer based on status indicator
				try
				{
                    callbackData.fastbuffer = datafile.signoutBuffer();
                    callbackData.fastbuffer.prepareWrite(100000);
                    callbackData.controller=callbackData.network.BeginReceive(callbackData.fastbuffer.currentBuffer.data, callbackData.fastbuffer.currentBuffer.length, 100000, SocketFlags.None, new AsyncCallback(recieveCallback), callbackData);
                }//try
                catch(SocketException socket_exception)
                {
                    if (socket_exception.SocketErrorCode != SocketError.NotConnected) //if its not "Socket is not connected"
                    {
                        error = socket_exception;
                    }
                    //the file has been aborted, so we want to make sure
                    //that the file we've transfered gets closed
                    runningFlagSync.WaitOne();
                    runningFlag = false;
                    runningFlagSync.ReleaseMutex();
                    datafile.signinBuffer(ref callbackData.fastbuffer);
                }//catch
                catch //any other exceptions are faults
                {
                    runningFlagSync.WaitOne();
                    runningFlag = false;
                    runningFlagSync.ReleaseMutex();
                    datafile.signinBuffer(ref callbackData.fastbuffer);
                }//catch
            }//if
			else
			{
				//the read returned 0 or the transfer has been aborted
                runningFlagSync.WaitOne();
                runningFlag = false;
                runningFlagSync.ReleaseMutex();
			}//else
            controllerLock.ReleaseMutex();
		}//recieveCallback()
	}//AsyncTransfer
}//namespace
