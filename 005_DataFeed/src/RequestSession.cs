using System;

namespace DataFeed
{
    /// <summary>
    /// Representation of a session for an instrument.
    /// </summary>
    public class RequestSession
    {
        /// <summary>
        /// Start date of the session.
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// End date of the session.
        /// </summary>
        public DateTime End { get; set; }
    }
}
