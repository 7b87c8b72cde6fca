/*
 * Times and buffers diagnostic log lines for the data feed and writes them under a per-drive,
 * per-date log folder. SetDataFeedLogPath sets the static root that all instances share, and the
 * writers build their dated folders from it. BeginWrite, the Write overloads and EndWrite form a
 * bracket. Inside it, lines are queued in memory with timestamps, and EndWrite writes them to
 * "<log path>.log" only when the span was slow enough; otherwise it drops them. WriteNow writes
 * either at once or in timed batches, and the three-argument Write appends one CSV line per call
 * to a commodity's tick file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace DataFeed
{
  public class FindDelay
  {
    public string m_strLogPath;

    enum ELOGSTATUS { ELS_BEG, ELS_END, ELS_KEEP }
    private Queue<string> m_strTexts;
    /// <summary>
    /// Starts as ELS_END, so the first BeginWrite has no leftover bracket to flush.
    /// </summary>
    private ELOGSTATUS m_Status = ELOGSTATUS.ELS_END;
    private DateTime m_BegTime;
    private DateTime m_EndTime;
    /// <summary>
    /// MinValue means no tick time has been recorded in the current bracket.
    /// </summary>
    private DateTime m_TickTime = DateTime.MinValue;
    /// <param name="strLogPath">路徑</param>
    public FindDelay(string strLogPath)
    {
      // The year-1 start time makes the first span measured against it far larger than any
      // threshold, so the first WriteNow with a file name flushes at once.
      m_BegTime = new DateTime(1, 1, 1, 1, 1, 1, 1);
      m_EndTime = new DateTime(1, 1, 1, 1, 1, 1, 1);
      m_strLogPath = strLogPath;
      m_strTexts = new Queue<string>();
    }
    /// <summary>
    /// Shared by every instance; it stays empty until SetDataFeedLogPath runs.
    /// </summary>
    static string m_completePath = string.Empty;
    public static string SetDataFeedLogPath()
    {
      DriveInfo[] allDrives = DriveInfo.GetDrives();
      string m_driveName = @"C:\";
      string m_strLogPath = string.Empty;
      string strDate = DateTime.Now.ToString("yyyyMMdd");
      // The first ready fixed or removable drive wins; if there is none, C:\ is kept.
      foreach (DriveInfo d in allDrives)
      {
        if (d.IsReady == true)
        {
          if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
          {
            m_driveName = d.Name;
            break;
          }
        }
      }
      // The trailing separator is removed so the joined path has only one, e.g. "D:\" becomes "D:"
      // and then "D:\DataFeedLog_x64".
      m_driveName = m_driveName.TrimEnd(System.IO.Path.DirectorySeparatorChar);
      if (SvcGuide.APILib.IsWin64())
      {
        m_completePath = m_driveName + System.IO.Path.DirectorySeparatorChar + "DataFeedLog_x64";
        if (!Directory.Exists(m_completePath))
          Directory.CreateDirectory(m_completePath);
        m_strLogPath = m_completePath + System.IO.Path.DirectorySeparatorChar + strDate;
        if (!Directory.Exists(m_strLogPath))
          Directory.CreateDirectory(m_strLogPath);
      }
      else
      {
        m_completePath = m_driveName + System.IO.Path.DirectorySeparatorChar + "DataFeedLog_x86";
        if (!Directory.Exists(m_completePath))
          Directory.CreateDirectory(m_completePath);
        m_strLogPath = m_completePath + System.IO.Path.DirectorySeparatorChar + strDate;
        if (!Directory.Exists(m_strLogPath))
          Directory.CreateDirectory(m_strLogPath);
      }

      // Returns the dated subfolder path. When that path is given to the constructor, the bracket
      // writers append ".log" to it, so the file sits beside the folder rather than inside it.
      return m_strLogPath;
    }
    public DateTime BeginWrite(string strText)
    {
      LastMessage = strText;
      // An empty path turns logging off: nothing is queued and the previous begin time is
      // returned.
      if (m_strLogPath == "")
        return m_BegTime;
      // If a bracket is still open (BeginWrite without EndWrite) and has queued lines, those lines
      // are written out behind two blank lines instead of being lost.
      if ((m_Status != ELOGSTATUS.ELS_END) &&
        (m_strTexts.Count > 0))
      {
        StreamWriter sw = new StreamWriter(m_strLogPath + ".log", true);
        sw.WriteLine(" ");
        sw.WriteLine(" ");
        while (m_strTexts.Count != 0)
        {
          string strMsg = m_strTexts.Dequeue();
          sw.WriteLine(strMsg);
        }
        sw.Close();
      }
      m_Status = ELOGSTATUS.ELS_BEG;
      // The begin line itself becomes the first queued entry, and its timestamp starts the span
      // that EndWrite measures.
      m_BegTime = Write(strText);
      m_TickTime = DateTime.MinValue;
      return m_BegTime;
    }

    public string LastMessage;
    public DateTime Write(string strText)
    {
      LastMessage = strText;
      if (m_strLogPath == "")
        return m_BegTime;
      DateTime dt = new DateTime(1, 1, 1, 1, 1, 1, 1);
      dt = DateTime.Now;
      string strMsg = dt.ToString("HH:mm:ss.fff ") + strText;
      // The line is only queued; nothing reaches disk until BeginWrite, EndWrite or WriteNow with
      // a file name flushes the queue.
      m_strTexts.Enqueue(strMsg);
      return dt;
    }

    public void WriteNow(string strText)
    {
      LastMessage = strText;
      if ((m_strLogPath == "") || (strText == ""))
        return;
      DateTime dt = new DateTime(1, 1, 1, 1, 1, 1, 1);
      dt = DateTime.Now;
      string strPath = DateTime.Now.ToString("yyyyMMdd");
      string dir = m_completePath + System.IO.Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
      if (!Directory.Exists(dir))
        Directory.CreateDirectory(dir);
      // From here m_strLogPath holds the dated directory; the single-file writers append to <dir>.log.
      m_strLogPath = dir;

      string strMsg = dt.ToString("yyyy/MM/dd HH:mm:ss.fff ") + strText;
      // The file is opened and closed for each line, so every call lands on disk straight away.
      StreamWriter sw = new StreamWriter(m_strLogPath + ".log", true);
      sw.WriteLine(strMsg);
      sw.Close();
    }

    public void WriteNow(string strText, string strFileName)
    {
      LastMessage = strText;
      if ((m_strLogPath == "") || (strText == ""))
        return;
      DateTime dt = new DateTime(1, 1, 1, 1, 1, 1, 1);
      // This sets m_EndTime and shares m_BegTime with BeginWrite and EndWrite, so mixing this
      // method with a bracket on one instance changes the spans both of them measure.
      m_EndTime = dt = DateTime.Now;
      string strPath = DateTime.Now.ToString("yyyyMMdd");
      string dir = m_completePath + System.IO.Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
      if (!Directory.Exists(dir))
        Directory.CreateDirectory(dir);
      m_strLogPath = dir;
      string strMsg = dt.ToString("yyyy/MM/dd HH:mm:ss.fff ") + strText;
      m_strTexts.Enqueue(strMsg);
      try
      {
        TimeSpan span = m_EndTime - m_BegTime;
        // Lines pile up until 500 ms have passed since the last flush. For example, after a flush
        // at 10:00:00.000, a call at 10:00:00.300 only queues its line, and a call at 10:00:00.600
        // writes both queued lines.
        if (span >= new TimeSpan(0, 0, 0, 0, 500))
        {
          m_BegTime = m_EndTime;
          using (StreamWriter sw = new StreamWriter(m_strLogPath + System.IO.Path.DirectorySeparatorChar + strFileName, true))
          {
            while (m_strTexts.Count != 0)
            {
              string strT = m_strTexts.Dequeue();
              sw.WriteLine(strT);
            }
            sw.Close();
          }
          m_strTexts.Clear();
        }
      }
      catch (Exception ex)
      {
        Log.Write(LogFlag.PublicWork, string.Format("WriteNow() {0} Exception={1}", strFileName, ex.Message));
      }
    }
    /// <summary>To sync with DataFeed Received Realtime</summary>
    /// <param name="TickTime"></param>
    /// <param name="strText"></param>
    /// <returns></returns>
    public DateTime Write(DateTime TickTime, string strText)
    {
      LastMessage = strText;
      if (m_strLogPath == "")
        return m_BegTime;
      DateTime dt = new DateTime(1, 1, 1, 1, 1, 1, 1);
      dt = DateTime.Now;
      //Log Path會依時間自動變更
      string strPath = DateTime.Now.ToString("yyyyMMdd");
      string dir = m_completePath + System.IO.Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
      if (!Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
        // m_strLogPath moves to the new day's folder only when this call is the one that creates
        // it.
        m_strLogPath = dir;
      }
      string strMsg = dt.ToString("HH:mm:ss.fff ") + strText;
      m_strTexts.Enqueue(strMsg);
      // Only the first tick time after BeginWrite is kept; later ticks do not move it.
      if (m_TickTime == DateTime.MinValue)
        m_TickTime = TickTime;
      return dt;
    }
    public DateTime EndWrite(string strText)
    {
      LastMessage = strText;
      if (m_strLogPath == "")
        return m_BegTime;
      m_EndTime = Write(strText);
      TimeSpan tsp = m_EndTime - m_BegTime;
      TimeSpan tsp2;
      if (m_TickTime != DateTime.MinValue)
      {
        tsp2 = m_EndTime - m_TickTime;
      }
      else
      {
        tsp2 = new TimeSpan(0, 0, 0, 0, 0);
      }
      // Example: a bracket from 10:00:00.000 to 10:00:00.080 lasts 80 ms, which is under 100. If
      // the first tick time was 09:59:59.750, though, the tick gap is 330 ms, so the bracket is
      // still written.
      if (tsp >= new TimeSpan(0, 0, 0, 0, 100) || tsp2 >= new TimeSpan(0, 0, 0, 0, 300))
      {
        StreamWriter sw = new StreamWriter(m_strLogPath + ".log", true);
        sw.WriteLine(" ");
        sw.WriteLine(" ");
        while (m_strTexts.Count != 0)
        {
          string strMsg = m_strTexts.Dequeue();
          sw.WriteLine(strMsg);
        }
        sw.Close();
      }
      else
      {
        // Brackets that finish fast leave nothing on disk.
        m_strTexts.Clear();
      }
      m_Status = ELOGSTATUS.ELS_END;
      return m_EndTime;
    }
    /// <summary>
    /// Log write for DataFeed to record all wrote messages.
    /// </summary>
    /// <param name="strCommodity"></param>
    /// <param name="strText"></param>
    public void Write(string strCommodity, string transactionDate, string strText)
    {
      string strPath, strPath1;
      bool isFileExists = true;

      using System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();

      try
      {
        // A text holding the year-1 date marks a tick without a real time. It goes to today's
        // -err.log, and the given transaction date is replaced.
        if (strText.Contains("0001/01/01"))
        {
          transactionDate = System.DateTime.Now.ToString("yyyyMMdd");
          strPath1 = m_completePath + System.IO.Path.DirectorySeparatorChar + transactionDate;
          if (!Directory.Exists(strPath1))
            Directory.CreateDirectory(strPath1);
          strPath = strPath1 + System.IO.Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + process.ProcessName + ")-" + transactionDate + "-err.log";
          // The check runs before the file is opened, because the StreamWriter creates it; the
          // header is then written only into a new file.
          if (!File.Exists(strPath))
            isFileExists = false;
          using (StreamWriter sw = new StreamWriter(strPath, true))
          {
            if (!isFileExists)
            {
              sw.WriteLine("\"LocalDateTime\",\"State\",\"TradeSessionState\",\"ArkDateTime\",\"Price\",\"Volume\",\"TotalVolume\",\"UpdateFlag\"");
            }
            sw.WriteLine(strText);
          }
        }
        else
        {
          // The transaction date's folder is made when missing, e.g. for a session past midnight.
          strPath1 = m_completePath + System.IO.Path.DirectorySeparatorChar + transactionDate;
          if (!Directory.Exists(strPath1))
            Directory.CreateDirectory(strPath1);
          strPath = strPath1 + System.IO.Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + process.ProcessName + ")-" + transactionDate + ".log";
          if (!File.Exists(strPath))
            isFileExists = false;
          using (StreamWriter sw = new StreamWriter(strPath, true))
          {
            if (!isFileExists)
            {
              sw.WriteLine("\"LocalDateTime\",\"State\",\"TradeSessionState\",\"ArkDateTime\",\"Price\",\"Volume\",\"TotalVolume\",\"UpdateFlag\"");
            }
            sw.WriteLine(strText);
          }
        }
      }
      catch (Exception exp)
      {
        // The fallback uses the same folder, so if that folder could not be made this write throws
        // out of the method.
        strPath1 = m_completePath + System.IO.Path.DirectorySeparatorChar + transactionDate;
        strPath = strPath1 + System.IO.Path.DirectorySeparatorChar + strCommodity + "-Tick-DataFeed(" + process.ProcessName + ")-" + transactionDate + "-err.log";

        using (StreamWriter sw = new StreamWriter(strPath, true))
        {
          sw.WriteLine(strText + " Exception:" + exp.ToString());
        }
      }
    }
  }
}
