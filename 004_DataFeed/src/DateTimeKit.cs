using System;

namespace DataFeed
{
  public class DateTimeKit
  {
    /// <summary>
    /// DataFeed DateTime -> JD
    /// </summary>
    /// <param name="adSource">ADate</param>
    /// <param name="jd">Julian Date (* 時間 與 cba 時間 會差一天 *)</param>
    /// <param name="jt">Julian Time</param>
    public static void DT2JD(DateTime adSource, out int jd, out int jt)
    {
      // OLE date numbering starts from 1899-12-30, so day numbers count from there; the cast drops
      // the time part.
      jd = (int)adSource.ToOADate();
      jt = (int)adSource.TimeOfDay.TotalSeconds;
    }
    /// <summary>
    /// JD -> DataFeed DateTime
    /// </summary>
    /// <param name="_Date"></param>
    /// <param name="_Time"></param>
    /// <returns></returns>
    public static DateTime JD2DT(int _Date, int _Time)
    {
      // Time is seconds since midnight, e.g. 43200 adds 0.5 day, noon.
      return DateTime.FromOADate(_Date + (_Time / 86400.0));
    }

    public static string toYMDHmSs(DateTime dt)
    {
      return dt.ToString("yyyy/MM/dd HH:mm:ss.fff");
    }

    /// <summary>
    /// To check Date is match or not
    /// </summary>
    public static int ToYYYYMMDD(DateTime dt)
    {
      return (dt.Year * 10000) + (dt.Month * 100) + dt.Day;
    }
    public static int ToHHMMSSfff(DateTime dt)
    {
      // Hours use eight digits, so 23:59:59.999 gives 235959999, still inside int range.
      return (dt.Hour * 10000000) + (dt.Minute * 100000) + (dt.Second * 1000) + dt.Millisecond;
    }

    public static int ToWeekMinute(DateTime dateTime)
    {
      try
      {
        // Weeks start at Sunday midnight, so Monday 01:00 gives 1440 + 60 = 1500 minutes.
        var d = dateTime.Date - TimeSpan.FromDays((int)dateTime.DayOfWeek);
        var ts = dateTime - d;

        return (int)ts.TotalMinutes;
      }
      catch (Exception ex)
      {
        throw new ArgumentException(ex.ToString());
      }
    }

    public static DateTime AdjustWeekMinute(DateTime dateTime, int newWeekMinute)
    {
      var d = dateTime.Date - TimeSpan.FromDays((int)dateTime.DayOfWeek);
      // Values beyond a week, e.g. 10080 minutes or more, land in a later week.
      var ts = new TimeSpan(0, newWeekMinute, 0);
      return d + ts;
    }
  }
}
