using System;
using System.Net;

namespace NetSoul
{
	/// <summary>
	/// Contains who information on a user.
	/// </summary>
    public class WhoInfo
    {
        private int              id;
        private string           login;
        private IPAddress        address;
        private DateTime         connectionTime;
        private DateTime         currentTime;
        private int              trustLevel;
        private int              authLevel;
        private string           machine;
        private string           location;
        private string           group;
        private UserStatus       status;
        private DateTime         lastStatusChangeTime;
        private string           data;
		
        /// <summary>
		/// The Id of the user on the NetSoul server.
		/// </summary>
        public int Id
        {
            get { return id; }
        }
        /// <summary>
		/// The login of the user.
		/// </summary>
        public string Login
        {
            get { return login; }
        }
        /// <summary>
		/// The IP address from the user's machine.
		/// </summary>
        public IPAddress Address
        {
            get { return address; }
        }
        /// <summary>
		/// The time the user is last connected.
		/// </summary>
        public DateTime ConnectionTime
        {
            get { return connectionTime; }
        }
        /// <summary>
		/// The current time on the NetSoul server.
		/// </summary>
        public DateTime CurrentTime
        {
            get { return currentTime; }
        }
        /// <summary>
		/// The trust level of the user.
		/// </summary>
        public int TrustLevel
        {
            get { return trustLevel; }
        }
        /// <summary>
		/// The authentication level of the user.
		/// </summary>
		/// <remarks>
		/// Typical values are defined in the <see cref="Authentication"/> enum.
		/// </remarks>
        public int AuthLevel
        {
            get { return authLevel; }
        }
        /// <summary>
		/// The machine name of the user's machine.
		/// </summary>
        public string Machine
        {
            get { return machine; }
        }
        /// <summary>
		/// The location of the user.
		/// </summary>
        public string Location
        {
            get { return location; }
        }
        /// <summary>
		/// The group of the user.
		/// </summary>
        public string Group
        {
            get { return group; }
        }
        /// <summary>
		/// The current status of the user.
		/// </summary>
        public UserStatus Status
        {
            get { return status; }
        }
        /// <summary>
		/// The last time the status of the user has changed.
		/// </summary>
        public DateTime LastStatusChangeTime
        {
            get { return lastStatusChangeTime; }
        }
        /// <summary>
		/// The custom data of the user.
		/// </summary>
        public string Data
        {
            get { return data; }
        }
		
        /// <summary>
        /// Parses one who reply already split into fields. Indices 0 to 3 are skipped and fields 4
        /// to 15 are read by position, so the array needs at least 16 entries or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        internal WhoInfo(string[] whoInfos) {
            id                   = int.Parse(whoInfos[4]);
            login                = whoInfos[5];
            // IPAddress.Parse throws FormatException on a malformed address, and so do the int and
            // long parses above and below it, so one bad field fails the whole entry.
            address              = IPAddress.Parse(whoInfos[6]);
            // The field is taken as a raw tick count for DateTime, not as seconds, so the server
            // value must already be in 100-nanosecond ticks.
            connectionTime       = new DateTime(long.Parse(whoInfos[7]));
            currentTime          = new DateTime(long.Parse(whoInfos[8]));
            trustLevel           = int.Parse(whoInfos[9]);
            authLevel            = int.Parse(whoInfos[10]);
            machine              = whoInfos[11];
            location             = whoInfos[12];
            group                = whoInfos[13];
            // The status field is either "status" alone or "status:ticks", for example
            // "away:634000000000000000".
            string[] statusInfos = whoInfos[14].Split(':');
            status               = Client.GetStatus(statusInfos[0]);
            // With no change time in the field, the server's current time from field 8 stands in
            // for it.
            if (statusInfos.Length == 2)
                lastStatusChangeTime = new DateTime(long.Parse(statusInfos[1]));
            else
                lastStatusChangeTime = new DateTime(long.Parse(whoInfos[8]));
            // The custom data arrives URL-encoded and is decoded here before it is stored.
            data = Utils.UrlDecode(whoInfos[15]);
        }
    }
}
