// A short example of the NetSoul library: it logs in, prints every event, watches <login>, asks
// who it is and shows its picture, then sends each typed line to <login>; an empty line logs out.
// Run: dotnet run --project example -- <host> <port> <login>
using System;
using System.Drawing;
using NetSoul;

namespace NetSoulExample
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string login = args[2];
			Client client = new Client(new ClientConfig(args[0], int.Parse(args[1]), "%L", "example of " + Environment.UserName, null));
			client.StatusChanged += (s, e) => Console.WriteLine("my status: {0}", e.Status);
			client.LoginFailure += (s, e) => Console.WriteLine("login failed: {0}", e.Exception.Message);
			client.ConnectionLost += (s, e) => Console.WriteLine("connection lost");
			client.LoggedOut += (s, e) => Console.WriteLine("logged out");
			client.MessageReceived += (s, e) => Console.WriteLine("{0}@{1}: {2}", e.SenderInfo.Login, e.SenderInfo.Address, e.Message);
			client.WhoRequest += (s, e) => Console.WriteLine("who: {0} (session {1}) at {2} in {3}, {4} since {5}, connected {6}, data: {7}",
				e.WhoInfo.Login, e.WhoInfo.Id, e.WhoInfo.Address, e.WhoInfo.Location, e.WhoInfo.Status,
				e.WhoInfo.LastStatusChangeTime, e.WhoInfo.ConnectionTime, e.WhoInfo.Data);
			client.ContactLoggedIn += (s, e) => Console.WriteLine("{0} logged in", e.SenderInfo.Login);
			client.ContactStatusChanged += (s, e) => Console.WriteLine("{0} is now {1}", e.SenderInfo.Login, e.Status);
			client.ContactLoggedOut += (s, e) => Console.WriteLine("{0} logged out", e.SenderInfo.Login);
			client.NewMail += (s, e) => Console.WriteLine("new mail from {0}: {1}", e.Sender, e.Subject);
			client.LoggedIn += (s, e) =>
			{
				Console.WriteLine("logged in");
				client.AddWatchLog(login);
				client.GetUserInfo(login);
				Image picture = Utils.GetPicture(login);
				Console.WriteLine("picture of {0}: {1}", login, picture == null ? "none" : picture.Width + "x" + picture.Height);
			};
			Console.WriteLine("location: {0}", Utils.GetLocationName());
			client.LogIn();
			string line;
			while (!string.IsNullOrEmpty(line = Console.ReadLine()))
			{
				try
				{
					client.SendMessage(line, login);
				}
				catch (NotConnectedException e)
				{
					Console.WriteLine(e.Message);
				}
			}
			client.LogOut();
		}
	}
}
