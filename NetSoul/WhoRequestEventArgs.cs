using System;

namespace NetSoul
{
	/// <summary>
	/// Provides data for the <see cref="Client.WhoRequest"/> event.
	/// </summary>
    public class WhoRequestEventArgs : EventArgs
    {
        private WhoInfo whoInfo;
		
		/// <summary>
		/// The data associated to the who request.
		/// </summary>
        public WhoInfo WhoInfo
        {
            get { return whoInfo; }
        }
		
        /// <summary>
        /// Wraps one parsed who entry for the event. A null entry is stored as given.
        /// </summary>
        public WhoRequestEventArgs(WhoInfo whoInfo) {
            this.whoInfo = whoInfo;
        }
    }
}
