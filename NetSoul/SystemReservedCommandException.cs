using System;

namespace NetSoul
{
	/// <summary>
	/// Exception thrown when a method to send a low level command using
	/// the client is called with a reserved command.
	/// </summary>
	/// <example>
	/// The methods <see cref="Client.RawSend(NetSoul.PrivateCommand)"/> and
	/// <see cref="Client.RawSend(NetSoul.BroadcastCommand)"/> can produce a SystemReservedCommandException.
	/// </example>
	public class SystemReservedCommandException : Exception
	{
		private string command;
		
		/// <summary>
		/// Contains the reserved command that caused the exception.
		/// </summary>
		public string Command
		{
			get { return command; }
		}
		
		/// <summary>
		/// The reserved command name is kept in Command as well as placed in the message text, so
		/// callers can read it without parsing the text.
		/// </summary>
		public SystemReservedCommandException(string command) : base(string.Format("The command '{0}' is reserved by the system.", command)) {
			this.command = command;
		}
	}
}
