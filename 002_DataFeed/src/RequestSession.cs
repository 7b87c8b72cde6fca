/*
 * Describes one market-data query: instrument and optional exchange, data type, how the range is
 * bounded (a count or a number of days, chosen by DockMode), real-time flag, condition, time
 * window, and the response and error callbacks. Every property is publicly settable, so a session
 * is filled in piece by piece. CopyFrom builds a new instance, so reassigning a property on the
 * copy leaves the source's value unchanged.
 */
using System;
namespace DataFeed
{
    using MdcCSApi;
    using SvcGuide;
    /// <summary>
    /// 请求参数，包含起始分页、交易所等因素
    /// </summary>
    public class RequestSession
    {
        /// <summary>交易所, 空值表示品种代码中已带交易所</summary>
        public string MdcExch { get; set; }
        /// <summary>品种代码</summary>
        public string MdcName { get; set; }
        /// <summary>数据类型</summary>
        public DataType DataType { get; set; }
        /// <summary>查询模式</summary>
        public DockMode DockMode { get; set; }
        /// <summary>实时模式</summary>
        public bool Realtime { get; set; }
        /// <summary>单位，当查询模式为数量时为数量，时间模式时为天数</summary>
        public int DockValue { get; set; }
        /// <summary>查询条件</summary>
        public Condition Condition { get; set; }
        /// <summary>起始时间</summary>
        public DateTime Start { get; set; }
        /// <summary>结束时间</summary>
        public DateTime End { get; set; }
        /// <summary>响应事件</summary>
        public RequestProxy.ResponseEvent EventResponse { get; set; }
        /// <summary>错误事件</summary>
        public RequestProxy.ErrorEvent EventError { get; set; }

        /// <summary>克隆函数</summary>
        public static RequestSession CopyFrom(RequestSession other)
        {
            // A null source gives null instead of throwing, so callers must check the result.
            if (other == null) {
                return null;
            }
            // The copy takes the same Condition value and the same two delegates, so its events
            // reach the same handlers as the source's.
            return new RequestSession {
                MdcExch = other.MdcExch,
                MdcName = other.MdcName,
                DataType = other.DataType,
                DockMode = other.DockMode,
                Realtime = other.Realtime,
                DockValue = other.DockValue,
                Condition = other.Condition,
                Start = other.Start,
                End = other.End,
                EventError = other.EventError,
                EventResponse = other.EventResponse,
            };
        }

    }
}
