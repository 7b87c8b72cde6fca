/*
 * Appends caller-built text rows to per-commodity log files, one folder per local calendar day
 * under a fixed root. Each public method builds a file name from the commodity, a kind tag, the
 * current process name and today's date. When the file is new, the method writes a quoted column
 * header before appending the row. The first five methods send any row containing "0001/01/01" to
 * a "-err.log" file instead of the normal ".log"; the two Unnormal methods skip that check. If
 * anything throws, the text and the exception go to that kind's "-err.log". Calls share only the
 * fixed root path, and every call opens and closes its own writer.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SvcGuide
{
    /// <summary>
    /// All members are static, so callers use these methods without creating an instance, and no
    /// state carries from one call to the next.
    /// </summary>
    public class CommodityLog
    {
        private static string m_logDir = String.Empty;
        /// <summary>
        /// Root of every log folder; each call appends the separator and a yyyyMMdd folder. On
        /// Windows that gives C:\yyyyMMdd; where the separator is '/', "C:/yyyyMMdd" is a relative
        /// path under the working directory.
        /// </summary>
        private static String m_completePath = "C:";

        /// <summary>
        /// Logs tick rows. For example, commodity "ABC" in a process named "Feed" with a row that
        /// lacks the marker lands in C:\yyyyMMdd\ABC-Tick-DataFeed(Feed)-yyyyMMdd.log. The date
        /// never comes from transactionDate; it is always DateTime.Now at the time of the call.
        /// </summary>
        public static void Write(String strCommodity, String transactionDate, String strText)
        {
            // Starts true and turns false only when the target file is absent just before it is
            // opened; that is the single trigger for writing the header row.
            bool isFileExisted = true;
            string filePath = String.Empty;
            // This handle is used only for ProcessName in the file names. It is fetched on every
            // call and disposed when the call ends.
            using Process current = Process.GetCurrentProcess();

            try
            {
                // The test is an ordinal, case-sensitive substring match anywhere in the row. A
                // null strText throws here and goes straight to the catch, where null concatenates
                // as empty, so the logged line begins with " Exception:".
                if (strText.Contains("0001/01/01"))
                {   // for unnormal data
                    // Replaces the caller's value with today's date, so the err file's folder and
                    // its name carry the same day.
                    transactionDate = DateTime.Now.ToString("yyyyMMdd");
                    filePath = m_completePath + Path.DirectorySeparatorChar + transactionDate;
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // For example, "ABC" in process "Feed" gives
                    // C:\yyyyMMdd\ABC-Tick-DataFeed(Feed)-yyyyMMdd-err.log.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + current.ProcessName + ")-" + transactionDate + "-err.log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    // Append mode creates the file when it is missing and otherwise writes at its
                    // end. The using block flushes and closes the file before the method returns,
                    // which lets the next call reopen it.
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        // The existence check ran before this writer created the file, so the
                        // header goes out only as the first line of a new file.
                        if (!isFileExisted)
                        {
                            sw.WriteLine("\"LocalDateTime\",\"State\",\"TradeSessionState\",\"ArkDateTime\",\"Price\",\"HighestPrice\",\"Volume\",\"TotalVolume\",\"UpdateFlag\"");
                        }
                        // The row is written exactly as given, with no quoting or escaping, so the
                        // caller must supply fields in the header's column order.
                        sw.WriteLine(strText);
                    }
                }
                else
                {
                    // The file name takes its date from the directory's name, so a call made across
                    // midnight keeps both on one day.
                    filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                    if (!File.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // Path.GetFileName returns only the last segment of the folder path, the
                    // yyyyMMdd part, which becomes the name's date suffix.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            sw.WriteLine("\"LocalDateTime\",\"State\",\"TradeSessionState\",\"ArkDateTime\",\"Price\",\"HighestPrice\",\"Volume\",\"TotalVolume\",\"UpdateFlag\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
            }
            catch (Exception ex)
            {
                // The folder path is rebuilt here because filePath is still empty when the
                // exception came from the Contains test.
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!File.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                // This is the same name the marker branch uses, so exception lines and
                // "0001/01/01" rows share one file. That file has a header only if a marker row
                // created it first.
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    // ex.ToString() adds the type, message and stack trace, which can span several
                    // lines. An exception thrown inside this catch, such as an unwritable root, is
                    // not handled and reaches the caller.
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same flow as Write, with the "-Basic-" tag and a four-column header. The transactionDate
        /// argument again does not choose the file; the local clock does.
        /// </summary>
        public static void WriteBasic(string strCommodity, string transactionDate, String strText)
        {
            bool isFileExisted = true;
            string filePath = String.Empty;
            using Process current = Process.GetCurrentProcess();

            try
            {
                if (strText.Contains("0001/01/01"))
                {   // for unnormal data
                    transactionDate = DateTime.Now.ToString("yyyyMMdd");
                    filePath = m_completePath + Path.DirectorySeparatorChar + transactionDate;
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // For example, "ABC" in process "Feed" gives
                    // ABC-Basic-DataFeed(Feed)-yyyyMMdd-err.log inside today's folder.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Basic-DataFeed(" + current.ProcessName + ")-" + transactionDate + "-err.log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            // Written only when the marker branch created the err file. Exception
                            // lines appended later in the catch add no header of their own.
                            sw.WriteLine("\"LocalDateTime\",\"TradingDay\",\"TsState\",\"ReferencePrice\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
                else
                {
                    filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                    if (!File.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // For example, "ABC" in process "Feed" gives
                    // C:\yyyyMMdd\ABC-Basic-DataFeed(Feed)-yyyyMMdd.log.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Basic-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            sw.WriteLine("\"LocalDateTime\",\"TradingDay\",\"TsState\",\"ReferencePrice\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
            }
            catch (Exception ex)
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!File.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                // Same name as the marker branch's err file for this kind, so both kinds of error
                // text collect in one file per commodity per day.
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-Basic-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same flow as Write, with the "-Depth-" tag and a seven-column header that covers only
        /// the first bid level.
        /// </summary>
        public static void WriteDepth(String strCommodity, String transactionDate, String strText)
        {
            bool isFileExisted = true;
            string filePath = String.Empty;
            using Process current = Process.GetCurrentProcess();

            try
            {
                if (strText.Contains("0001/01/01"))
                {   // for unnormal data
                    transactionDate = DateTime.Now.ToString("yyyyMMdd");
                    filePath = m_completePath + Path.DirectorySeparatorChar + transactionDate;
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Depth-DataFeed(" + current.ProcessName + ")-" + transactionDate + "-err.log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            // Rows from the caller must match these seven columns in this order,
                            // because the row text is appended unchanged.
                            sw.WriteLine("\"LocalDateTime\",\"State\",\"TradeSessionState\",\"ArkDateTime\",\"BidVolume1\",\"BidPrice1\",\"UpdateFlag\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
                else
                {
                    filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // For example, "ABC" in process "Feed" gives
                    // C:\yyyyMMdd\ABC-Depth-DataFeed(Feed)-yyyyMMdd.log.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Depth-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            sw.WriteLine("\"LocalDateTime\",\"State\",\"TradeSessionState\",\"ArkDateTime\",\"BidVolume1\",\"BidPrice1\",\"UpdateFlag\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
            }
            catch (Exception ex)
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-Depth-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Uses the same "-Tick-" tag and name pattern as Write, so both methods append to the same
        /// daily files. Whichever method creates a file first sets its header, and a file can then
        /// hold rows of both layouts under one header.
        /// </summary>
        public static void WritePipe2C(String strCommodity, String transactionDate, String strText)
        {
            bool isFileExisted = true;
            string filePath = String.Empty;
            using Process current = Process.GetCurrentProcess();

            try
            {
                if (strText.Contains("0001/01/01"))
                {   // for unnormal data
                    transactionDate = DateTime.Now.ToString("yyyyMMdd");
                    filePath = m_completePath + Path.DirectorySeparatorChar + transactionDate;
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // This name is identical to Write's err file, so marker rows and exceptions
                    // from both methods share it.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + current.ProcessName + ")-" + transactionDate + "-err.log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            // Used only when this method creates the file. If Write created it
                            // first, Write's nine-column header stays at the top.
                            sw.WriteLine("\"Header\",\"Exch\",\"Symb\",\"成交價\",\"買價\",\"賣價\",\"成交時間\",\"End\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
                else
                {
                    filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            sw.WriteLine("\"Header\",\"Exch\",\"Symb\",\"成交價\",\"買價\",\"賣價\",\"成交時間\",\"End\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
            }
            catch (Exception ex)
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                // Also shared with Write's catch path, so exception lines from either method mix
                // in one err file.
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same flow as Write, with the "-StatusLine-" tag and a thirteen-column header.
        /// </summary>
        public static void WriteStatusLine(string strCommodity, string transactionDate, String strText)
        {
            bool isFileExisted = true;
            string filePath = String.Empty;
            using Process current = Process.GetCurrentProcess();

            try
            {
                if (strText.Contains("0001/01/01"))
                {   // for unnormal data
                    transactionDate = DateTime.Now.ToString("yyyyMMdd");
                    filePath = m_completePath + Path.DirectorySeparatorChar + transactionDate;
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-StatusLine-DataFeed(" + current.ProcessName + ")-" + transactionDate + "-err.log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            // The header is fixed text and is written only into a newly created
                            // file, so a file started under a different header keeps that one.
                            sw.WriteLine("\"商品\",\"描述\",\"日期時間\",\"買\",\"賣\",\"開\",\"高\",\"低\",\"收\",\"最新\",\"漲跌幅\",\"%\",\"量\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
                else
                {
                    filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                    if (!Directory.Exists(filePath))
                        Directory.CreateDirectory(filePath);
                    // For example, "ABC" in process "Feed" gives
                    // C:\yyyyMMdd\ABC-StatusLine-DataFeed(Feed)-yyyyMMdd.log.
                    string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-StatusLine-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                    if (!File.Exists(LogPath))
                        isFileExisted = false;
                    using (StreamWriter sw = new StreamWriter(LogPath, true))
                    {
                        if (!isFileExisted)
                        {
                            sw.WriteLine("\"商品\",\"描述\",\"日期時間\",\"買\",\"賣\",\"開\",\"高\",\"低\",\"收\",\"最新\",\"漲跌幅\",\"%\",\"量\"");
                        }
                        sw.WriteLine(strText);
                    }
                }
            }
            catch (Exception ex)
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-StatusLine-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Unlike the first five methods, this one has no "0001/01/01" test, so every row goes to
        /// the plain ".log". Only a thrown exception sends text to "-err.log", and transactionDate
        /// is not read.
        /// </summary>
        public static void WriteUnnormalTick(string strCommodity, string transactionDate, String strText)
        {
            bool isFileExisted = true;
            string filePath = String.Empty;
            using Process current = Process.GetCurrentProcess();

            try
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!File.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                // For example, "ABC" in process "Feed" gives
                // C:\yyyyMMdd\ABC-UnnormalTick-DataFeed(Feed)-yyyyMMdd.log.
                string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-UnnormalTick-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                if (!File.Exists(LogPath))
                    isFileExisted = false;
                using (StreamWriter sw = new StreamWriter(LogPath, true))
                {
                    if (!isFileExisted)
                    {
                        // A six-column layout, written only as the first line of a newly created
                        // file.
                        sw.WriteLine("\"LocalDateTime\",\"State\",\"RealTime\",\"ArkDateTime\",\"Price\",\"Volume\"");
                    }
                    sw.WriteLine(strText);
                }
            }
            catch (Exception ex)
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!File.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                // This err file only ever receives exception lines, so it never gets a header row.
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-UnnormalTick-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same single-path flow as WriteUnnormalTick, with the "-UnnormalBar-" tag and a
        /// seven-column bar header. Rows containing "0001/01/01" stay in the plain log.
        /// </summary>
        public static void WriteUnnormalBar(string strCommodity, string transactionDate, String strText)
        {
            bool isFileExisted = true;
            string filePath = String.Empty;
            using Process current = Process.GetCurrentProcess();

            try
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!File.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                string LogPath = filePath + Path.DirectorySeparatorChar + strCommodity + "-UnnormalBar-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + ".log";
                if (!File.Exists(LogPath))
                    isFileExisted = false;
                using (StreamWriter sw = new StreamWriter(LogPath, true))
                {
                    if (!isFileExisted)
                    {
                        // Columns run local time, source time, open, high, low, close and total
                        // volume. The caller's row is appended after this header unchanged.
                        sw.WriteLine("\"LocalDateTime\",\"ArkDateTime\",\"Open\",\"High\",\"Low\",\"Close\",\"TotalVolume\"");
                    }
                    sw.WriteLine(strText);
                }
            }
            catch (Exception ex)
            {
                filePath = m_completePath + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!File.Exists(filePath))
                    Directory.CreateDirectory(filePath);
                // Exception text goes to the "-UnnormalBar-" err file for today's folder. A
                // failure here, such as an unwritable root, reaches the caller.
                using (StreamWriter sw = new StreamWriter(filePath + Path.DirectorySeparatorChar + strCommodity + "-UnnormalBar-DataFeed(" + current.ProcessName + ")-" + Path.GetFileName(filePath) + "-err.log", true))
                {
                    sw.WriteLine(strText + " Exception:" + ex.ToString());
                }
            }
        }
    }
}
