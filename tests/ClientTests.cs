/*
 * Tests NetSoul.Client end to end against the in-memory chat server from stubs/Server, which is
 * started on a free loopback port for each test and stopped in Dispose. Client events become short
 * strings in the events or seen queues, and each test reads them in arrival order with Next, which
 * fails after five seconds of silence. What the client sent is checked by polling the server's log
 * text. The proxy tests also start danted from /usr/sbin as a SOCKS server, and Dispose kills it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetSoul;
using NetSoulServer;
using Xunit;

namespace NetSoul.Tests
{
	public class ClientTests : IDisposable
	{
		/// <summary>
		/// Shared with the server as its log. Logged locks it, as the server's Log does, so reading
		/// the text never overlaps a write.
		/// </summary>
		private readonly StringWriter log = new StringWriter();
		private readonly Server server;
		/// <summary>
		/// Holds the lifecycle events recorded by the handlers from NewClient. seen holds what
		/// single tests record.
		/// </summary>
		private readonly BlockingCollection<string> events = new BlockingCollection<string>();
		private readonly BlockingCollection<string> seen = new BlockingCollection<string>();
		/// <summary>
		/// Every client here logs in under this name, so each client is another session of the same
		/// login, and anything sent to me reaches all of them.
		/// </summary>
		private readonly string me = Environment.UserName;
		/// <summary>
		/// Counts the sessions opened so far. The server numbers sessions from 1 in connection
		/// order, so LoggedInClient uses this count to predict the id in the log line it waits for.
		/// </summary>
		private int sessions;
		/// <summary>
		/// Set by StartDante so that Dispose can kill the daemon even when an assert fails partway.
		/// </summary>
		private Process dante;

		public ClientTests()
		{
			server = new Server(log, 0);
			server.Start();
		}

		public void Dispose()
		{
			server.Stop();
			if (dante != null)
				dante.Kill();
		}

		/// <summary>
		/// Uses location room42 and data "some data!", the values the who test expects back.
		/// </summary>
		private Client NewClient(int port, ProxyConfig proxy = null)
		{
			Client client = new Client(new ClientConfig("127.0.0.1", port, "room42", "some data!", proxy));
			client.StatusChanged += (s, e) => events.Add("status " + e.Status);
			client.LoggedIn += (s, e) => events.Add("logged in");
			client.LoggedOut += (s, e) => events.Add("logged out");
			client.ConnectionLost += (s, e) => events.Add("connection lost");
			client.LoginFailure += (s, e) => events.Add("failure " + ((ServerResponseException)e.Exception).Code);
			return client;
		}

		private string Next()
		{
			return Next(events);
		}

		private static string Next(BlockingCollection<string> queue)
		{
			string e;
			// TryTake waits at most 5000 ms, so a missing event fails the test instead of hanging
			// it.
			Assert.True(queue.TryTake(out e, 5000), "no event came");
			return e;
		}

		private void WaitForLog(string text)
		{
			// Polls up to 50 times at 100 ms, about five seconds, then asserts once more so that a
			// failure shows the whole log.
			for (int i = 0; i < 50 && !Logged().Contains(text); i++)
				Thread.Sleep(100);
			Assert.Contains(text, Logged());
		}

		private string Logged()
		{
			lock (log)
				return log.ToString();
		}

		private Client LoggedInClient(ProxyConfig proxy = null)
		{
			Client client = NewClient(server.Port, proxy);
			client.LogIn();
			// LogIn must report status Active before LoggedIn, with nothing between them.
			Assert.Equal("status Active", Next());
			Assert.Equal("logged in", Next());
			// Sends may overtake each other (Client.SendCommand), so wait until the server has the state.
			WaitForLog(++sessions + " < user_cmd state actif");
			return client;
		}

		[Fact]
		public void LogInReportsActiveThenLoggedIn()
		{
			Client client = LoggedInClient();
			Assert.True(client.Connected);
		}

		[Fact]
		public void RefusedLoginRaisesLoginFailureWithTheServerCode()
		{
			Server strict = new Server(log, 0, "nobody-else");
			strict.Start();
			Client client = NewClient(strict.Port);
			client.LogIn();
			// The strict server accepts only the login nobody-else, so it answers rep 033, and the
			// handler records the code as 33.
			Assert.Equal("failure 33", Next());
			Assert.False(client.Connected);
			strict.Stop();
		}

		[Fact]
		public void LogOutRaisesLoggedOut()
		{
			Client client = LoggedInClient();
			client.LogOut();
			Assert.Equal("logged out", Next());
			Assert.False(client.Connected);
			// After the pause the queue must still be empty: a requested logout must not also
			// raise ConnectionLost or any other event.
			Thread.Sleep(500);
			Assert.Equal("", string.Join(",", events));
		}

		[Fact]
		public void ServerGoingAwayRaisesConnectionLost()
		{
			Client client = LoggedInClient();
			// Stop closes every server-side connection, and the client must see that as a lost
			// connection.
			server.Stop();
			Assert.Equal("connection lost", Next());
			Assert.False(client.Connected);
		}

		[Fact]
		public void ClientAnswersThePing()
		{
			LoggedInClient();
			server.Ping();
			// Session 1 is the only one here. The client's answer to "ping 600" must begin with
			// ping.
			WaitForLog("1 < ping");
		}

		[Fact]
		public void SettingTheStatusReportsItAndTellsTheServer()
		{
			Client client = LoggedInClient();
			client.CurrentUserStatus = UserStatus.Away;
			Assert.Equal("status Away", Next());
			Assert.Equal(UserStatus.Away, client.CurrentUserStatus);
			// Only the text up to the colon is matched.
			WaitForLog("< user_cmd state away:");
		}

		[Fact]
		public void RequestsWhileLoggedOutThrowNotConnected()
		{
			Client client = NewClient(server.Port);
			// A client that never logged in must refuse each request with NotConnectedException.
			Assert.Throws<NotConnectedException>(() => client.CurrentUserStatus = UserStatus.Away);
			Assert.Throws<NotConnectedException>(() => client.SendMessage("hi", me));
			Assert.Throws<NotConnectedException>(() => client.SendUserCommand("poke", "x", me));
			Assert.Throws<NotConnectedException>(() => client.GetUserInfo(me));
			Assert.Throws<NotConnectedException>(() => client.AddWatchLog(me));
		}

		[Fact]
		public void MessageReachesEverySessionOfTheLoginDecodedWithItsSender()
		{
			Client alice = LoggedInClient();
			Client bob = LoggedInClient();
			alice.MessageReceived += (s, e) => seen.Add("alice " + e.Message);
			bob.MessageReceived += (s, e) => seen.Add(string.Format("bob {0} from {1}@{2} in {3}",
				e.Message, e.SenderInfo.Login, e.SenderInfo.Address, e.SenderInfo.Location));
			// The text holds non-ASCII letters, spaces and marks, so it comes back whole only if
			// the client encodes it for the line protocol and decodes it on receipt. Both clients
			// get it because both are sessions of me.
			alice.SendMessage("héllo wörld (it's me)!", me);
			string[] got = { Next(seen), Next(seen) };
			// Each session is served by its own thread, so the arrival order is not fixed. Sorting
			// puts alice before bob.
			Array.Sort(got);
			Assert.Equal("alice héllo wörld (it's me)!", got[0]);
			Assert.Equal("bob héllo wörld (it's me)! from " + me + "@127.0.0.1 in room42", got[1]);
		}

		[Fact]
		public void UserCommandsReachChainedHandlersUntilUnregistered()
		{
			Client alice = LoggedInClient();
			Client bob = LoggedInClient();
			Client.UserCommandHandler first = (sender, args, to) => seen.Add(string.Format("first {0} [{1}] to {2}",
				sender.Login, args, string.Join(",", to)));
			Client.UserCommandHandler second = (sender, args, to) => seen.Add("second " + args);
			alice.RegisterUserCommand("poke", first);
			alice.RegisterUserCommand("poke", second);
			alice.MessageReceived += (s, e) => seen.Add("message " + e.Message);
			// Names that the client handles itself cannot be taken by a user command.
			foreach (string name in new[] { "who", "login", "logout", "state", "new_mail" })
				Assert.Throws<SystemReservedCommandException>(() => alice.RegisterUserCommand(name, first));

			bob.SendUserCommand("poke", "a b!", me);
			// Handlers of one command run in the order they were registered: first, then second.
			Assert.Equal("first " + me + " [a b!] to " + me, Next(seen));
			Assert.Equal("second a b!", Next(seen));
			bob.SendUserCommand("poke", null, me);
			// A null argument reaches the handlers as an empty string.
			Assert.Equal("first " + me + " [] to " + me, Next(seen));
			Assert.Equal("second ", Next(seen));

			alice.UnregisterUserCommand("poke", first);
			alice.UnregisterUserCommand("poke", second);
			bob.SendUserCommand("poke", "late", me);
			bob.SendMessage("after", me);
			// Once both handlers are removed, nothing should record "late", so the next item
			// expected in seen is the message.
			Assert.Equal("message after", Next(seen));
		}

		[Fact]
		public void WhoGivesOneAnswerPerSessionInLocalTime()
		{
			// The server clock runs an hour ahead, yet the times in the who answers must still
			// fall near DateTime.UtcNow.
			server.ClockOffset = TimeSpan.FromHours(1);
			Client alice = LoggedInClient();
			Client bob = LoggedInClient();
			var infos = new BlockingCollection<WhoInfo>();
			alice.WhoRequest += (s, e) => infos.Add(e.WhoInfo);
			alice.GetUserInfo(me);
			WhoInfo[] got = new WhoInfo[2];
			Assert.True(infos.TryTake(out got[0], 5000) && infos.TryTake(out got[1], 5000), "two answers");
			// The server answers with sessions in connection order, so alice's session 1 comes
			// before bob's session 2.
			Assert.Equal(new[] { 1, 2 }, new[] { got[0].Id, got[1].Id });
			foreach (WhoInfo info in got)
			{
				Assert.Equal(me, info.Login);
				Assert.Equal("127.0.0.1", info.Address.ToString());
				Assert.Equal("room42", info.Location);
				Assert.Equal("group", info.Group);
				Assert.Equal(UserStatus.Active, info.Status);
				Assert.Equal("some data!", info.Data);
				// The range allows ten seconds back for the two logins and two seconds ahead for
				// rounding to whole seconds.
				Assert.InRange(info.ConnectionTime, DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow.AddSeconds(2));
				Assert.InRange(info.LastStatusChangeTime, info.ConnectionTime.AddSeconds(-2), DateTime.UtcNow.AddSeconds(2));
			}
		}

		[Fact]
		public void WatchedLoginReportsLoginStatusAndLogout()
		{
			Client alice = LoggedInClient();
			alice.ContactLoggedIn += (s, e) => seen.Add("login " + e.SenderInfo.Login);
			alice.ContactStatusChanged += (s, e) => seen.Add("state " + e.Status);
			alice.ContactLoggedOut += (s, e) => seen.Add("logout " + e.SenderInfo.Login);
			alice.AddWatchLog(me);
			// The watch must be on the server before bob logs in, or his login notice would reach
			// no one.
			WaitForLog("< user_cmd watch_log_user " + me);
			Client bob = LoggedInClient();
			bob.CurrentUserStatus = UserStatus.Away;
			// bob is session 2. Waiting here keeps LogOut from overtaking the state change.
			WaitForLog("2 < user_cmd state away");
			bob.LogOut();
			// bob's login brings login, then his initial state actif as Active, then Away, then
			// logout once the server sees his connection close.
			Assert.Equal("login " + me, Next(seen));
			Assert.Equal("state Active", Next(seen));
			Assert.Equal("state Away", Next(seen));
			Assert.Equal("logout " + me, Next(seen));
		}

		[Fact]
		public void NewMailIsDecoded()
		{
			Client client = LoggedInClient();
			client.NewMail += (s, e) => seen.Add(e.Sender + " / " + e.Subject);
			// The server escapes the sender and the subject, so the client must unescape the
			// space, parentheses and question mark.
			server.Mail(me, "bob@school", "Lunch (today)?");
			Assert.Equal("bob@school / Lunch (today)?", Next(seen));
		}

		[Fact]
		public void TimestampsFollowTheServerClock()
		{
			// With the server an hour ahead, converting the machine's now must give the server's
			// time within two seconds, and converting that back must give the machine's UTC time
			// again.
			server.ClockOffset = TimeSpan.FromHours(1);
			Client client = LoggedInClient();
			int serverNow = client.DateTimeToUnixTimestamp(DateTime.UtcNow);
			Assert.InRange(serverNow, server.Now() - 2, server.Now() + 2);
			Assert.InRange(client.UnixTimestampToDateTime(serverNow), DateTime.UtcNow.AddSeconds(-2), DateTime.UtcNow.AddSeconds(2));
		}

		/// <summary>Starts Debian's danted on a free loopback port with the given socksmethod.</summary>
		private int StartDante(string method)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			// Port 0 lets the system pick a free port, which is read back and then released for
			// danted.
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string conf = Path.GetTempFileName();
			File.WriteAllText(conf, string.Join("\n",
				"logoutput: stderr",
				"internal: 127.0.0.1 port = " + port,
				"external: 127.0.0.1",
				"external: ::1",
				"socksmethod: " + method,
				"user.privileged: root",
				"user.unprivileged: nobody",
				"client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }",
				"socks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }",
				"socks pass { from: 127.0.0.0/8 to: ::/0 }") + "\n");
			dante = Process.Start(new ProcessStartInfo("/usr/sbin/danted", "-f " + conf) { UseShellExecute = false });
			// Waits up to about five seconds for danted to accept a connection.
			for (int i = 0; i < 50; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", port).Close();
					return port;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new TimeoutException("danted did not start");
		}

		[Fact]
		public void LogsInThroughDanteWithoutAuthenticationEvenWithAUserName()
		{
			int port = StartDante("none");
			Assert.True(LoggedInClient(new ProxyConfig("127.0.0.1", port, "", "")).Connected);
			// With socksmethod none, a configured user name and password must not stop the login.
			Assert.True(LoggedInClient(new ProxyConfig("127.0.0.1", port, "netsoulproxy", "proxy-secret")).Connected);
			// Reached over IPv6, Dante's reply ends in a 16-byte bound address, none of which may stay in the tunnel.
			TcpListener target = new TcpListener(IPAddress.IPv6Loopback, 0);
			target.Start();
			TcpClient tunnel = Socks5.CreateConnection(new IPEndPoint(IPAddress.Loopback, port), (IPEndPoint)target.LocalEndpoint, "", "");
			using (TcpClient far = target.AcceptTcpClient())
				far.GetStream().WriteByte(42);
			Assert.Equal(42, tunnel.GetStream().ReadByte());
			target.Stop();
		}

		[Fact]
		public void LogsInThroughDanteWithUsernameAndPasswordAndRefusesAWrongOne()
		{
			int port = StartDante("username");
			Assert.True(LoggedInClient(new ProxyConfig("127.0.0.1", port, "netsoulproxy", "proxy-secret")).Connected);
			Client wrong = NewClient(server.Port, new ProxyConfig("127.0.0.1", port, "netsoulproxy", "wrong"));
			// A refused password comes out of LogIn as a plain Exception with this message, not as
			// a LoginFailure event.
			Assert.Equal("Socks: Bad username/password.", Assert.Throws<Exception>(() => wrong.LogIn()).Message);
		}
	}
}
