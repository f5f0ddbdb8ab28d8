using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using NetSoul;
using NetSoulServer;
using Xunit;

namespace NetSoul.Tests
{
	public class ClientTests : IDisposable
	{
		private readonly StringWriter log = new StringWriter();
		private readonly Server server;
		private readonly BlockingCollection<string> events = new BlockingCollection<string>();

		public ClientTests()
		{
			server = new Server(log, 0);
			server.Start();
		}

		public void Dispose()
		{
			server.Stop();
		}

		private Client NewClient(int port)
		{
			Client client = new Client(new ClientConfig("127.0.0.1", port, "%L", "some data", null));
			client.StatusChanged += (s, e) => events.Add("status " + e.Status);
			client.LoggedIn += (s, e) => events.Add("logged in");
			client.LoggedOut += (s, e) => events.Add("logged out");
			client.ConnectionLost += (s, e) => events.Add("connection lost");
			client.LoginFailure += (s, e) => events.Add("failure " + ((ServerResponseException)e.Exception).Code);
			return client;
		}

		private string Next()
		{
			string e;
			Assert.True(events.TryTake(out e, 5000), "no event came");
			return e;
		}

		private Client LoggedInClient()
		{
			Client client = NewClient(server.Port);
			client.LogIn();
			Assert.Equal("status Active", Next());
			Assert.Equal("logged in", Next());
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
			Thread.Sleep(500);
			Assert.Equal("", string.Join(",", events));
		}

		[Fact]
		public void ServerGoingAwayRaisesConnectionLost()
		{
			Client client = LoggedInClient();
			server.Stop();
			Assert.Equal("connection lost", Next());
			Assert.False(client.Connected);
		}

		[Fact]
		public void ClientAnswersThePing()
		{
			LoggedInClient();
			server.Ping();
			for (int i = 0; i < 50 && !log.ToString().Contains("1 < ping"); i++)
				Thread.Sleep(100);
			Assert.Contains("1 < ping", log.ToString());
		}
	}
}
