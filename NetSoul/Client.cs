/*
 * Client keeps one TCP session to a NetSoul server, opened directly or through Socks5, and runs
 * Listen on a background thread that reads newline-terminated ASCII lines and splits them on
 * spaces. ProcessResponse walks the login states: "salut" leads to auth_ag, and two replies with
 * code 2 lead through the Kerberos command to status Active and LoggedIn. After login, "user_cmd"
 * lines are dispatched by the word at index 3 through commandHandlers, and registered user
 * commands are routed through OnUserCommand. Outgoing lines are written asynchronously, and the
 * public send methods need Connected to be true.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;

namespace NetSoul
{
	public class Client
	{
		/// <summary>
		/// Receives the whole split line plus the user handler stored for that command name, which
		/// is null for built-in commands.
		/// </summary>
		private delegate void CommandHandler(SenderInfo senderInfo, string[] data, UserCommandHandler userCommandHandler);
		public delegate void UserCommandHandler(SenderInfo senderInfo, string args, string[] recipients);
		/// <summary>
		/// Advances LoggedOut to Auth on "salut", then to KrbAuth and LoggedIn on successive
		/// replies with code 2; CloseConnection resets it to LoggedOut.
		/// </summary>
		private enum ConnectionStatus {LoggedOut, Auth, KrbAuth, LoggedIn}
		
		/// <summary>
		/// Maps each status to its protocol word; GetStatus does the reverse lookup. Offline equals
		/// Connection in value, so this entry serves both.
		/// </summary>
		private static Dictionary<UserStatus, string> statusCommands;
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
		
		private Dictionary<string, CommandHandler> commandHandlers;
		private Dictionary<string, UserCommandHandler> userCommandHandlers;
		private TcpClient tcpClient;
		private StreamReader streamReader;
		private StreamWriter streamWriter;
		/// <summary>
		/// Server clock minus local UTC clock. It is added when sending timestamps and subtracted
		/// when reading them.
		/// </summary>
		private TimeSpan serverDelay;
		private IPAddress clientIP;
		private Thread connectionThread;
		private UserStatus userStatus = UserStatus.Offline;
		private ConnectionStatus connectionStatus = ConnectionStatus.LoggedOut;
		private ClientConfig clientConfig;
		
		static Client()
		{
			statusCommands = new Dictionary<UserStatus, string>();
			statusCommands[UserStatus.Offline] = "connection";
			statusCommands[UserStatus.Active] = "actif";
			statusCommands[UserStatus.Away] = "away";
			statusCommands[UserStatus.Locked] = "lock";
			statusCommands[UserStatus.Idle] = "idle";
			statusCommands[UserStatus.Server] = "server";
		}
		
		public ClientConfig ClientConfig
		{
			get
			{
				return clientConfig;
			}
		}
		
		public UserStatus CurrentUserStatus
		{
			get
			{
				return userStatus;
			}
			set
			{
				if (!Connected)
					throw new NotConnectedException();
				SetUserStatus(value);
			}
		}

		public bool Connected
		{
			get
			{
				return connectionStatus == ConnectionStatus.LoggedIn;
			}
		}
		
		public Client(ClientConfig clientConfig)
		{
			this.clientConfig = clientConfig;
			commandHandlers = new Dictionary<string, CommandHandler>();
			userCommandHandlers = new Dictionary<string, UserCommandHandler>();
			// Built-in names; RegisterUserCommand refuses to take any of them over.
			commandHandlers["who"] = new CommandHandler(OnWhoCommand);
			commandHandlers["login"] = new CommandHandler(OnLoginCommand);
			commandHandlers["logout"] = new CommandHandler(OnLogoutCommand);
			commandHandlers["state"] = new CommandHandler(OnStateCommand);
			commandHandlers["new_mail"] = new CommandHandler(OnNewMailCommand);
			// "msg" goes through the user-command path, so OnMsgCommand receives URL-decoded text,
			// and further "msg" handlers join it.
			RegisterUserCommand("msg", new UserCommandHandler(OnMsgCommand));
		}

		public void LogIn()
		{
			// A call while authenticating or logged in does nothing, so only one socket and
			// listener thread exist at a time.
			if (connectionStatus != ConnectionStatus.LoggedOut)
				return;

			if (clientConfig.ProxyConfig != null)
				tcpClient = Socks5.CreateConnection(clientConfig.ProxyConfig.IPEndPoint,
				                                    clientConfig.IPEndPoint,
				                                    clientConfig.ProxyConfig.Username,
				                                    clientConfig.ProxyConfig.Password);
			else
				tcpClient = new TcpClient(clientConfig.Host, clientConfig.Port);
			// Commands are short lines that should leave at once, not wait to be coalesced.
			tcpClient.NoDelay = true;
			streamReader = new StreamReader(tcpClient.GetStream(), Encoding.ASCII);
			streamWriter = new StreamWriter(tcpClient.GetStream(), Encoding.ASCII);
			// Protocol lines end in "\n"; SendCommand appends this NewLine itself.
			streamWriter.NewLine = "\n";
			streamWriter.AutoFlush = true;
			// LogIn returns once the thread starts; the outcome arrives later as LoggedIn or
			// LoginFailure.
			connectionThread = new Thread(new ThreadStart(Listen));
			connectionThread.Start();
		}
		
		public void LogOut()
		{
			if (!Connected)
				return;
			CloseConnection();
			OnLoggedOut();
		}
		
		/// <summary>
		/// Field 3 is the client IP and field 5 the server time in Unix seconds. If the server says
		/// 1000 while local UTC is at 998 seconds, serverDelay becomes +2 s.
		/// </summary>
		private void GetServerHello(string[] serverHello)
		{				
			clientIP = IPAddress.Parse(serverHello[3]);
			DateTime serverTime = Epoch.AddSeconds(int.Parse(serverHello[5]));
			serverDelay = serverTime - DateTime.UtcNow;
			// The reply to this is handled in the Auth state, which then sends the Kerberos
			// command.
			SendCommand("auth_ag ext_user none -");
		}
		
		private void GetAuthentication()
		{
			string token = Kerberos.Auth.GetToken();
			string location;
			// A blank Location uses the local location name; otherwise each "%L" is replaced, so
			// "home-%L" with name "pc1" becomes "home-pc1" before URL encoding.
			if (clientConfig.Location.Trim() == string.Empty)
				location = Utils.UrlEncode(Utils.GetLocationName());
			else
				location = Utils.UrlEncode(clientConfig.Location.Replace("%L", Utils.GetLocationName()));
			string cmd = string.Format("ext_user_klog {0} {1} {2} {3} {4}", token, Utils.UrlEncode(Utils.GetLocationName()), location,
				"group", Utils.UrlEncode(clientConfig.Data));
			SendCommand(cmd);
		}
		
		private void SetUserStatus(UserStatus status)
		{
			userStatus = status;
			// Current time on the server clock: with serverDelay +2 s, a local 998 seconds is sent
			// as 1000.
			TimeSpan span = DateTime.UtcNow - Epoch + serverDelay;
			string cmd = string.Format("user_cmd state {0}:{1}", statusCommands[status], (int)span.TotalSeconds);
			SendCommand(cmd);
			// During login this fires before LoggedIn, because the KrbAuth step calls this first.
			OnStatusChanged(new StatusChangedEventArgs(status));
		}
		
		private void Listen()
		{
			while(tcpClient.Connected)
			{
				// A timeout of -1 blocks until readable; readable with nothing available means the
				// peer closed the socket.
				if (tcpClient.Client.Poll(-1, SelectMode.SelectRead))
				{
					if (!tcpClient.Connected || tcpClient.Available == 0)
					{
						// A LoggedOut state here means LogOut already closed the connection and
						// raised LoggedOut; otherwise the drop was unexpected.
						if (connectionStatus != ConnectionStatus.LoggedOut)
						{
							CloseConnection();
							OnConnectionLost();
						}
						return;
					}
					// Poll only sees bytes still on the socket, so every line the StreamReader
					// already holds in its buffer is processed before polling again.
					do
					{
						string line = streamReader.ReadLine();
						// Fields are split on single spaces, and the indexes used by the handlers
						// count from here; URL-encoded fields keep spaces out.
						string[] response = line.Split(' ');
						try
						{
							ProcessResponse(response);
						}
						catch (Exception e)
						{
							// After login the failure loses a working session; before it, the login fails.
							bool loggedIn = Connected;
							// Any exception from parsing, a handler, or a non-2 reply ends the
							// session.
							CloseConnection();
							if (loggedIn)
								OnConnectionLost();
							else
								OnLoginFailure(new LoginFailureEventArgs(e));
						}
					}
					while (tcpClient.Connected && streamReader.Peek() >= 0);
				}
			}
		}

		/// <summary>
		/// Status is reset before closing, so Listen sees LoggedOut and does not raise
		/// ConnectionLost after LogOut.
		/// </summary>
		private void CloseConnection()
		{
			connectionStatus = ConnectionStatus.LoggedOut;
			userStatus = UserStatus.Offline;
			tcpClient.Close();
		}
		
		private void ProcessResponse(string[] response)
		{							
			int code;
			// Lines with any other first word are ignored.
			switch(response[0])
			{
				case "salut":
					connectionStatus = ConnectionStatus.Auth;
					GetServerHello(response);
					break;
					
				case "rep":
					// Any code other than 2 throws, carrying field 3 as the server's text.
					code = int.Parse(response[1]);
					switch (connectionStatus)
					{
						case ConnectionStatus.Auth:
							if (code != 2)
								throw new ServerResponseException(code, response[3]);
							connectionStatus = ConnectionStatus.KrbAuth;
							GetAuthentication();
							break;
							
						case ConnectionStatus.KrbAuth:
							if (code != 2)
								throw new ServerResponseException(code, response[3]);
							// SetUserStatus does not check Connected, so the first status can be
							// sent before the state becomes LoggedIn.
							SetUserStatus(UserStatus.Active);
							connectionStatus = ConnectionStatus.LoggedIn;
							OnLoggedIn();
							break;
							
						// A reply arriving after login also throws, and Listen reports it as
						// ConnectionLost.
						default:
							throw new ServerResponseException(code, response[3]);
					}
					break;
					
				case "ping":
					SendCommand("ping");
					break;
					
				case "user_cmd":
					ProcessCommand(response);
					break;
				
			}
		}
		
		/// <summary>
		/// The first handler for a name also maps the name to OnUserCommand; later handlers join
		/// the multicast delegate; built-in names throw SystemReservedCommandException.
		/// </summary>
		public void RegisterUserCommand(string userCommand, UserCommandHandler userCommandHandler)
		{
			if (userCommand == null)
				throw new ArgumentNullException("userCommand");
			if (userCommandHandler == null)
				throw new ArgumentNullException("userCommandHandler");
			if (userCommandHandlers.ContainsKey(userCommand))
			{
				userCommandHandlers[userCommand] += userCommandHandler;
			}
			else if (commandHandlers.ContainsKey(userCommand))
			{
				throw new SystemReservedCommandException(userCommand);
			}
			else
			{
				userCommandHandlers[userCommand] = userCommandHandler;
				commandHandlers[userCommand] = new CommandHandler(OnUserCommand);
			}
		}
		
		public void UnregisterUserCommand(string userCommand, UserCommandHandler userCommandHandler)
		{
			if (userCommand == null)
				throw new ArgumentNullException("userCommand");
			if (userCommandHandler == null)
				throw new ArgumentNullException("userCommandHandler");
			if (userCommandHandlers.ContainsKey(userCommand))
			{
				userCommandHandlers[userCommand] -= userCommandHandler;
				// Removing the last handler leaves null, and then both entries go, so that command
				// is ignored from then on.
				if (userCommandHandlers[userCommand] == null)
				{
					userCommandHandlers.Remove(userCommand);
					commandHandlers.Remove(userCommand);
				}
			}
		}
		
		private void ProcessCommand(string[] response)
		{
			// Field 1 names the sender and field 3 the command; unknown commands are dropped.
			if (commandHandlers.ContainsKey(response[3]))
			{
				UserCommandHandler userCommandHandler;
				// Leaves null for built-in commands, which ignore this argument.
				userCommandHandlers.TryGetValue(response[3], out userCommandHandler);
				commandHandlers[response[3]](new SenderInfo(response[1]), response, userCommandHandler);
			}
		}
		
		private void OnWhoCommand(SenderInfo senderInfo, string[] response, UserCommandHandler userCommandHandler)
		{
			// A "rep" in field 4 marks the end of a who reply and carries no user data.
			if (response[4] == "rep")
				return;
			
			// Fields 7 and 8 hold server-clock Unix seconds and are rewritten in place as local
			// DateTime tick strings for WhoInfo. Field 14 is converted only when it is
			// "state:seconds".
			TimeSpan span = new TimeSpan(0, 0, int.Parse(response[7]));
			response[7] = (Epoch + span - serverDelay).Ticks.ToString();
			span = new TimeSpan(0, 0, int.Parse(response[8]));
			response[8] = (Epoch + span - serverDelay).Ticks.ToString();
			string[] s = response[14].Split(':');
			if (s.Length == 2)
			{
				span = new TimeSpan(0, 0, int.Parse(s[1]));
				s[1] = (Epoch + span - serverDelay).Ticks.ToString();
				response[14] = s[0] + ":" + s[1];
			}
			
			OnWhoRequest(new WhoRequestEventArgs(new WhoInfo(response)));
		}
		
		private void OnLoginCommand(SenderInfo senderInfo, string[] response, UserCommandHandler userCommandHandler)
		{
			OnContactLoggedIn(new ContactEventArgs(senderInfo));
		}
		
		private void OnLogoutCommand(SenderInfo senderInfo, string[] response, UserCommandHandler userCommandHandler)
		{
			OnContactLoggedOut(new ContactEventArgs(senderInfo));
		}
		
		private void OnStateCommand(SenderInfo senderInfo, string[] response, UserCommandHandler userCommandHandler)
		{
			// Field 4 is "name:seconds" and only the name is used; an unknown name makes GetStatus
			// throw, which ends the session.
			string state = response[4];
			string[] s = state.Split(':');
			OnContactStatusChanged(new ContactStatusChangedEventArgs(GetStatus(s[0]), senderInfo));
		}
		
		private void OnMsgCommand(SenderInfo senderInfo, string args, string[] recipients)
		{
			OnMessageReceived(new MessageReceivedEventArgs(args, senderInfo));
		}
		
		private void OnNewMailCommand(SenderInfo senderInfo, string[] response, UserCommandHandler userCommandHandler)
		{
			// Fields 5 and 6 are URL-decoded and passed on in that order.
			OnNewMail(new NewMailEventArgs(Utils.UrlDecode(response[5]), Utils.UrlDecode(response[6])));
		}
		
		private void OnUserCommand(SenderInfo senderInfo, string[] response, UserCommandHandler userCommandHandler)
		{
			// Field 5 loses four leading characters, then its braces, and is split on commas:
			// "abcd{u1,u2}" gives u1 and u2.
			string args = Utils.UrlDecode(response[4]);
			string recipientList = response[5].Substring(4);
			string[] recipients = recipientList.Trim(new char[] {'{', '}'}).Split(',');
			userCommandHandler(senderInfo, args, recipients);
		}

		/// <summary>
		/// Writes straight to the base stream, bypassing the StreamWriter buffer, so the listener
		/// thread and callers can send without waiting.
		/// </summary>
		private void SendCommand(string command)
		{
			command += streamWriter.NewLine;
			byte[] bytes = Encoding.ASCII.GetBytes(command);
			streamWriter.BaseStream.BeginWrite(bytes, 0, bytes.Length, OnSendCommand, command);
		}
		
		private void OnSendCommand(IAsyncResult ar)
		{
			// LogOut or a lost connection may close the stream while a write is pending; the
			// failed write is dropped, as an exception here would end the process.
			try
			{
				streamWriter.BaseStream.EndWrite(ar);
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}
		
		/// <summary>
		/// A null args becomes empty; otherwise it is URL-encoded to stay one field. One line is
		/// sent per login.
		/// </summary>
		public void SendUserCommand(string command, string args, params string[] logins)
		{
			if (!Connected)
				throw new NotConnectedException();
			if (args == null)
				args = string.Empty;
			else
				args = Utils.UrlEncode(args);
			foreach (string login in logins)
			{
				SendCommand(string.Format("user_cmd msg_user {0} {1} {2}", login, command, args));
			}
		}
		
		public void GetUserInfo(params string[] logins)
		{
			if (!Connected)
				throw new NotConnectedException();
			foreach (string login in logins)
			{
				SendCommand("user_cmd who " + login);
			}
		}
		
		public void SendMessage(string message, params string[] logins)
		{
			if (!Connected)
				throw new NotConnectedException();
			message = Utils.UrlEncode(message);
			foreach (string login in logins)
			{
				SendCommand(string.Format("user_cmd msg_user {0} msg {1}", login, message));
			}
		}
		
		public void AddWatchLog(params string[] logins)
		{
			if (!Connected)
				throw new NotConnectedException();
			foreach (string login in logins)
			{
				SendCommand("user_cmd watch_log_user " + login);
			}
		}
		
		/// <summary>
		/// With serverDelay +2 s, a UTC time 998 seconds after epoch gives 1000.
		/// </summary>
		public int DateTimeToUnixTimestamp(DateTime dateTime)
		{
			return (int)(dateTime - Epoch + serverDelay).TotalSeconds;
		}
		
		/// <summary>
		/// The inverse: with serverDelay +2 s, 1000 gives a UTC time 998 seconds after epoch.
		/// </summary>
		public DateTime UnixTimestampToDateTime(int timestamp)
		{
			TimeSpan span = new TimeSpan(0, 0, timestamp);
			return Epoch + span - serverDelay;
		}
		
		// Events
		public event EventHandler<LoginFailureEventArgs> LoginFailure;
		/// <summary>
		/// Each of these raisers runs on its caller's thread, which is the listener thread for
		/// server-driven events.
		/// </summary>
		private void OnLoginFailure(LoginFailureEventArgs e)
		{
			if (LoginFailure != null)
				LoginFailure(this, e);
		}
		
		public event EventHandler LoggedIn;
		private void OnLoggedIn()
		{
			if (LoggedIn != null)
				LoggedIn(this, EventArgs.Empty);
		}
		
		public event EventHandler LoggedOut;
		private void OnLoggedOut()
		{
			if (LoggedOut != null)
				LoggedOut(this, EventArgs.Empty);
		}
		
		public event EventHandler ConnectionLost;
		private void OnConnectionLost()
		{
			if (ConnectionLost != null)
				ConnectionLost(this, EventArgs.Empty);
		}
		
		public event EventHandler<StatusChangedEventArgs> StatusChanged;
		private void OnStatusChanged(StatusChangedEventArgs e)
		{
			if (StatusChanged != null)
				StatusChanged(this, e);
		}
		
		public event EventHandler<ContactEventArgs> ContactLoggedIn;
		private void OnContactLoggedIn(ContactEventArgs e)
		{
			if (ContactLoggedIn != null)
				ContactLoggedIn(this, e);
		}
		
		public event EventHandler<ContactEventArgs> ContactLoggedOut;
		private void OnContactLoggedOut(ContactEventArgs e)
		{
			if (ContactLoggedOut != null)
				ContactLoggedOut(this, e);
		}
		
		public event EventHandler<ContactStatusChangedEventArgs> ContactStatusChanged;
		private void OnContactStatusChanged(ContactStatusChangedEventArgs e)
		{
			if (ContactStatusChanged != null)
				ContactStatusChanged(this, e);
		}
				
		public event EventHandler<MessageReceivedEventArgs> MessageReceived;
		private void OnMessageReceived(MessageReceivedEventArgs e)
		{
			if (MessageReceived != null)
				MessageReceived(this, e);
		}
		
		public event EventHandler<NewMailEventArgs> NewMail;
		private void OnNewMail(NewMailEventArgs e)
		{
			if (NewMail != null)
				NewMail(this, e);
		}
		
		public event EventHandler<WhoRequestEventArgs> WhoRequest;
		private void OnWhoRequest(WhoRequestEventArgs e)
		{
			if (WhoRequest != null)
				WhoRequest(this, e);
		}
		
		/// <summary>
		/// Linear search over the six entries; an unknown word throws ArgumentException.
		/// </summary>
		internal static UserStatus GetStatus(string statusName)
		{
			foreach (UserStatus us in statusCommands.Keys)
			{
				if (statusCommands[us] == statusName)
					return us;
			}
			throw new ArgumentException(statusName + " is not a valid status.", "statusName");
		}
	}
}
