using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace tests
{
	/// <summary>
	/// A plain FTP client on the control connection: each call sends one command and reads one reply.
	/// </summary>
	public class ftp_client : IDisposable
	{
		private TcpClient control;
		private StreamReader reader;
		private NetworkStream stream;
		public string greeting;

		public ftp_client()
		{
			control = new TcpClient("127.0.0.1", 21);
			control.ReceiveTimeout = 30000;
			stream = control.GetStream();
			reader = new StreamReader(stream, Encoding.ASCII);
			greeting = reply();
		}

		public string reply()
		{
			string line = reader.ReadLine();
			while (line != null && line.Length > 3 && line[3] == '-')
				line = reader.ReadLine();
			return line;
		}

		public string send(string command, string end = "\r\n")
		{
			byte[] bytes = Encoding.ASCII.GetBytes(command + end);
			stream.Write(bytes, 0, bytes.Length);
			return reply();
		}

		public string login(string user, string password)
		{
			send("USER " + user);
			return send("PASS " + password);
		}

		/// <summary>PASV, then the data connection to the port it names.</summary>
		public TcpClient pasv()
		{
			Match m = Regex.Match(send("PASV"), @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
			return new TcpClient("127.0.0.1", int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value));
		}

		/// <summary>Passive STOR: returns the reply that ends the transfer.</summary>
		public string stor(string name, byte[] content)
		{
			TcpClient data = pasv();
			string opening = send("STOR " + name);
			if (!opening.StartsWith("150"))
				return opening;
			data.GetStream().Write(content, 0, content.Length);
			data.Close();
			return reply();
		}

		/// <summary>Active STOR: PORT to a listener of the client's, which the server connects to.</summary>
		public string stor_active(string name, byte[] content)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			send("PORT 127,0,0,1," + (port / 256) + "," + (port % 256));
			send("STOR " + name);
			TcpClient data = listener.AcceptTcpClient();
			listener.Stop();
			data.GetStream().Write(content, 0, content.Length);
			data.Close();
			return reply();
		}

		/// <summary>Passive LIST or NLST: the text that came on the data connection, then the closing reply.</summary>
		public string[] listing(string command)
		{
			TcpClient data = pasv();
			string opening = send(command);
			string text = new StreamReader(data.GetStream(), Encoding.ASCII).ReadToEnd();
			data.Close();
			return new string[] { opening, text, reply() };
		}

		public void Dispose()
		{
			control.Close();
		}
	}
}
