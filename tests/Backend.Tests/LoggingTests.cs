/*
 * Checks the file names, folders, headers and line formats of FindDelay, CommodityLog and
 * LogWriter/Log. Each test writes under a Guid-based name and reads back a file named from the
 * process name and today's yyyyMMdd. It then deletes that file. The Log tests swap the static
 * flags and writer and restore them in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using DataFeed;
using SvcGuide;
using Xunit;

/// <summary>Job 19: FindDelay, CommodityLog, LogWriter/Log write their files.</summary>
public class LoggingTests
{
    static readonly string Proc = Process.GetCurrentProcess().ProcessName;
    static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
    static readonly char Sep = Path.DirectorySeparatorChar;

    [Fact]
    public void FindDelayWritesNamedLogInTodaysFolder()
    {
        // The path ends in DataFeedLog_x64/<today>, the folder exists after the call, and APILib
        // reports the same path.
        string dir = FindDelay.SetDataFeedLogPath();
        Assert.EndsWith(Sep + "DataFeedLog_x64" + Sep + Today, dir);
        Assert.True(Directory.Exists(dir));
        Assert.Equal(dir, APILib.setDataFeedLogPath());

        string name = "Announce(" + Guid.NewGuid().ToString("N") + ").log", file = dir + Sep + name;
        var log = new FindDelay(dir);
        log.WriteNow("first", name);
        log.WriteNow("second", name);
        // Two writes close together leave one line on disk; the second is held until a later
        // write.
        Assert.Single(File.ReadAllLines(file));
        Thread.Sleep(600);
        log.WriteNow("third", name);
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3} first$", lines[0]);
        // Every line begins with a 24-character stamp, "yyyy/MM/dd HH:mm:ss.fff " (10 + 1 + 12 +
        // 1), so Substring(24) is the text.
        Assert.Equal(new[] { "second", "third" }, new[] { lines[1].Substring(24), lines[2].Substring(24) });
    }

    [Theory]
    [InlineData(150, true)]
    [InlineData(0, false)]
    public void FindDelayKeepsOnlySlowBlocks(int ms, bool kept)
    {
        string dir = FindDelay.SetDataFeedLogPath(), id = Guid.NewGuid().ToString("N");
        var log = new FindDelay(dir);
        log.WriteNow("now " + id);
        log.BeginWrite("unfinished " + id);
        log.BeginWrite("begin " + id);
        Thread.Sleep(ms);
        log.EndWrite("end " + id);
        // The file sits beside the day folder, as that folder's path plus ".log".
        string text = File.ReadAllText(dir + ".log");
        Assert.Contains("now " + id, text);
        Assert.Contains("unfinished " + id, text);
        // The begin/end pair is kept after a 150 ms gap and dropped after none; plain and
        // unfinished lines always stay.
        Assert.Equal(kept, text.Contains("begin " + id) && text.Contains("end " + id));
    }

    [Fact]
    public void DefaultDateRecordsGoToTodaysErrLog()
    {
        string sym = "T" + Guid.NewGuid().ToString("N");
        var log = new FindDelay(FindDelay.SetDataFeedLogPath());
        // A record dated today goes to the tick .log; a 20000101 record starting "0001/01/01" goes
        // to today's -err.log.
        log.Write(sym, Today, "a");
        log.Write(sym, "20000101", "0001/01/01 b");
        CommodityLog.Write(sym, "20000101", "0001/01/01 c");
        string tick = FindDelay.SetDataFeedLogPath() + Sep + sym + "-Tick-DataFeed(" + Proc + ")-" + Today;
        string cTick = Path.Combine(Environment.CurrentDirectory, "C:", Today, sym + "-Tick-DataFeed(" + Proc + ")-" + Today);
        Assert.Equal("a", File.ReadAllLines(tick + ".log")[1]);
        Assert.Equal("0001/01/01 b", File.ReadAllLines(tick + "-err.log")[1]);
        Assert.Equal("0001/01/01 c", File.ReadAllLines(cTick + "-err.log")[1]);
        foreach (string f in new[] { tick + ".log", tick + "-err.log", cTick + "-err.log" })
            File.Delete(f);
    }

    [Fact]
    public void TickRecordsOfAnotherDayGoToThatDaysFolder()
    {
        // A record of another date goes to that date's folder beside today's.
        string sym = "T" + Guid.NewGuid().ToString("N"), dir = Path.Combine(Path.GetDirectoryName(FindDelay.SetDataFeedLogPath()), "20000102");
        string file = dir + Sep + sym + "-Tick-DataFeed(" + Proc + ")-20000102.log";
        new FindDelay(FindDelay.SetDataFeedLogPath()).Write(sym, "20000102", "a");
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        Directory.Delete(dir);
        Assert.Equal("a", lines[1]);
    }

    /// <summary>CommodityLog's root "C:" is no drive on Linux: its dated folders are made under the working directory.</summary>
    [Theory]
    [InlineData("Write", "Tick")]
    [InlineData("WriteBasic", "Basic")]
    [InlineData("WriteDepth", "Depth")]
    [InlineData("WritePipe2C", "Tick")]
    [InlineData("WriteStatusLine", "StatusLine")]
    [InlineData("WriteUnnormalTick", "UnnormalTick")]
    [InlineData("WriteUnnormalBar", "UnnormalBar")]
    public void CommodityLogWritesTodaysKindFileWithOneHeader(string method, string kind)
    {
        string sym = "T" + Guid.NewGuid().ToString("N");
        string file = Path.Combine(Environment.CurrentDirectory, "C:", Today, sym + "-" + kind + "-DataFeed(" + Proc + ")-" + Today + ".log");
        var write = typeof(CommodityLog).GetMethod(method);
        write.Invoke(null, new object[] { sym, "20000101", "a" });
        write.Invoke(null, new object[] { sym, "20000101", "b" });
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        // The header is written once, on the first write, and starts with a quote.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("\"", lines[0]);
        Assert.Equal(new[] { "a", "b" }, new[] { lines[1], lines[2] });
    }

    [Fact]
    public void LogWritesFlaggedTextThroughLogWriter()
    {
        string id = "T" + Guid.NewGuid().ToString("N");
        // Under the parent of ApplicationData, in Local/Temp/Ts Support/Logs/TSSupplier, named
        // id[process(k)].log.
        string file = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName,
            "Local", "Temp", "Ts Support", "Logs", "TSSupplier", id + "[" + Proc + "(k)].log");
        var w = new LogWriter();
        w.Initialize("", id);
        var old = (Log.ODSFlag, Log.MCFlag, Log.MC_writer);
        Log.ODSFlag = LogFlag.NOTHING;
        Log.MCFlag = LogFlag.PublicWork;
        Log.MC_writer = w;
        try
        {
            Log.Write("kept");
            Log.Write(LogFlag.Tick, "dropped");
            // With MCFlag set to PublicWork, an untagged line is written, a Tick line is dropped
            // and a function line reads "Func => text".
            Log.Write(LogFlag.PublicWork, "Func", "text");
            // As after TelveTo.Advise: from here a thread takes the lines off the queue (it runs on, so the queue stays).
            if (Log.LogQueue == null)
                Log.LogQueue = new CycleQueue(4096);
            Log.Write("queued");
            // Polls up to 100 times at 20 ms, about 2 s, for the queue's thread to write the line.
            for (int i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains("queued")); i++)
                Thread.Sleep(20);
            // It must not keep the process alive when the program ends.
            Assert.True(((Thread)typeof(Log).GetField("LogThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).IsBackground);
        }
        finally
        {
            (Log.ODSFlag, Log.MCFlag, Log.MC_writer) = old;
        }
        string[] lines = File.ReadAllLines(file);
        File.Delete(file);
        Assert.Equal(3, lines.Length);
        Assert.Matches(@"^\[\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\] kept$", lines[0]);
        Assert.EndsWith("] Func => text", lines[1]);
        Assert.EndsWith("] queued", lines[2]);
    }

    [Fact]
    public void LogWriterMakesTheFolderOfEachCategory()
    {
        string id = "T" + Guid.NewGuid().ToString("N");
        string logs = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName,
            "Local", "Temp", "Ts Support", "Logs");
        // Initialize with a category writes to Logs/TSSupplier/<category>; with a third argument
        // it writes to Logs/<category>/<id>[<name>].log.
        new LogWriter().Initialize("", id);                             // a writer before: the next ones are not the first
        var other = new LogWriter();
        other.Initialize(id, id);
        other.LogText("two");
        var named = new LogWriter();
        named.Initialize(id, id, "f");
        named.LogText("three");
        string two = Path.Combine(logs, "TSSupplier", id), three = Path.Combine(logs, id);
        string[] lines = { File.ReadAllText(Path.Combine(two, id + "[" + Proc + "(k)].log")), File.ReadAllText(Path.Combine(three, id + "[f].log")) };
        Directory.Delete(two, true);
        Directory.Delete(three, true);
        // Lines end in "\r\n" whatever the platform.
        Assert.EndsWith("] two\r\n", lines[0]);
        Assert.EndsWith("] three\r\n", lines[1]);
    }

    [Theory]
    [InlineData(0x60, LogFlag.PublicWork | LogFlag.Tick)]
    [InlineData(-1, LogFlag.ALL)]
    public void Int2FlagKeepsFlagsWhoseBitsAreAllSet(int mask, LogFlag flag)
    {
        // A flag is included only when all of its bits are in the mask: 0x60 gives PublicWork |
        // Tick, and -1 gives ALL.
        Assert.Equal(flag, Log.Int2Flag(mask));
    }
}
