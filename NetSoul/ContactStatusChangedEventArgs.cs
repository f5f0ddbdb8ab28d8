namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.ContactStatusChanged"/> event.
	/// </summary>
    public class ContactStatusChangedEventArgs : ContactEventArgs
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
        /// Pairs a contact's new status with the sender who reported it.
        /// </summary>
        public ContactStatusChangedEventArgs(UserStatus status, SenderInfo senderInfo) : base(senderInfo) {
            this.status = status;
        }
    }
}
