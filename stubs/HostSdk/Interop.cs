// Stands in for the trading platform's data-feed SDK (namespace kwPresident64ProxyInterop): the supplier
// interfaces the plug-in implements, the listener interfaces the host hands in, the DOM records and the
// log-device constant. Plain .NET interfaces here; members only as the plug-in calls them.
using System;
using TSSupport.DataFeeds;

namespace kwPresident64ProxyInterop
{
    public static class LogDevice
    {
        /// <summary>The host's counter log device (2048).</summary>
        public const long kCounter = 0x0800;
    }

    public interface ILogWriter
    {
        void Initialize(string Category, string Id);
        void LogText(string s);
    }

    public struct SDOMRequest
    {
        public int TransactionId;
        public int Category;
        public string SymbolName;
        public string Description;
        public string ExchangeName;
        public string ExchangeTimeZoneInformation;
        public int NumRows;
    }

    public struct SDOMRow
    {
        public int Id;
        public double Bid, Ask, BestBid, BestAsk, Last;
        public float BidSize, AskSize, LastSize;
        public DateTime BidTime, AskTime;
        public string MarketMaker;
        public int Flags;
    }

    public interface ItsSupplierListener
    {
        void Status(int Id, int Mode, int Date, int Time, int Status);
    }

    public interface ItsSupplierListener2
    {
        void OnEvent(int Id, tagSupplierEvent Event, object Data);
    }

    public interface ItsStatusLineListener
    {
        void StatusLine(int Id, object Data);
    }

    public interface ItsConnectionsListener
    {
        void Status(int Date, int Time, int Index, int Status);
    }

    public interface ItsSymbolListSupplierListener
    {
        void DataChanged(int Id, object Data);
        void StatusChanged(int Id, int Code, object Data);
    }

    public interface ItsDOMListener
    {
        void UpdateDOM(int Id, SDOMRow[] Rows);
    }

    public interface ItsSupplier
    {
        void Advise(object pSink);
        void Unadvise();
        void ShowProperties(int Datafeed);
        void AdviseConnectionsStatus(int Datafeed, object pSink);
        void UnadviseConnectionsStatus(int Datafeed, object pSink);
        void IsProvide(int Mode, int Symbol, int Category, int ResolutionSize, int Resolution, int Field, out int pVal);
        void AdviseTransaction(int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int ResolutionSize,
            int Resolution, int Field, int Exchange, string ExchangeName, int StartDate, int StartTime, int FinishDate, int FinishTime,
            string Sessions, string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation);
        void UnadviseTransaction(int Id);
        void GetResolutions(int Mode, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int Exchange,
            string ExchangeName, out object Answer);
        void GetResolutionSizes(int Mode, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int Resolution,
            int Exchange, string ExchangeName, out object Answer);
        void GetFields(int Mode, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int ResolutionSize,
            int Resolution, int Exchange, string ExchangeName, out object Answer);
        void AdviseStatusLine(int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int ResolutionSize,
            int Resolution, int Field, int Exchange, string ExchangeName, string Sessions, string SessionsTimeZoneInformation);
        void UnadviseStatusLine(int Id);
        void IsProvideAddingSymbols(out int pVal);
        void DoAddingSymbols(int Datafeed, object Portfolio);
        int CanSaveToStorage();
        int CanReadFromStorage();
        string Name { get; }
        string ShortName { get; }
        string Description { get; }
        string Version { get; }
        string Vendor { get; }
        int ConnectionsNumber { get; }
        int ProvideStatusLine { get; }
        int IsAscDataFeed { get; }
        string get_ConnectionName(int Index);
    }

    public interface ItsSupplierEx
    {
        void AdviseHistory(int TransactionId, int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category,
            int ResolutionSize, int Resolution, int Field, int Exchange, string ExchangeName, int StartDate, int StartTime,
            int FinishDate, int FinishTime, string Sessions, string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation);
        void AdviseRealtime(int TransactionId, int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category,
            int ResolutionSize, int Resolution, int Field, int Exchange, string ExchangeName, int FinishDate, int FinishTime,
            string Sessions, string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation);
        void GetProperty(tagSupplierProperties Property, out object Value);
    }

    public interface ItsSymbolListSupplier
    {
        void AdviseSymbolList(object pSink);
        void UnadviseSymbolList();
        void AdviseSymbolListTransaction(int Id, object Fields, object FieldValues);
        void UnadviseSymbolListTransaction(int Id);
        void IsAllSymbolsLookupSupported(string Category);
        void IsFilterFieldSupported(string Category, string Field);
        void IsFilterSupported(string Category, object Fields);
        void IsMaskLookupSupported(string Category);
        void IsShortSymbolNames(string Category);
        void IsSymbolCategorySupported(string Category);
    }

    public interface ItsSupplierDOM
    {
        void SubscribeDOM(object pSink, SDOMRequest DOMRequest);
        void UnsubscribeDOM(int TransactionId);
    }
}
