// Stand-in for the school's chat server, which can't be had here. It speaks the line protocol that
// NetSoul.Client writes and parses, keeps its sessions in memory, and prints each line it receives
// (<) and sends (>) after the session id.
// Start: dotnet run --project stubs/Server -- <port> [login ...] (no logins: any login is accepted)
// Typed on its standard input: "ping" pings every session; "mail <login> <from> <subject...>"
// tells each session of <login> of a new mail.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetSoulServer
{
	public class Server
	{
		private class Session
		{
			public int Id;
			public TcpClient TcpClient;
			public StreamWriter Writer;
			public string Ip, Login, System, Location, Group, Data, State;
			public long LoginTime;
			public HashSet<string> Watched = new HashSet<string>();
		}

		private const string ServerSender = "0:server:0/0";
		private readonly TcpListener listener;
		private readonly string[] logins;
		private readonly TextWriter log;
		private readonly List<Session> sessions = new List<Session>();
		private int lastId;

		/// <summary>How far this server's clock is ahead of the machine's.</summary>
		public TimeSpan ClockOffset;

		public Server(TextWriter log, int port, params string[] logins)
		{
			this.log = log;
			this.logins = logins;
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public long Now()
		{
			return (long)(DateTime.UtcNow + ClockOffset - new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public void Start()
		{
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		/// <summary>Stops listening and closes every connection.</summary>
		public void Stop()
		{
			listener.Stop();
			lock (sessions)
				foreach (Session s in sessions)
					s.TcpClient.Close();
		}

		public void Ping()
		{
			lock (sessions)
				foreach (Session s in sessions)
					Send(s, "ping 600");
		}

		public void Mail(string login, string from, string subject)
		{
			lock (sessions)
				foreach (Session s in SessionsOf(login))
					Send(s, string.Format("user_cmd {0} | new_mail -f {1} {2}", ServerSender,
						Uri.EscapeDataString(from), Uri.EscapeDataString(subject)));
		}

		/// <summary>Carries out a line typed on the server's standard input.</summary>
		public void Command(string line)
		{
			string[] words = line.Split(new char[] {' '}, 4);
			if (words[0] == "ping")
				Ping();
			else if (words[0] == "mail" && words.Length == 4)
				Mail(words[1], words[2], words[3]);
			else
				Log("commands: ping | mail <login> <from> <subject...>");
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient tcpClient = listener.AcceptTcpClient();
					new Thread(() => Serve(tcpClient)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
		}

		private void Serve(TcpClient tcpClient)
		{
			IPEndPoint remote = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
			Session session = new Session();
			session.Id = Interlocked.Increment(ref lastId);
			session.TcpClient = tcpClient;
			session.Ip = remote.Address.ToString();
			session.Writer = new StreamWriter(tcpClient.GetStream(), Encoding.ASCII);
			session.Writer.NewLine = "\n";
			session.Writer.AutoFlush = true;
			lock (sessions)
			{
				sessions.Add(session);
				Send(session, string.Format("salut {0} {1:x8} {2} {3} {4}", session.Id, new Random().Next(),
					session.Ip, remote.Port, Now()));
			}
			try
			{
				StreamReader reader = new StreamReader(tcpClient.GetStream(), Encoding.ASCII);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					Log("{0} < {1}", session.Id, line);
					lock (sessions)
						Process(session, line.Split(' '));
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			lock (sessions)
			{
				sessions.Remove(session);
				tcpClient.Close();
				Log("{0} closed", session.Id);
				if (session.Login != null)
					Notify(session, "logout");
			}
		}

		private void Process(Session session, string[] cmd)
		{
			if (cmd[0] == "auth_ag")
				Send(session, "rep 002 -- cmd end");
			else if (cmd[0] == "ext_user_klog" && cmd.Length == 6 && session.Login == null)
			{
				string login = DecodeToken(cmd[1]);
				if (login == "" || logins.Length > 0 && !logins.Contains(login))
				{
					Send(session, "rep 033 -- ext user identification fail");
					return;
				}
				session.Login = login;
				session.System = cmd[2];
				session.Location = cmd[3];
				session.Group = cmd[4];
				session.Data = cmd[5];
				session.LoginTime = Now();
				session.State = "connection:" + session.LoginTime;
				Send(session, "rep 002 -- cmd end");
				Notify(session, "login");
			}
			else if (cmd[0] == "user_cmd" && cmd.Length >= 3 && session.Login != null)
			{
				switch (cmd[1])
				{
					case "state":
						session.State = cmd[2];
						Notify(session, "state " + cmd[2]);
						break;
					case "msg_user":
						if (cmd.Length < 4)
							break;
						string line = string.Format("user_cmd {0} | {1} {2} dst={3}", Sender(session), cmd[3],
							string.Join(" ", cmd.Skip(4)), cmd[2]);
						foreach (Session s in SessionsOf(cmd[2]))
							Send(s, line);
						break;
					case "who":
						foreach (Session s in SessionsOf(cmd[2]))
							Send(session, string.Format("user_cmd {0} | who {1} {2} {3} {4} {5} 3 1 {6} {7} {8} {9} {10}",
								Sender(s), s.Id, s.Login, s.Ip, s.LoginTime, Now(), s.System, s.Location, s.Group,
								s.State, s.Data));
						Send(session, string.Format("user_cmd {0} | who rep 002 -- cmd end", Sender(session)));
						break;
					case "watch_log_user":
						session.Watched.Add(cmd[2]);
						break;
				}
			}
		}

		private static string DecodeToken(string token)
		{
			try
			{
				return Encoding.ASCII.GetString(Convert.FromBase64String(token));
			}
			catch (FormatException)
			{
				return "";
			}
		}

		private IEnumerable<Session> SessionsOf(string login)
		{
			return sessions.Where(s => s.Login == login).ToList();
		}

		private static string Sender(Session s)
		{
			return string.Format("{0}:user:3/1:{1}@{2}:{3}:{4}:{5}", s.Id, s.Login, s.Ip, s.System, s.Location, s.Group);
		}

		/// <summary>Tells each session that watches the login of <paramref name="about"/>.</summary>
		private void Notify(Session about, string what)
		{
			foreach (Session s in sessions.Where(w => w.Watched.Contains(about.Login)).ToList())
				Send(s, string.Format("user_cmd {0} | {1}", Sender(about), what));
		}

		/// <summary>Writes a line to the log, locked on it so that a reader may lock it too.</summary>
		private void Log(string format, params object[] args)
		{
			lock (log)
				log.WriteLine(format, args);
		}

		private void Send(Session session, string line)
		{
			Log("{0} > {1}", session.Id, line);
			try
			{
				session.Writer.WriteLine(line);
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public static void Main(string[] args)
		{
			Server server = new Server(Console.Out, int.Parse(args[0]), args.Skip(1).ToArray());
			server.Start();
			Console.WriteLine("listening on 127.0.0.1:{0}", server.Port);
			string line;
			while ((line = Console.ReadLine()) != null)
				server.Command(line);
			server.Stop();
		}
	}
}
