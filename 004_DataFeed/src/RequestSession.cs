/*
 * Holds a session's start and end times as two settable DateTime values.
 */
using System;
namespace DataFeed
{
    public class RequestSession
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
