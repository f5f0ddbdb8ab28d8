using System;
using System.Net;

namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="ContactEventArgs"/>.
	/// </summary>
    public class SenderInfo
    {
        private int             id;
        private string          type;
        private int             trustLevel;
        private int             authLevel;
        private string          login;
        private IPAddress       address;
        private string          machine;
        private string          location;
        private string          group;
		
        /// <summary>
		/// The Id of the sender on the NetSoul server.
		/// </summary>
        public int Id {
            get { return id; }
        }
        /// <summary>
		/// The type of the sender.
		/// </summary>
		/// <remarks>
		/// Valid values are 'user', 'server' or '0'.
		/// </remarks>
        public string Type {
            get { return type; }
        }
        /// <summary>
		/// The trust level of the sender.
		/// </summary>
        public int TrustLevel
        {
            get { return trustLevel; }
        }
        /// <summary>
		/// The authentication level of the sender.
		/// </summary>
		/// <remarks>
		/// Typical values are defined in the <see cref="Authentication"/> enum.
		/// </remarks>
        public int AuthLevel
        {
            get { return authLevel; }
        }
        /// <summary>
		/// The login of the sender.
		/// </summary>
        public string Login
        {
            get { return login; }
        }
        /// <summary>
		/// The IP address of the sender's machine.
		/// </summary>
        public IPAddress Address
        {
            get { return address; }
        }
        /// <summary>
		/// The machine name of the sender's machine.
		/// </summary>
        public string Machine
        {
            get { return machine; }
        }
        /// <summary>
		/// The location of the sender.
		/// </summary>
        public string Location
        {
            get { return location; }
        }
        /// <summary>
		/// The group of the sender.
		/// </summary>
        public string Group
        {
            get { return group; }
        }
		
        /// <summary>
        /// Splits on ':', '/' and '@' alike, so no field may contain any of these characters. The
        /// first four fields are always parsed.
        /// </summary>
        internal SenderInfo(string senderInfos) {
            string[] infos = senderInfos.Split(':', '/', '@');
            id             = int.Parse(infos[0]);
            type           = infos[1];
            trustLevel     = int.Parse(infos[2]);
            authLevel      = int.Parse(infos[3]);
            // Only a "user" sender carries the login, address, machine, location and group fields.
            // For any other type these stay null.
            switch (type) {
                case "user":
                    login    = infos[4];
                    address  = IPAddress.Parse(infos[5]);
                    machine  = infos[6];
                    location = infos[7];
                    group    = infos[8];
                    break;
            }
        }
    }
}
