// Stand-in for the school intranet's picture page, which can't be had here. Set as the HTTP proxy
// (http_proxy=http://127.0.0.1:<port>), it answers a GET for /intra/photo.php?login=<login>, whatever
// host the request names, with <folder>/<login>.jpg, or 404 when that file is missing.
// Start: dotnet run --project stubs/Intranet -- <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetSoulIntranet
{
	public class Intranet
	{
		private const string PhotoPage = "/intra/photo.php?login=";
		private readonly TcpListener listener;
		private readonly string folder;
		private readonly TextWriter log;

		public Intranet(TextWriter log, int port, string folder)
		{
			this.log = log;
			this.folder = folder;
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					using (TcpClient tcpClient = listener.AcceptTcpClient())
					{
						try
						{
							Answer(tcpClient.GetStream());
						}
						catch (IOException)
						{
							// The client went away.
						}
					}
				}
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
		}

		private void Answer(NetworkStream stream)
		{
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string[] request = (reader.ReadLine() ?? "").Split(' ');
			while (!string.IsNullOrEmpty(reader.ReadLine()))
			{
				// The headers say nothing this stand-in needs.
			}
			// A proxy is asked for the whole URL, a server for its path alone.
			string asked = request.Length > 1 ? request[1] : "";
			string target = asked.StartsWith("http://") ? new Uri(asked).PathAndQuery : asked;
			string file = null;
			if (request[0] == "GET" && target.StartsWith(PhotoPage))
				file = Path.Combine(folder, Uri.UnescapeDataString(target.Substring(PhotoPage.Length)) + ".jpg");
			byte[] body = file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
			string status = body != null ? "200 OK" : "404 Not Found";
			log.WriteLine("{0} {1} -> {2}", request[0], asked, status);
			byte[] head = Encoding.ASCII.GetBytes(string.Format(
				"HTTP/1.0 {0}\r\nContent-Type: image/jpeg\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
				status, body != null ? body.Length : 0));
			stream.Write(head, 0, head.Length);
			if (body != null)
				stream.Write(body, 0, body.Length);
		}

		public static void Main(string[] args)
		{
			Intranet intranet = new Intranet(Console.Out, int.Parse(args[0]), args[1]);
			intranet.Start();
			Console.WriteLine("serving {0} on 127.0.0.1:{1}; Ctrl-C stops it", args[1], intranet.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
