/*
 * Carries a chart data request's mode and start and finish times on top of the feed, resolution
 * and field kept by ParameterBase. All values are fixed at construction and exposed read-only, and
 * ToString adds them to the base class's text.
 */
using System;
using TSSupport.DataFeeds;
namespace DataFeed
{
    /// <summary>
    /// 数据类参数
    /// </summary>
    public class ChartsParameter : ParameterBase
    {
        /// <summary>
        /// Feed, resolution size, resolution and field go to ParameterBase; start and finish are
        /// stored as given, without ordering them.
        /// </summary>
        public ChartsParameter(TelveTo datafeed, RequestMode mode,
                               int resolutionSize, Resolution resolution, Field field,
                               DateTime start, DateTime finish)
            : base(datafeed, resolutionSize, resolution, field)
        {
            Mode = mode;
            Start = start;
            Finish = finish;
        }

        /// <summary>请求模式</summary>
        public RequestMode Mode { get; private set; }
        /// <summary>起始时间</summary>
        public DateTime Start { get; private set; }
        /// <summary>终止时间</summary>
        public DateTime Finish { get; private set; }

        public override string ToString()
        {
            // The base text comes first, then the mode via Log.str_enum and both times via
            // toYMDHmSs.
            return string.Format("{0} Mode={1} Start={2} Finish={3}", base.ToString(),
                                 Log.str_enum<RequestMode>(Mode),
                                 Start.toYMDHmSs(), Finish.toYMDHmSs());
        }
    }
}
