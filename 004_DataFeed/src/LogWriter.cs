using System;

using System.Diagnostics;
using System.IO;

using kwPresident64ProxyInterop;
using SvcGuide;

namespace DataFeed
{
  /// <summary>
  /// Code for MC midas API.
  /// </summary>
  public class LogWriter : ILogWriter
  {
    /// <summary>
    /// Static, so only the first Initialize in the process deletes the old file; later instances
    /// just make their folder and reuse the path.
    /// </summary>
    static bool initialized = false;

    string strPath;

    /// <param name="Category"></param>
    /// <param name="Id"></param>
    public void Initialize(string Category, string Id)
    {
      // Log path
      strPath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
      using Process prcs = Process.GetCurrentProcess();
      string moduleName = prcs.ProcessName + "(k)";
      strPath += String.Format(@"\Local\Temp\Ts Support\Logs\TSSupplier\{0}", Category);
      if (!Directory.Exists(strPath))
        Directory.CreateDirectory(strPath);
      if (initialized)
      {
        strPath += String.Format(@"\{0}[{1}].log", Id, moduleName);
        return;
      }
      strPath += String.Format(@"\{0}[{1}].log", Id, moduleName);
      if (File.Exists(strPath))
        File.Delete(strPath);
      initialized = true;
    }
    /// <summary>
    /// Initialize Overload for writing log file name filter. (use xyy.log)
    /// </summary>
    /// <param name="Category">(string) Product Module </param>
    /// <param name="Id">(string) Product Symbol </param>
    /// <param name="fileName">(string) File Name </param>
    public void Initialize(string Category, string Id, string fileName)
    {
      // Log path
      strPath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
      // Unlike the two-argument overload, this one always deletes any existing file.
      strPath += String.Format(@"\Local\Temp\Ts Support\Logs\{0}", Category);
      if (!Directory.Exists(strPath))
        Directory.CreateDirectory(strPath);
      strPath += String.Format(@"\{0}[{1}].log", Id, fileName);
      if (File.Exists(strPath))
        File.Delete(strPath);
    }
    /// <summary>
    /// 回報狀態的Log
    /// </summary>
    /// <param name="s">回報的log 文字</param>
    public void LogText(string s)
    {
      try
      {
        string date_time = System.DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss] ");
        // Every call opens and closes the file; write errors are swallowed.
        File.AppendAllText(strPath, date_time + s + "\r\n");
      }
      catch (Exception)
      {
      }
    }
  }
}
