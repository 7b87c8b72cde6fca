/*
 * Acts as the global gate into the native library. Initial checks the DLL's version and
 * compatibility, then starts the library, and the Connections map links each native handle to its
 * MdcSession under a lock.
 */
using System;
using System.Collections.Generic;

namespace MdcCSApi
{
    internal class Manager
    {
        public bool IsInitial;
        public Dictionary<int, MdcSession> Connections = new Dictionary<int, MdcSession>();
        public Manager()
        {
        }
        ~Manager()
        {
            ApiEntry.mdca_terminal();
        }
        /// <summary>
        /// The version checks throw NotSupportedException before mdca_initial runs. A false result
        /// leaves IsInitial false, so a later call tries again.
        /// </summary>
        public void Initial()
        {
            if (IsInitial)
            {
                return;
            }
            if (!ApiEntry.IsVersionEqual())
            {
                throw new NotSupportedException("此版本 MdcCSApi 與 libMDCApi##.dll 版本需一致");
            }
            if (!ApiEntry.IsCompatibility())
            {
                throw new NotSupportedException("此版本 MdcCSApi 與 libMDCApi##.dll 不相容");
            }
            IsInitial = ApiEntry.mdca_initial();
        }
        public bool CreateConnection(MdcSession conn, bool auto_reconnect, bool keep_subscribe)
        {
            int handle = ApiEntry.mdca_connection_create(conn.listener, auto_reconnect, keep_subscribe);
            if (handle == 0)
            {
                return false;
            }
            conn.Handle = handle;
            lock (Connections)
            {
                // Add throws ArgumentException if the handle is already in the map.
                Connections.Add(handle, conn);
            }
            return true;
        }
        public void FreeConnection(MdcSession conn)
        {
            // Updates bookkeeping only and makes no native call; once Handle is 0, a repeat call
            // does nothing.
            if (conn.Handle > 0)
            {
                lock (Connections)
                {
                    Connections.Remove(conn.Handle);
                    conn.Handle = 0;
                }
            }
        }
        public static Manager Global = new Manager();
    }
}
