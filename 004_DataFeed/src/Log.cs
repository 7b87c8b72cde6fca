using System;
using System.Linq;
using System.Text;
using System.Threading;

using kwPresident64ProxyInterop;
using SvcGuide;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace DataFeed
{
  #region Flag Enum
  /// <summary>
  /// Flags so several categories can be combined into one mask and tested with bitwise AND.
  /// </summary>
  [Flags]
  public enum LogFlag : long
  {
    // 2048
    kLogCounter = LogDevice.kCounter,                   /// record order request,report count

    //1024
    LogCounter = 0x0400,

    //512
    SisSocket = 0x0200,

    //256
    NOP = 0x0100,

    //128
    SisAPI = 0x0080,                              /// oms

    //64
    PublicWork = 0x0040,                          /// important message ex:tPublishOrder.iRequest != taos::common::LL_OK

    //32
    Tick = 0x0020,                                /// tick

    //16
    ProcQuote = 0x0010,                           /// OnQuote original Quote

    //8
    RTQuote = 0x0008,                             /// OnRtQuote processed Bidask.

    //4
    ProcessFill = 0x0004,

    //2
    Callback = 0x0002,                            /// Record upppercase.

    //1
    WriteFile = 0x0001,//寫檔的，不使用

    /*Par Value*/
    //2^15 = 32768
    RetryDisable = 0x8000,

    DebugWork = 0x1000,
    MCInterface = 0x2000,
    MCListener = 0x4000,

    /// <summary>
    /// As a long, ALL sets only the low 32 bits.
    /// </summary>
    ALL = 0xFFFFFFFF,
    NOTHING = 0
  }
  #endregion
  /// <summary>
  /// DataFeed Log Utility
  /// </summary>
  public static class Log
  {
    #region field
    public static string Title = string.Empty;
    /// <summary> ODS writer </summary>
    public static LogFlag ODSFlag = LogFlag.ALL;
    /// <summary> MC writer </summary>
    public static LogFlag MCFlag = LogFlag.ALL;
    /// <summary> MC (midas) log writer </summary>
    public static ILogWriter MC_writer = null;
    /// <summary> Log thread queue </summary>
    public static CycleQueue LogQueue = null;

    static Thread LogThread = null;
    static readonly object LogThreadLock = new object();
    #endregion field
    #region kernel32
    [DllImport("kernel32.dll",EntryPoint="OutputDebugString")]
    private static extern void OutputDebugString(string lpOutputString);
    #endregion kernel32

    #region API
    /// <summary>
    /// Convert integer value to flag.
    /// </summary>
    /// <param name="val"> integer value </param>
    /// <returns> transfer result </returns>
    public static LogFlag Int2Flag(int val)
    {
      // Each defined flag is included only when all of its bits are set in val; NOTHING always
      // matches and adds nothing.
      LogFlag flag = LogFlag.NOTHING;
      LogFlag[] log_flags = (LogFlag[])Enum.GetValues(typeof( LogFlag ));
      foreach (LogFlag fg in log_flags) 
      {
        // Casting to int truncates ALL to -1, which matches only when val is -1.
        int temp_val = (int)fg;
        if( ( temp_val & val ) == temp_val ) {
          flag = flag | fg;
        }
      }
      return flag;
    }

    /// <summary>
    /// Check the flag is exits.
    /// </summary>
    /// <param name="flag"> check flag </param>
    /// <returns></returns>
    public static bool IsLog( LogFlag flag )
    {
      // True if either sink, debugger output or MC writer, would accept the flag.
      return (flag & Log.MCFlag) != LogFlag.NOTHING || ( flag & Log.ODSFlag) != LogFlag.NOTHING;
    }

    private static void Write_( LogFlag flag, string s )
    {
      if (((flag & Log.ODSFlag) != LogFlag.NOTHING))
      {
        OutputDebugString(string.Format("[{0}] {1}", Title, s));
      }
      if ((flag & Log.MCFlag) != LogFlag.NOTHING)
      {
        if (Log.LogQueue != null)
        {
          // With a queue present, text goes through the background thread; the direct writer path
          // is used only without a queue.
          Log.LogQueue.Enqueue(s);

          // The worker is started lazily and restarted if it has ended; the lock lets only one
          // thread start it. It is a background thread, so it does not keep the process alive.
          lock (LogThreadLock)
          if (Log.LogThread == null || Log.LogThread.IsAlive == false)
          {
            try
            {
              Log.LogThread = new Thread(Log.OnLogThread) { IsBackground = true };
              Log.LogThread.Start();
            }
            catch (Exception e)
            {
              // If MC_writer is null this throws inside the catch.
              Log.MC_writer.LogText("create OnLogThread() e:" + e.ToString());
            }
          }
        }
        else if (Log.MC_writer != null)
        {
          ILogWriter m = Log.MC_writer;
          // Locks the writer so direct writes from several threads do not interleave.
          lock (m) { Log.MC_writer.LogText(s); }
        }
      }
    }

    private static void OnLogThread()
    {
      while (true)
      {
        if (Log.LogQueue.Count > 0)
        {
          // The loop never exits (the process ends it); it polls every 1 ms when the queue is empty.
          string s = (string)Log.LogQueue.Dequeue();

          if (Log.MC_writer != null)
            Log.MC_writer.LogText(s);
        }
        else
        {
          Thread.Sleep(1);
        }
      }
    }
    /// <summary>
    /// Recorders by where you used.
    /// </summary>
    /// <param name="flag"> Record classify type </param>
    public static void Write(LogFlag flag)
    {
      // Skips this method's frame, so the logged name is the caller of Write.
      StackTrace st = new StackTrace(1, false);

      Write_(flag, st.GetFrame(0).GetMethod().Name);
    }
    /// <summary>
    /// Write a log.
    /// </summary>
    /// <param name="flag">Record classify type</param>
    /// <param name="log">string for log.</param>
    public static void Write(LogFlag flag, string log)
    {
      Write_(flag, log);
    }

    static public void Write(string log)
    {
      Write_(LogFlag.PublicWork, log);
    }

    public static void Write(LogFlag flag, string func, string log)
    {
      Write_(flag, func + " => " + log);
    }

    static string sreplace(string s)
    {
      // CR and LF become = and > so a stack trace stays on one log line.
      return s.Replace( '\r', '=' ).Replace('\n', '>');
    }

    public static void Write(Exception ex)
    {
      Write_(LogFlag.PublicWork, "EXCEPTION!!!!  " + sreplace(ex.ToString()));
    }

    public static void Write(Exception ex, string msg)
    {
      Write_(LogFlag.PublicWork, "EXCEPTION!!!!  " + msg + "  =>  " + sreplace(ex.ToString()));
    }
    /// <summary>
    /// Record a numerical value
    /// </summary>
    /// <param name="value"> Value that you want to know. </param>
    public static string str_enum<T>( T value )
    {
      // D prints an enum's underlying number, e.g. a value 32 named Tick gives "32(Tick)".
      return string.Format("{0:D}({1})", value, value.ToString());
    }

    public static string str_short_enum<T>( T value )
    {
      string val = value.ToString();
      // Keeps only the text after the last underscore, e.g. ELS_END gives END.
      int p = val.LastIndexOf('_');
      if( p == -1 )return val;
      return val.Substring( p + 1 );
    }

    public static string str_enum_array<T>(T[] arr)
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < arr.Length; i++)
      {
        sb.Append(str_enum(arr[i]));
        if (i < arr.Length - 1)
          sb.Append(" ; ");
      }
      return sb.ToString();
    }

    public static string str_ip( System.Net.IPEndPoint[] ips )
    {
      StringBuilder sb = new StringBuilder();
      for( int i = 0; i < ips.Length; i++ )
      {
        sb.AppendFormat( "{0}:{1}", ips[ i ].Address, ips[ i ].Port );
        if( i < ips.Length - 1 )
          sb.AppendFormat( "," );
      }
      return sb.ToString();
    }
    #endregion API
  }
}
