using System;

namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.StatusChanged"/> event.
	/// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        private UserStatus status;
		
		/// <summary>
		/// The status that has been changed to.
		/// </summary>
        public UserStatus Status
        {
            get { return status; }
        }
		
        /// <summary>
        /// Records the status the local user has just switched to.
        /// </summary>
        public StatusChangedEventArgs(UserStatus status) {
            this.status = status;
        }
    }
}
