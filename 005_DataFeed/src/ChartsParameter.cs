/*
 * Holds the settings of a chart data request: the ParameterBase values plus a request mode and a
 * start and finish time, set only by the constructor, with a text form that appends these three to
 * the base text.
 */
using System;
using TSSupport.DataFeeds;

namespace DataFeed
{
    public class ChartsParameter : ParameterBase
    {
        public ChartsParameter(FenviviaV2 datafeed, RequestMode mode, int resolutionSize, Resolution resolution, Field field, DateTime start, DateTime finish)
            : base(datafeed, resolutionSize, resolution, field) {

                Mode = mode;
                Start = start;
                Finish = finish;
        }

        public override string ToString() {

            return String.Format("{0} Mode={1} Start={2} Finish={3}", base.ToString(), Log.str_enum(Mode), DateTimeKit.toYMDHmSs(Start), DateTimeKit.toYMDHmSs(Finish));
        }


        /// <summary>
        /// The setters are private, so Mode, Start and Finish are fixed once the object is
        /// constructed.
        /// </summary>
        public RequestMode Mode { get; private set; }

        public DateTime Start { get; private set; }
        public DateTime Finish { get; private set; }
    }
}
