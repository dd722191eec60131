using System;
using System.Runtime.InteropServices;

using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace ftps
{
	/// <summary>
	/// Output the sent data to the local filesystem. If the disk fills up, move the
	/// file to the secondary path when one is given, otherwise abort.
	/// </summary>
	public class LocalFileSystem
	{
		private const int DATA_SEGMENT_SIZE = 200000;
		private const int STORE_THRESHOLD = 100000;

		private string localpath;
		private MemoryStream buf;

		private AutoResetEvent fastbuf_lock = new AutoResetEvent(true);
		private VectorBuffer fastbuf;
		private ManualResetEvent dataWaiting = new ManualResetEvent(false);
		
		private Mutex buf_resource;
		private FileStream datafile;
		private bool done;
		private Mutex doneflag;

		private bool localpath_final;
		private Mutex localpath_finalflag;
		private int idcnt;
		
		public bool fileopen;
		private Mutex fileopenflag;
		public int errorcode;

		private string originalpath;
		private bool originaldirection;
		private bool originaloverwrite;
		
		//shows that are outstanding buffer is actually signed out
		public bool bufferSignedOut = false;

		//initialize a system that will output to localtempfile when
		//in recv mode - use this if port checking is on
		public LocalFileSystem()
		{
			fileopenflag = new Mutex();
			doneflag = new Mutex();
			localpath_finalflag = new Mutex();

			localpath = "";
			errorcode = 255;
			done = true;
			fileopen=false;
			buf_resource = new Mutex();
			localpath_final = false;
		}
                
		//path = path to the file to write to. Must be a non-directory.
		//direction = true to send data, send = false to receive data
		//overwrite = should we rename the file or overwrite
		//secondpath = path to move the file to when the disk fills up
		public LocalFileSystem LoadFile(string path,bool direction,bool overwrite,string secondpath)
		{
			return new LocalFileSystem(path,direction,overwrite,secondpath);
		}
		
		//default behavior for LoadFile function
		public LocalFileSystem LoadFile(string path,bool direction,bool overwrite)
		{
			return LoadFile(path,direction,overwrite,null);
		}

		/// <returns>false if directory doesn't exist, or if path is malformed</returns>
		public bool verifypath(string path)
		{
			if(path.LastIndexOf("/")!=-1)
				path = path.Substring(0,path.LastIndexOf("/"));
			return Directory.Exists(path);
		}

		public void createpath(string path)
		{
			path = path.Substring(0,path.LastIndexOf("/"));

			if(!Directory.Exists(path))
			{
				//a file in the way, or no right to write: the store that follows reports it
				try{Directory.CreateDirectory(path);}
				catch(Exception){}
			}
		}		
		
		//Does all of the handling of file allocation so that it is easy.
		public LocalFileSystem(string path,bool direction,bool overwrite)
			: this(path,direction,overwrite,null)
		{
		}

		public LocalFileSystem(string path,bool direction,bool overwrite,string secondpath)
		{
			fileopenflag = new Mutex();
			doneflag = new Mutex();
			localpath_finalflag = new Mutex();

			localpath = path;
			errorcode=0;
			idcnt = 0;
			done = false;
			buf_resource = new Mutex();
			localpath_final = false;
			
			originalpath = secondpath;
			originaldirection = direction;
			originaloverwrite = overwrite;

			buf = new MemoryStream();
			fastbuf = new VectorBuffer(DATA_SEGMENT_SIZE,STORE_THRESHOLD);

			string file_noext,extension;

			//find allowable file name - only allowable when receiving
			if(File.Exists(path) && !overwrite)
			{
				if(direction)
				{
					// A name with no "." in its last part has no extension and gets base.N.
					int dot = path.LastIndexOf(".");
					if(dot <= path.LastIndexOf("/"))
						dot = path.Length;
					file_noext = path.Substring(0,dot);
					extension = path.Substring(dot);
				
					// This picks the first free name of the form base.N.ext, starting at N=1.
					idcnt = 1;
					while(File.Exists(file_noext+"."+idcnt.ToString()+extension))
						idcnt++;
					localpath = path = file_noext+"."+idcnt.ToString()+extension;
				}
				
			}
			
			try
			{
				if(direction)
					datafile = new FileStream(path,FileMode.Create,FileAccess.Write);
				else
					datafile = new FileStream(path,FileMode.Open,FileAccess.Read);
				fileopen = true;
			}
			catch(DirectoryNotFoundException)//path not found
			{
				fileopen = false;
				errorcode = -1;
				return;
			}
			catch(IOException)//file aready exists
			{
				fileopen = false;
				errorcode = -2;
				return;
			}
			catch(UnauthorizedAccessException)//a folder of that name, or no right to write
			{
				fileopen = false;
				errorcode = -2;
				return;
			}
			
			Thread t;
			if(direction)
				t = new Thread(new System.Threading.ThreadStart(this.start_store));
			else
				t = new Thread(new System.Threading.ThreadStart(this.start_recv));
			t.Start();
		}

		//stores the data to the file eventually allocating the disk as necessary
		public bool store_block(byte[] data,int dlength)
		{
			fileopenflag.WaitOne();
			if(fileopen == false)
			{
				fileopenflag.ReleaseMutex();
				return false;
			}
			fileopenflag.ReleaseMutex();

			long len=0;
			buf_resource.WaitOne();
			// The writer thread takes its data from the fast buffer.
			VectorBuffer block = signoutBuffer();
			block.Write(data,dlength);
			len = block.Length;
			signinBuffer(ref block);
			buf_resource.ReleaseMutex();

			//look for threshold to restart the writer thread
			if(len >= STORE_THRESHOLD)
				dataWaiting.Set();
			return true;

		}

		//get the fast buffer
		public VectorBuffer signoutBuffer()
		{
			fastbuf_lock.WaitOne();  //get exclusive use of fastbuf
			bufferSignedOut = true;
			return fastbuf;
		}
		//change the buffer, and check the threshold.
		public void signinBuffer(ref VectorBuffer dat)
		{
			// Only a caller that really holds fastbuf_lock may put the buffer back. Otherwise Set
			// could release a lock that another signout still owns.
			if(bufferSignedOut) //dont't risk unbalanced lock
			{
				fastbuf = dat;
				bool thresh = dat.thresholdMet;
				bufferSignedOut = false;
				fastbuf_lock.Set();
				if(thresh) //if we've got enough data let the thread handle it
					dataWaiting.Set();
			}
		}

		public bool recv_block(ref byte[] data)
		{
			return true;
		}

		//use this to wait for a signal that all information is written
		//important in the send sockets, especially with port checking on
		public void store_eof()
		{
			bool waiting = false;

			fileopenflag.WaitOne();
			fileopen=false;
			fileopenflag.ReleaseMutex();
			dataWaiting.Set();			
			//wait until everything is done
			while(!waiting)
			{
				doneflag.WaitOne();
				if(done)
					waiting = true;
				doneflag.ReleaseMutex();
			}			
			//release access
			try{datafile.Close();}
			catch(Exception) {}
			
		}

		public void store_abort()
		{
			bool waiting = false;			
			
			fileopenflag.WaitOne();
			// Returning early makes an abort after store_eof do nothing; the file is then not
			// renamed to .frag. After a write error (errorcode above 0), which clears fileopen too,
			// the file is still closed and renamed.
			if(fileopen==false && errorcode<=0)
			{
				fileopenflag.ReleaseMutex();
				return;
			}
			fileopen = false;
			fileopenflag.ReleaseMutex();

			dataWaiting.Set();

			//wait until everything is done
			while(!waiting)
			{
				doneflag.WaitOne();
				if(done)
					waiting = true;
				doneflag.ReleaseMutex();
			}
			
			//release access
			try{datafile.Close();}
			catch(Exception){}
			
			errorcode = 128;
			
			//rename it by converting the localpath to a writable form.
			try{File.Move(localpath,localpath+".frag");}
			catch(Exception){}
		}

		private void start_store()
		{
			bool writingdata = true;
			bool dowait = true;
			VectorBuffer inputbuffer;
			VectorBuffer replacement = null;
			ArrayList bufs;
			int buflen = 0;
			winapi_drivespace ds;
			
			int sizek=0;
			int[] datasizes = new int[500];

			//stop when the data is no longer being written from the client's source
			while(writingdata)
			{
				//prepare a new buffer ahead of time to save time
				replacement = new VectorBuffer(DATA_SEGMENT_SIZE,STORE_THRESHOLD);

				//try to ram in as much data as possible, wait if we don't have the min
				//size to stage out to disk
				if(dowait)
				{
					dataWaiting.WaitOne();
				}
				//grab the data that we have.
				fastbuf_lock.WaitOne();
				// Swap the full buffer for an empty one while holding fastbuf_lock, so the writer
				// can flush the old buffer to disk without holding the lock. Producers only ever
				// block for the length of this swap.
				inputbuffer = fastbuf;
				fastbuf = replacement;
				fastbuf_lock.Set();
				// Reset after the swap. A Set that comes in while the old buffer is being written
				// still wakes the next pass.
				dataWaiting.Reset();//clear data signal
				//End fast buffer lock

				bufs = inputbuffer.getBuffers();
				buflen = inputbuffer.Length;
				// Only the first 500 buffer sizes are recorded. Anything after that is dropped so
				// the array index stays in range.
				if(sizek<datasizes.Length)
					datasizes[sizek++]=buflen;

				//check for disk space remaining
				//if it's ok, send the data to the disk
				//else notify the client with the error, cease recieving data, rename the file
				try
				{
					if(buflen != 0)
					{
						ds = new winapi_drivespace(
								localpath.Substring(0,localpath.LastIndexOf("/"))
							);
						// The check uses the directory of localpath, so it has to run before the
						// write. If the block will not fit, fulldisc either moves the file and
						// reopens it for append, or throws. A throw lands in the generic catch,
						// sets errorcode 3 and ends the loop.
						if(ds.freebytes() < (ulong)buflen)
						{
							fulldisc();
						}

						// A block can be partly filled, so only its length bytes are written, not
						// the whole array.
						foreach(dataBlock db in bufs)
							datafile.Write(db.data,0,db.length);
					}
				}
				catch(IOException e)
				{
					errorcode = 1;
					fileopenflag.WaitOne();
					fileopen = false;
					fileopenflag.ReleaseMutex();
					ftpuser.rooterror(e);
					break;
				}
				catch(ObjectDisposedException)
				{
					errorcode =2;
					fileopenflag.WaitOne();
					fileopen = false;
					fileopenflag.ReleaseMutex();
					
					break;
				}
				catch(Exception)
				{
					errorcode=3;
					fileopenflag.WaitOne();
					fileopen = false;
					fileopenflag.ReleaseMutex();
					break;
				}
				
				
				//If the store flag is off, but we have a second buffer lurking, try to grab it and empty it
				fileopenflag.WaitOne();
				// Once fileopen is cleared, keep looping without waiting until one swap comes back
				// empty. This drains any data that was signed in after the stop signal.
				if(fileopen == false)
				{
					fileopenflag.ReleaseMutex();
					
					fastbuf_lock.WaitOne();
					if(fastbuf.Length==0)
						writingdata = false;
					fastbuf_lock.Set();
					
					// From here on, no more signals will come, so waiting on dataWaiting could
					// hang forever.
					dowait=false;
				}
				else
				{
					fileopenflag.ReleaseMutex();
				}
			}
			// Set done before check_retransmit so that store_eof and store_abort can close
			// datafile. While the file is still open, check_retransmit keeps retrying its open
			// inside the wait loop.
			doneflag.WaitOne();
			done=true;
			doneflag.ReleaseMutex();

			check_retransmit();
		}

		private void fulldisc()
		{
			// The move is only tried for uploads that have a secondary path.
			// ftpuser.rooterror(null) also has to return true.
			if(originalpath==null || ftpuser.rooterror(null) == false || originaldirection == false)
				throw new Exception();
			try
			{
				//this makes the logic later easier
				idcnt=0;
				datafile.Close();
				string name = localpath;
				string origname = originalpath;
				createpath(originalpath);
				if(File.Exists(origname) && originaloverwrite == false)
				{
					int dot = origname.LastIndexOf(".");
					if(dot <= origname.LastIndexOf("/"))
						dot = origname.Length;
					string file_noext = origname.Substring(0,dot);
					string extension = origname.Substring(dot);
				
					idcnt = 1;
					while(File.Exists(file_noext+"."+idcnt.ToString()+extension))
						idcnt++;
					localpath = origname = file_noext+"."+idcnt.ToString()+extension;
				}
				// The file is closed before the move and reopened in Append mode, so bytes already
				// written are kept and new blocks follow them.
				File.Move(name,origname);
				localpath = origname;
				datafile = new FileStream(origname,FileMode.Append,FileAccess.Write);
			}
			catch(Exception)
			{
				throw new Exception();
			}
		}

		//if we have multiple files of the same data, fix the original name and remove
		//duplicates.
		private void check_retransmit()
		{
			// idcnt is nonzero only when the file got a numbered name such as "a.2.txt". The base
			// name is then found by stripping the last two dot-separated parts, giving "a" +
			// ".txt".
			if(idcnt != 0)
			{
				try
				{
					string ext = localpath.Substring(localpath.LastIndexOf("."));
					string noextfile = localpath.Substring(0,localpath.LastIndexOf("."));
					// This needs a second dot in the name. Without one, Substring throws, the
					// outer catch skips the whole merge, and localpath keeps its current value.
					noextfile = noextfile.Substring(0,noextfile.LastIndexOf("."));
					
					//wait for a free window
					int time = 0;
					FileStream received;
					while(true)
					{
						try
						{
							received = new FileStream(localpath,FileMode.Open,FileAccess.Read);
							break;
						}
						catch(Exception e)
						{
							time++;
							if(time == 100)
								throw e;
							Thread.Sleep(10);
						}
					}

					string newfilename="";
					// Walk the earlier copies from highest number down to idcnt 0, which is the
					// unnumbered name. Each one is compared byte for byte with the new file.
					idcnt--;
					while(idcnt >= 0)
					{
						string curtest = noextfile+"."+idcnt.ToString()+ext;
						if(idcnt == 0)
							curtest = noextfile+ext;
						try
						{
							// A copy longer than the new file cannot be a prefix of it, so it is
							// skipped.
							if(new FileInfo(curtest).Length > new FileInfo(localpath).Length)
							{
								idcnt--;
								continue;
							}
						
						
							byte[] data1 = new byte[25*1000];
							byte[] data2 = new byte[25*1000];
							int size1=0,size2=0;	
							bool same = true;
							FileStream earlier = new FileStream(curtest,FileMode.Open,FileAccess.Read);
							try
							{
								// Reading stops at the end of the new file. If the earlier copy is
								// shorter, size2 will be smaller than size1, and only the
								// overlapping bytes are compared.
								while((size1=received.Read(data1,0,data1.Length))!=0)
								{
									size2 = earlier.Read(data2,0,size1);
									for(int i=0;i<size2 && i<size1;i++)
									{
										if(data2[i] != data1[i])
										{
											same=false;
											break;
										}
										else if(i%5000==0)
											Thread.Sleep(0);
									}
									//largest postion check
									if((ftpuser.equivalencethreshold != 0) && earlier.Position > ftpuser.equivalencethreshold)
										break;

									Thread.Sleep(0);//give the refilling thread some time
								}
							}
							catch
							{
								same=false;
							}
							earlier.Close();
							// Rewind so the next candidate is compared from the start of the new
							// file.
							received.Seek(0,SeekOrigin.Begin);
							if(same)
							{
								File.Delete(curtest);
								// The matching copy is deleted, and its name is kept for the new
								// file. A lower-numbered match found later replaces this name, so
								// the final name is the lowest-numbered match.
								newfilename = curtest;
							}
						}
						catch(Exception)
						{
						}
						
						idcnt--;

					}
					//close off the file from theing sent
					try{received.Close();}
					catch(Exception){}

					if(newfilename!="")
					{
						File.Move(localpath,newfilename);
						localpath=newfilename;
					}
					
				}
				catch(Exception)
				{
				}
			}
			localpath_finalflag.WaitOne();
			// Set even when the merge fails or is skipped, so getfinalfilename never waits on an
			// error path.
			localpath_final = true;
			localpath_finalflag.ReleaseMutex();			
		}

		//return the active filename
		public string getfilename()
		{
			return new FileInfo(localpath).FullName;
		}

		//use this instead of waiting on the store_eof function
		//this will wait until the final filename has been set, which
		//could be upto a few microseconds later
		public string getfinalfilename()
		{
			bool loop = false;

			// This spins on the mutex without sleeping until check_retransmit has set
			// localpath_final.
			while(!loop)
			{
				localpath_finalflag.WaitOne();
				loop = localpath_final;
				localpath_finalflag.ReleaseMutex();
			}
			return getfilename();
		}

		private void start_recv()
		{
		}

		private void breakit2(){}
	}
	
	//code for handling queries of drive space.
	public class winapi_drivespace
	{
		private ulong freelocal;
		private int freelocalmegs;
		private ulong freespc;
		private ulong total;

		[DllImport("CoreDll.dll")]
		private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, 
													ref ulong lpFreeBytesAvailableToCaller, 
													ref ulong lpTotalNumberOfBytes, 
													ref ulong lpTotalNumberOfFreeBytes);

		public int freemegs()
		{
			return freelocalmegs;
		}

		public ulong freebytes()
		{
			return freelocal;
		}

		public ulong totalbytes()
		{
			return total;
		}

		public winapi_drivespace(string pathname)
		{
			GetDiskFreeSpaceEx(pathname,ref freelocal,ref total,ref freespc);
			// Whole megabytes, rounded down. For example, 5,500,000 bytes gives 5.
			freelocalmegs = (int)(freelocal/1024/1024);
		}
	}

	public struct dataBlock
	{
		public byte[] data;
		public int length;
	}
	/// <summary>
	/// Wraps multiple arrays up to make it easy to buffer data for multiple file operations.
	/// </summary>
	public class VectorBuffer
	{
		public dataBlock currentBuffer;
		public ArrayList bufferCache;
		int stepsize;
		int threshold;
		
		public VectorBuffer(int size,int thresh) : this(size,thresh,null)
		{}
		
		public bool thresholdMet=false;

		//old is to help transfer buffer data in the FastBuffer's case.
		public VectorBuffer(int size,int thresh,VectorBuffer old)
		{
			// A size of 0 would leave every buffer empty, so 100 bytes is used instead.
			if(size==0)
				size=100;
			stepsize = size;
			threshold = thresh;
			currentBuffer = new dataBlock();
			// The old array is only reused when it is at least size bytes, and it is then taken
			// from old so the two never share it.
			if(old != null && old.currentBuffer.data != null && old.currentBuffer.data.Length >= size)
			{
				currentBuffer.data = old.currentBuffer.data;
				old.currentBuffer.data = null;
			}
			else
				currentBuffer.data = new byte[size];
			currentBuffer.length=0;
			bufferCache = new ArrayList();
		}

		public int Length
		{
			get
			{
				int size = currentBuffer.length;
				foreach(dataBlock buf in bufferCache)
					size += buf.length;
				return size;
			}
		}

		//call this to make a setSize-byte chunk of data ready for writing
		public void prepareWrite(int size)
		{
			// A write that does not fit starts a new block of stepsize bytes, or exactly size
			// bytes if the write is larger. The spare room at the end of the previous block is
			// left unused.
			if(currentBuffer.length+size > currentBuffer.data.Length) //new buffer
			{
				bufferCache.Add(currentBuffer);
				if(size>stepsize)
				{
					currentBuffer.data = new byte[size];
				}
				else
					currentBuffer.data = new byte[stepsize];
				currentBuffer.length = 0;
			}
		}

		//commit the amount of space taken in prepareWrite
		public void commitWrite(int size)
		{
			currentBuffer.length += size;

			// thresholdMet looks only at the current block, not the total Length. It never goes
			// back to false.
			if(thresholdMet == false && currentBuffer.length >= threshold)
				thresholdMet = true;
		}
		
		public void Write(byte[] buffer,int count)
		{
			prepareWrite(count);
			// Write does not set thresholdMet. Only commitWrite does.
			Array.Copy(buffer,0,currentBuffer.data,currentBuffer.length,count);
			currentBuffer.length += count;
		}

		//get the buffered data and create a new buffer
		public ArrayList getBuffers()
		{
			ArrayList vals = new ArrayList(bufferCache.Count+1);
			
			foreach(dataBlock buf in bufferCache)
				vals.Add(buf);

			vals.Add(currentBuffer);

			return vals;
		}
	}
}
