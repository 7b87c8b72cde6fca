/*
 * Exposes a native library, libMDCApi32.dll or libMDCApi64.dll, to C# as static methods. Each
 * export is declared twice, once per DLL with the same EntryPoint, and each public wrapper checks
 * the process pointer size before forwarding to the matching declaration. IsVersionEqual and
 * IsCompatibility compare the DLL's file version and reported version number with this assembly;
 * Manager.Initial runs them before mdca_initial. Data going into the library is marshalled here: a
 * listener struct of callback delegates for connection creation, and a request structure copied
 * into temporary unmanaged memory for history requests. Helpers also turn NUL-padded byte buffers
 * and yyyymmdd integers into .NET values.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace MdcCSApi
{
    /// <summary>
    /// Holds only static members and nested marshalling types; every call into the native library
    /// in this document passes through it.
    /// </summary>
    internal class ApiEntry
    {
        /// <summary>
        /// Mask that keeps bits 16-31 of the native version value; IsCompatibility compares the
        /// masked value against Mdca_CurrVer.
        /// </summary>
        public static long Mdca_Compatibility = 0xFFFF0000;
        /// <summary>
        /// 65536 is 0x10000, so a compatible library must report 1 in bits 16-31, with any value in
        /// bits 0-15: 0x10005 passes, 0x20000 does not.
        /// </summary>
        public static long Mdca_CurrVer = 65536;

        #region Win:Native code 

        /// <summary>
        /// P/Invoke binds a declaration on its first call, so only the DLL matching the process
        /// bitness gets loaded and the other one need not be present.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_version", CharSet = CharSet.Ansi)] private static extern long mdca_version_32();
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_version", CharSet = CharSet.Ansi)] private static extern long mdca_version_64();

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_initial", CharSet = CharSet.Ansi)] private static extern bool mdca_initial_32();
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_initial", CharSet = CharSet.Ansi)] private static extern bool mdca_initial_64();

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_terminal", CharSet = CharSet.Ansi)] private static extern bool mdca_terminal_32();
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_terminal", CharSet = CharSet.Ansi)] private static extern bool mdca_terminal_64();

        /// <summary>
        /// Takes the address of an unmanaged copy of mdca_listener plus two flags, and returns an
        /// integer handle that Manager.CreateConnection treats as failure when it is 0.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_connection_create", CharSet = CharSet.Ansi)] private static extern int mdca_connection_create_32(IntPtr listener, bool auto_reconnect, bool keep_subscribe);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_connection_create", CharSet = CharSet.Ansi)] private static extern int mdca_connection_create_64(IntPtr listener, bool auto_reconnect, bool keep_subscribe);

        /// <summary>
        /// CharSet.Ansi sends each string as a NUL-terminated byte string in the system ANSI code
        /// page, so characters outside that code page may be replaced on the way in.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_connection_start", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_start_32(int handle, string domain, string id, string password, string svcid, string ver);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_connection_start", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_start_64(int handle, string domain, string id, string password, string svcid, string ver);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_connection_close", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_close_32(int handle);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_connection_close", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_close_64(int handle);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_connection_autoreconnect", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_autoreconnect_32(int handle, bool auto_reconnect);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_connection_autoreconnect", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_autoreconnect_64(int handle, bool auto_reconnect);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_connection_reconnect", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_reconnect_32(int handle);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_connection_reconnect", CharSet = CharSet.Ansi)] private static extern Result mdca_connection_reconnect_64(int handle);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_do_error_close", CharSet = CharSet.Ansi)] private static extern Result mdca_do_error_close_32(int handle);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_do_error_close", CharSet = CharSet.Ansi)] private static extern Result mdca_do_error_close_64(int handle);

        /// <summary>
        /// Returning IntPtr keeps the marshaller from freeing the native buffer, as it would for a
        /// string return type; the wrapper copies the text instead.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_get_last_errmsg")] private static extern IntPtr mdca_get_last_errmsg_32(int handle);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_get_last_errmsg")] private static extern IntPtr mdca_get_last_errmsg_64(int handle);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_get_sub_count")] private static extern IntPtr mdca_get_sub_count_32(int handle);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_get_sub_count")] private static extern IntPtr mdca_get_sub_count_64(int handle);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_continuous_code_get", CharSet = CharSet.Ansi)] private static extern IntPtr mdca_continuous_code_get_32(int handle, string exchange, string commodity);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_continuous_code_get", CharSet = CharSet.Ansi)] private static extern IntPtr mdca_continuous_code_get_64(int handle, string exchange, string commodity);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_iplist_request", CharSet = CharSet.Ansi)] private static extern IntPtr mdca_iplist_request_32(int handle);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_iplist_request", CharSet = CharSet.Ansi)] private static extern IntPtr mdca_iplist_request_64(int handle);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_quotation_subscribe", CharSet = CharSet.Ansi)] private static extern Result mdca_quotation_subscribe_32(int handle, string exchange, string commodity_list, QuotationType type_flag);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_quotation_subscribe", CharSet = CharSet.Ansi)] private static extern Result mdca_quotation_subscribe_64(int handle, string exchange, string commodity_list, QuotationType type_flag);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_quotation_unsubscribe", CharSet = CharSet.Ansi)] private static extern Result mdca_quotation_unsubscribe_32(int handle, string exchange, string commodity_list, QuotationType type_flag);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_quotation_unsubscribe", CharSet = CharSet.Ansi)] private static extern Result mdca_quotation_unsubscribe_64(int handle, string exchange, string commodity_list, QuotationType type_flag);

        /// <summary>
        /// request_argument is the address of the unmanaged copy of Mdcs_RequestArgument that the
        /// mdca_history_request wrapper builds.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_history_request", CharSet = CharSet.Ansi)] private static extern Result mdca_history_request_32(int handle, IntPtr request_argument);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_history_request", CharSet = CharSet.Ansi)] private static extern Result mdca_history_request_64(int handle, IntPtr request_argument);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_history_unsubscribe", CharSet = CharSet.Ansi)] private static extern Result mdca_history_unsubscribe_32(int handle, uint RequestId);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_history_unsubscribe", CharSet = CharSet.Ansi)] private static extern Result mdca_history_unsubscribe_64(int handle, uint RequestId);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_quotation_request", CharSet = CharSet.Ansi)] private static extern Result mdca_quotation_request_32(int handle, uint RequestId, string exchange, string commodity_list);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_quotation_request", CharSet = CharSet.Ansi)] private static extern Result mdca_quotation_request_64(int handle, uint RequestId, string exchange, string commodity_list);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_commodity_request", CharSet = CharSet.Ansi)] private static extern Result mdca_commodity_request_32(int handle, uint RequestId, string exchange, string commodity_root, string commodity);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_commodity_request", CharSet = CharSet.Ansi)] private static extern Result mdca_commodity_request_64(int handle, uint RequestId, string exchange, string commodity_root, string commodity);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_continuous_request", CharSet = CharSet.Ansi)] private static extern Result mdca_continuous_request_32(int handle, uint RequestId, string exchange, string commodity);
        /// <summary>
        /// The managed name is spelled differently from the 32-bit one, but binding goes by
        /// EntryPoint, so both reach the same export.
        /// </summary>
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_continuous_request", CharSet = CharSet.Ansi)] private static extern Result mdca_contunuous_request_64(int handle, uint RequestId, string exchange, string commodity);

        /// <summary>
        /// io_buffer is a buffer the caller supplies, and out_size is passed by reference, so the
        /// native call both receives a size and can write one back.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_price_string", CharSet = CharSet.Ansi)] private static extern Result mdca_price_string_32(int pricescale_count, IntPtr pricescale_items, double price, IntPtr io_buffer, ref int out_size);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_price_string", CharSet = CharSet.Ansi)] private static extern Result mdca_price_string_64(int pricescale_count, IntPtr pricescale_items, double price, IntPtr io_buffer, ref int out_size);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_string_price", CharSet = CharSet.Ansi)] private static extern Result mdca_string_price_32(int pricescale_count, IntPtr pricescale_items, string in_price, ref double out_price);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_string_price", CharSet = CharSet.Ansi)] private static extern Result mdca_string_price_64(int pricescale_count, IntPtr pricescale_items, string in_price, ref double out_price);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_pricescale_offset", CharSet = CharSet.Ansi)] private static extern Result mdca_pricescale_offset_32(int pricescale_count, IntPtr pricescale_items, ref double io_price, int tick_offset);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_pricescale_offset", CharSet = CharSet.Ansi)] private static extern Result mdca_pricescale_offset_64(int pricescale_count, IntPtr pricescale_items, ref double io_price, int tick_offset);

        /// <summary>
        /// The ref int and ref IntPtr outputs let the native side hand back a count and a raw
        /// pointer; mdca_pricescale_strings has the same shape.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_pricescale_values", CharSet = CharSet.Ansi)] private static extern Result mdca_pricescale_values_32(double lower_limit_price, double upper_limit_price, int pricescale_count, IntPtr pricescale_items, ref int out_count, ref IntPtr out_point);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_pricescale_values", CharSet = CharSet.Ansi)] private static extern Result mdca_pricescale_values_64(double lower_limit_price, double upper_limit_price, int pricescale_count, IntPtr pricescale_items, ref int out_count, ref IntPtr out_point);

        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_pricescale_strings", CharSet = CharSet.Ansi)] private static extern Result mdca_pricescale_strings_32(double lower_limit_price, double upper_limit_price, int pricescale_count, IntPtr pricescale_items, ref int out_count, ref IntPtr out_strings);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_pricescale_strings", CharSet = CharSet.Ansi)] private static extern Result mdca_pricescale_strings_64(double lower_limit_price, double upper_limit_price, int pricescale_count, IntPtr pricescale_items, ref int out_count, ref IntPtr out_strings);

        /// <summary>
        /// Sends a pointer to the native library's own release routine.
        /// </summary>
        [DllImport("libMDCApi32.dll", EntryPoint = "mdca_free", CharSet = CharSet.Ansi)] private static extern void mdca_free_32(IntPtr point);
        [DllImport("libMDCApi64.dll", EntryPoint = "mdca_free", CharSet = CharSet.Ansi)] private static extern void mdca_free_64(IntPtr point);

        #endregion

        #region Static

        /// <summary>
        /// True when pointers are 8 bytes, meaning the process is 64-bit whatever the operating
        /// system is. Every wrapper calls this to choose between the 64-bit and 32-bit
        /// declarations.
        /// </summary>
        public static bool IsWin64()
        {
            if (IntPtr.Size == 8)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Asks the loaded library for its version and accepts it only when bits 16-31 equal 1 and
        /// the value is at least 65536.
        /// </summary>
        public static bool IsCompatibility()
        {
            long ulongVal = mdca_version();
            // Example: 0x10003 & 0xFFFF0000 = 0x10000, and 0x10003 >= 0x10000, so the result is
            // true; 0x20001 masks to 0x20000 and fails. The mask does not cover the sign bit, so
            // the second test is what rejects a negative value whose bits 16-31 still match.
            if (((ulongVal & Mdca_Compatibility) == Mdca_CurrVer) && ulongVal >= Mdca_CurrVer)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only when the DLL beside this assembly has a FileVersion string identical
        /// to this assembly's version. Any exception is swallowed and gives false, for example the
        /// FileNotFoundException that GetVersionInfo throws when the DLL is missing.
        /// </summary>
        public static bool IsVersionEqual()
        {
            try
            {
                // Holds the directory of the executing assembly; the DLL file name is then
                // appended with a backslash separator, which gives a Windows-style path.
                string assemblyFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string apiPath = null;
                if (IsWin64())
                {
                    apiPath = assemblyFilename + "\\libMDCApi64.dll";
                }
                else
                {
                    apiPath = assemblyFilename + "\\libMDCApi32.dll";
                }
                // FileVersion comes from the DLL's version resource and can be null when there is
                // none, in which case the comparison below is simply false.
                string apiVer = FileVersionInfo.GetVersionInfo(apiPath).FileVersion;
                // An assembly version always has four parts, and the comparison is on plain
                // strings, so the DLL's FileVersion must use exactly the same dotted form; the
                // same numbers with other separators or padding do not match.
                string csApiVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                if (apiVer == csApiVer)
                {
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }
        /// <summary>
        /// Cuts a byte buffer at its first NUL byte: {0x41, 0x42, 0x00, 0x43} becomes a new
        /// two-byte array {0x41, 0x42}, and a leading NUL gives an empty array. When there is no
        /// NUL the same array instance is returned, not a copy. A null argument throws at
        /// arr.Length.
        /// </summary>
        public static byte[] FixNull(byte[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == '\0')
                {
                    byte[] slice = new byte[i];
                    // When the NUL is at index 0 there is nothing to copy, and slice stays the
                    // empty array.
                    if (i > 0)
                    {
                        Array.Copy(arr, slice, i);
                    }
                    return slice;
                }
            }
            return arr;
        }
        public static DateTime YYYYMMDDtoDate(int yyyymmdd)
        {
            // 0 means no date. It maps to DateTime.MinValue because the DateTime constructor would
            // reject year 0.
            if (yyyymmdd == 0)
            {
                return DateTime.MinValue;
            }
            // The date is decimal digits: dividing by 10000 gives the year, (value / 100) % 100
            // gives the month, and value % 100 gives the day.
            int y = yyyymmdd / 10000;
            int m = (yyyymmdd / 100) % 100;
            int d = yyyymmdd % 100;
            // Nothing is checked first. A month outside 1-12, a day past the month's end or a year
            // below 1 (including any negative input) makes the constructor throw
            // ArgumentOutOfRangeException.
            return new DateTime(y, m, d);
        }
        /// <summary>
        /// Same conversion, except 0 becomes null instead of DateTime.MinValue, so callers can tell
        /// a missing date from a real one.
        /// </summary>
        public static DateTime? YYYYMMDDtoDateNull(int yyyymmdd)
        {
            if (yyyymmdd == 0)
            {
                return null;
            }
            return YYYYMMDDtoDate(yyyymmdd);
        }
        /// <summary>
        /// This wrapper and those after it share one shape: test IsWin64, pass the arguments
        /// unchanged to the matching declaration, and return its result.
        /// </summary>
        public static long mdca_version()
        {
            if (IsWin64())
            {
                return mdca_version_64();
            }
            return mdca_version_32();
        }
        /// <summary>
        /// The returned success flag is what Manager.Initial stores in IsInitial.
        /// </summary>
        public static bool mdca_initial()
        {
            if (IsWin64())
            {
                return mdca_initial_64();
            }
            return mdca_initial_32();
        }
        /// <summary>
        /// Manager's finalizer calls this.
        /// </summary>
        public static bool mdca_terminal()
        {
            if (IsWin64())
            {
                return mdca_terminal_64();
            }
            return mdca_terminal_32();
        }
        /// <summary>
        /// Copies the listener's delegates into unmanaged memory as function pointers and passes
        /// that block's address. The returned handle is the first argument to the connection and
        /// request wrappers below.
        /// </summary>
        public static int mdca_connection_create(ApiEntry.mdca_listener listener, bool auto_reconnect, bool keep_subscribe)
        {
            // Marshal.SizeOf uses the marshalled layout: eight pointer-sized fields give 32 bytes
            // in a 32-bit process and 64 bytes in a 64-bit one.
            IntPtr pStruct = Marshal.AllocHGlobal(Marshal.SizeOf(listener));
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure to clean up.
            Marshal.StructureToPtr(listener, pStruct, false);
            if (IsWin64())
            {
                return mdca_connection_create_64(pStruct, auto_reconnect, keep_subscribe);
            }
            return mdca_connection_create_32(pStruct, auto_reconnect, keep_subscribe);
        }
        /// <summary>
        /// handle must be one returned by mdca_connection_create; all five strings are sent as
        /// ANSI.
        /// </summary>
        public static Result mdca_connection_start(int handle, string domain, string id, string password, string svcid, string ver)
        {
            if (IsWin64())
            {
                return mdca_connection_start_64(handle, domain, id, password, svcid, ver);
            }
            return mdca_connection_start_32(handle, domain, id, password, svcid, ver);
        }
        public static Result mdca_connection_close(int handle)
        {
            if (IsWin64())
            {
                return mdca_connection_close_64(handle);
            }
            return mdca_connection_close_32(handle);
        }
        public static Result mdca_connection_autoreconnect(int handle, bool autoreconnect)
        {
            if (IsWin64())
            {
                return mdca_connection_autoreconnect_64(handle, autoreconnect);
            }
            return mdca_connection_autoreconnect_32(handle, autoreconnect);
        }
        public static Result mdca_connection_reconnect(int handle)
        {
            if (IsWin64())
            {
                return mdca_connection_reconnect_64(handle);
            }
            return mdca_connection_reconnect_32(handle);
        }
        public static Result mdca_do_error_close(int handle)
        {
            if (IsWin64())
            {
                return mdca_do_error_close_64(handle);
            }
            return mdca_do_error_close_32(handle);
        }
        /// <summary>
        /// A null pointer from the library becomes an empty string. Otherwise the ANSI text up to
        /// its NUL is copied into a new managed string.
        /// </summary>
        public static string mdca_get_last_errmsg(int handle)
        {
            IntPtr hResult = IntPtr.Zero;
            if (IsWin64())
            {
                hResult = mdca_get_last_errmsg_64(handle);
            }
            else
            {
                hResult = mdca_get_last_errmsg_32(handle);
            }
            if (hResult == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(hResult);
        }
        /// <summary>
        /// Follows the same pattern as mdca_get_last_errmsg: the native result comes back as text,
        /// and a null pointer becomes an empty string.
        /// </summary>
        public static string mdca_get_sub_count(int handle)
        {
            IntPtr hResult = IntPtr.Zero;
            if (IsWin64())
            {
                hResult = mdca_get_sub_count_64(handle);
            }
            else
            {
                hResult = mdca_get_sub_count_32(handle);
            }
            if (hResult == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(hResult);
        }
        /// <summary>
        /// There is no null check here, and Marshal.PtrToStringAnsi returns null for a null
        /// pointer, so callers can get null rather than an empty string.
        /// </summary>
        public static string mdca_contiuous_code_get(int handle, string exchange, string commodity)
        {
            IntPtr hResult;
            // The extra NUL is added on top of the marshaller's own terminator, so the native side
            // sees the text end at the first of the two.
            string commod = commodity + "\0";
            if (IsWin64())
            {
                hResult = mdca_continuous_code_get_64(handle, exchange, commod);
            }
            else
            {
                hResult = mdca_continuous_code_get_32(handle, exchange, commod);
            }
            return Marshal.PtrToStringAnsi(hResult);
        }
        /// <summary>
        /// As in mdca_contiuous_code_get, a null native pointer comes back as null, not as an empty
        /// string.
        /// </summary>
        public static string mdca_iplist_request(int handle)
        {
            IntPtr hResult;
            if (IsWin64())
            {
                hResult = mdca_iplist_request_64(handle);
            }
            else
            {
                hResult = mdca_iplist_request_32(handle);
            }
            return Marshal.PtrToStringAnsi(hResult);
        }
        public static Result mdca_quotation_subscribe(int handle, string exchange, string commodity_list, QuotationType type_flag)
        {
            if (IsWin64())
            {
                return mdca_quotation_subscribe_64(handle, exchange, commodity_list, type_flag);
            }
            return mdca_quotation_subscribe_32(handle, exchange, commodity_list, type_flag);
        }
        public static Result mdca_quotation_unsubscribe(int handle, string exchange, string commodity_list, QuotationType type_flag)
        {
            if (IsWin64())
            {
                return mdca_quotation_unsubscribe_64(handle, exchange, commodity_list, type_flag);
            }
            return mdca_quotation_unsubscribe_32(handle, exchange, commodity_list, type_flag);
        }

        /// <summary>
        /// Copies argument into a temporary unmanaged block, passes the block's address, then frees
        /// it, so the native side can use that pointer only while the call runs.
        /// </summary>
        public static Result mdca_history_request(int handle, Mdcs_RequestArgument argument)
        {
            // The block size is the marshalled size of the Mdcs_RequestArgument value, which can
            // differ from its managed size.
            IntPtr pStruct = Marshal.AllocHGlobal(Marshal.SizeOf(argument));
            Marshal.StructureToPtr(argument, pStruct, false);
            Result rs;
            if (IsWin64())
            {
                rs = mdca_history_request_64(handle, pStruct);
            }
            else
            {
                rs = mdca_history_request_32(handle, pStruct);
            }
            // The block is freed only after the native call has returned, because that call reads
            // the request through pStruct.
            Marshal.FreeHGlobal(pStruct);
            return rs;
        }
        public static Result mdca_history_unsubscribe(int handle, uint RequestId)
        {
            if (IsWin64())
            {
                return mdca_history_unsubscribe_64(handle, RequestId);
            }
            return mdca_history_unsubscribe_32(handle, RequestId);
        }
        /// <summary>
        /// RequestId has the same uint type as the rid parameter of the quotation, commodity and
        /// continuous response callbacks.
        /// </summary>
        public static Result mdca_quotation_request(int handle, uint RequestId, string exchange, string commodity_list)
        {
            if (IsWin64())
            {
                return mdca_quotation_request_64(handle, RequestId, exchange, commodity_list);
            }
            return mdca_quotation_request_32(handle, RequestId, exchange, commodity_list);
        }
        public static Result mdca_commodity_request(int handle, uint RequestId, string exchange, string commodity_root, string commodity)
        {
            if (IsWin64())
            {
                return mdca_commodity_request_64(handle, RequestId, exchange, commodity_root, commodity);
            }
            return mdca_commodity_request_32(handle, RequestId, exchange, commodity_root, commodity);
        }
        /// <summary>
        /// In a 64-bit process this goes to the declaration spelled mdca_contunuous_request_64,
        /// which binds to the same mdca_continuous_request export.
        /// </summary>
        public static Result mdca_continuous_request(int handle, uint RequesrId, string exchange, string commodity)
        {
            if (IsWin64())
            {
                return mdca_contunuous_request_64(handle, RequesrId, exchange, commodity);
            }
            return mdca_continuous_request_32(handle, RequesrId, exchange, commodity);
        }
        /// <summary>
        /// in_price is sent as ANSI text, and the numeric result comes back through out_price.
        /// Because out_price is ref, its incoming value is also passed in.
        /// </summary>
        public static Result mdca_string_price(int pricescale_count, IntPtr pricescale_items, string in_price, ref double out_price)
        {
            if (IsWin64())
            {
                return mdca_string_price_64(pricescale_count, pricescale_items, in_price, ref out_price);
            }
            return mdca_string_price_32(pricescale_count, pricescale_items, in_price, ref out_price);
        }
        /// <summary>
        /// The caller allocates io_buffer. out_size is ref, so its incoming value reaches the
        /// native call, and the value written back is visible to the caller afterwards.
        /// </summary>
        public static Result mdca_price_string(int pricescale_count, IntPtr pricescale_items, double price, IntPtr io_buffer, ref int out_size)
        {
            if (IsWin64())
            {
                return mdca_price_string_64(pricescale_count, pricescale_items, price, io_buffer, ref out_size);
            }
            return mdca_price_string_32(pricescale_count, pricescale_items, price, io_buffer, ref out_size);
        }
        /// <summary>
        /// io_price is both input and output: the native call receives the price and may overwrite
        /// it. tick_offset is a signed int, so it can also be negative.
        /// </summary>
        public static Result mdca_pricescale_offset(int pricescale_count, IntPtr pricescale_items, ref double io_price, int tick_offset)
        {
            if (IsWin64())
            {
                return mdca_pricescale_offset_64(pricescale_count, pricescale_items, ref io_price, tick_offset);
            }
            return mdca_pricescale_offset_32(pricescale_count, pricescale_items, ref io_price, tick_offset);
        }
        /// <summary>
        /// On return, out_count and out_point hold whatever the native call wrote; out_point is a
        /// raw native pointer, and reading it is left to the caller.
        /// </summary>
        public static Result mdca_pricescale_values(
            double lower_limit_price,
            double upper_limit_price,
            int pricescale_count,
            IntPtr pricescale_items,
            ref int out_count,
            ref IntPtr out_point)
        {
            if (IsWin64())
            {
                return mdca_pricescale_values_64(
                lower_limit_price,
                upper_limit_price,
                pricescale_count,
                pricescale_items,
                ref out_count,
                ref out_point);
            }
            return mdca_pricescale_values_32(
                lower_limit_price,
                upper_limit_price,
                pricescale_count,
                pricescale_items,
                ref out_count,
                ref out_point);
        }
        /// <summary>
        /// Same contract as mdca_pricescale_values, except the pointer written back is out_strings;
        /// turning it into managed strings is left to the caller.
        /// </summary>
        public static Result mdca_pricescale_strings(
            double lower_limit_price,
            double upper_limit_price,
            int pricescale_count,
            IntPtr pricescale_items,
            ref int out_count,
            ref IntPtr out_strings)
        {
            if (IsWin64())
            {
                return mdca_pricescale_strings_64(
                    lower_limit_price,
                    upper_limit_price,
                    pricescale_count,
                    pricescale_items,
                    ref out_count,
                    ref out_strings);
            }
            return mdca_pricescale_strings_32(
                lower_limit_price,
                upper_limit_price,
                pricescale_count,
                pricescale_items,
                ref out_count,
                ref out_strings);
        }
        public static void mdca_free(IntPtr point)
        {
            if (IsWin64())
            {
                mdca_free_64(point);
                // This return keeps a 64-bit process from also calling the 32-bit export, which
                // would load the other DLL.
                return;
            }
            mdca_free_32(point);
        }
        #endregion

        #region C# 對應的 C struct

        /// <summary>
        /// Sequential layout keeps the declared field order, and every field is a delegate
        /// marshalled as a function pointer. Because all fields are pointer-sized, Pack = 4 gives
        /// offsets 0, 4, 8, ... in a 32-bit process and 0, 8, 16, ... in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
        public struct mdca_listener
        {
            /// <summary>
            /// A field left null is marshalled as a null function pointer.
            /// </summary>
            public ApiEntry.mdcal_connection_state connection_state;
            public ApiEntry.mdcal_quotation_change quotation_change;
            public ApiEntry.mdcal_history_response history_response;
            public ApiEntry.mdcal_quotation_response quotation_response;
            public ApiEntry.mdcal_commodity_response commodity_response;
            public ApiEntry.mdcal_continuous_response continuous_response;
            public ApiEntry.mdcal_announce_login announce_login;
            public ApiEntry.mdcal_announce_common announce_common;
        }
        /// <summary>
        /// Winapi selects the platform's default convention, stdcall on 32-bit Windows, and it must
        /// agree with how the library calls back. The description string is converted from ANSI,
        /// the default CharSet for these delegates.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_connection_state(int handle, ConnectionState state, string description);
        /// <summary>
        /// cpQuotation is a raw native pointer; the handler has to read it into managed data
        /// itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_quotation_change(int handle, IntPtr cpQuotation, QuotationState state);
        /// <summary>
        /// argument and response both arrive as raw pointers; neither is marshalled by this
        /// declaration.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_history_response(int handle, IntPtr argument, IntPtr response);
        /// <summary>
        /// The three response callbacks share one shape: handle, a uint rid, and a raw response
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_quotation_response(int handle, uint rid, IntPtr response);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_commodity_response(int handle, uint rid, IntPtr response);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_continuous_response(int handle, uint rid, IntPtr response);
        /// <summary>
        /// Carries two count/pointer pairs, login_count with annLogins and comm_count with
        /// annComms, both passed as raw pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_announce_login(int handle,
                       int login_count,
                       IntPtr annLogins,
                       int comm_count,
                       IntPtr annComms);
        /// <summary>
        /// A single count/pointer pair, in the same form as the second pair of
        /// mdcal_announce_login.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void mdcal_announce_common(int handle, int count, IntPtr annComms);


        #endregion
    }
}
