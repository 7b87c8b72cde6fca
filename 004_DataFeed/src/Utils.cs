using System;
using System.Runtime.InteropServices;

namespace DataFeed
{
    /// <summary>
    /// Helpers for the objects the platform hands in and the arrays handed back to it.
    /// </summary>
    public static class Utils
    {
        /// <summary>Releases a COM listener (when it is one) and clears the field.</summary>
        public static void ReleaseComRef<T>(ref T obj) where T : class
        {
            if (obj != null && Marshal.IsComObject(obj))
                Marshal.ReleaseComObject(obj);
            obj = null;
        }

        /// <summary>An enum array as the platform reads it: an int array of the values.</summary>
        public static object Convert<T>(T[] values)
        {
            return Array.ConvertAll(values, v => System.Convert.ToInt32(v));
        }
    }

    /// <summary>Kind of a transaction (TransactionBase.Mode).</summary>
    public enum TransactionMode
    {
        Charts,
        StatusLine,
        DOM
    }

    /// <summary>Work state of a transaction (TransactionBase.State).</summary>
    public enum WorkState
    {
        NotWork,
        WorkRequest,
        Working,
        Done,
        CancelWork
    }
}

namespace DataFeed.ToConMon
{
    /// <summary>Connection-monitor symbol of a transaction (TransactionBase.m_ConSmybol, never set).</summary>
    public class CConSmybol
    {
    }
}
