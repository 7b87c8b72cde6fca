/*
 * Carries a chart data request's mode and its Start–Finish time window, adding them to the
 * datafeed, resolution size, resolution and field handed to ParameterBase, and can render itself
 * as one text line.
 */
using System;
using TSSupport.DataFeeds;
namespace DataFeed
{
    public class ChartsParameter : ParameterBase
    {
        public ChartsParameter(TelveTo datafeed,
            RequestMode mode, int resolutionSize, Resolution resolution, Field field, DateTime start, DateTime finish)
            : base(datafeed, resolutionSize, resolution, field)
        {
            Mode = mode;
            Start = start;
            Finish = finish;
        }
        public RequestMode Mode { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime Finish { get; private set; }
        public override string ToString()
        {
            // Appends Mode, Start and Finish after the base class text, formatting both dates
            // through DateTimeKit.toYMDHmSs.
            return string.Format("{0} Mode={1} Start={2} Finish={3}", base.ToString(), Log.str_enum(Mode),
                DateTimeKit.toYMDHmSs(Start), DateTimeKit.toYMDHmSs(Finish));
        }
    }
}
