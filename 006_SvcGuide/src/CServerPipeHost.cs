using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace SvcGuide
{
    /// <summary>
    /// Named-pipe server for many clients: each accepted client gets an id and a reading thread;
    /// every read is handed on as one message.
    /// </summary>
    public class CServerPipeHost
    {
        public delegate void OnConnectEvent(int id, NamedPipeServerStream pipe);
        public delegate void OnDisconnectEvent(int id, NamedPipeServerStream pipe);
        public delegate void OnReceiveEvent2(NamedPipeServerStream pipe, byte[] buff, int length);
        public delegate void OnConnectFailEvent(string msg);
        public event OnConnectEvent OnConnect;
        public event OnDisconnectEvent OnDisconnect;
        public event OnReceiveEvent2 OnReceive2;
        public event OnConnectFailEvent OnConnectFail;

        string pipeName_;
        Dictionary<int, NamedPipeServerStream> pipes_ = new Dictionary<int, NamedPipeServerStream>();
        NamedPipeServerStream waiting_;     // 等待連入的 pipe
        bool listening_;
        int lastId_;

        public CServerPipeHost(string pipeName)
        {
            pipeName_ = pipeName;
        }

        /// <summary>
        /// Starts accepting clients on a thread of its own; returns at once.
        /// </summary>
        public void WaitConnect()
        {
            lock (pipes_)
            {
                if (listening_)
                    return;
                listening_ = true;
            }
            Thread th = new Thread(listen);
            th.IsBackground = true;
            th.Start();
        }

        private void listen()
        {
            while (listening_)
            {
                NamedPipeServerStream pipe = null;
                int id;
                try
                {
                    pipe = new NamedPipeServerStream(pipeName_, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    lock (pipes_)
                    {
                        // DisconnectAll may have run while the pipe was being made.
                        if (!listening_)
                        {
                            pipe.Dispose();
                            return;
                        }
                        waiting_ = pipe;
                    }
                    pipe.WaitForConnection();
                    lock (pipes_)
                    {
                        waiting_ = null;
                        id = ++lastId_;
                        pipes_.Add(id, pipe);
                    }
                }
                catch (Exception ex)
                {
                    // A pipe closed by DisconnectAll is no longer the waiting one; any other
                    // failure ends the listening and is reported.
                    bool fail;
                    lock (pipes_)
                    {
                        fail = waiting_ == pipe;
                        if (fail)
                        {
                            waiting_ = null;
                            listening_ = false;
                        }
                    }
                    if (fail)
                        OnConnectFail?.Invoke(ex.Message);
                    return;
                }

                OnConnect?.Invoke(id, pipe);
                Thread th = new Thread(() => receive(id, pipe));
                th.IsBackground = true;
                th.Start();
            }
        }

        private void receive(int id, NamedPipeServerStream pipe)
        {
            byte[] buff = new byte[4096];
            try
            {
                int n;
                while ((n = pipe.Read(buff, 0, buff.Length)) > 0)
                    OnReceive2?.Invoke(pipe, buff, n);
            }
            catch (Exception)
            {
            }
            lock (pipes_)
                pipes_.Remove(id);
            OnDisconnect?.Invoke(id, pipe);
            pipe.Dispose();
        }

        /// <summary>
        /// Stops accepting and closes every client; WaitConnect may start again later.
        /// </summary>
        public void DisconnectAll()
        {
            List<NamedPipeServerStream> pipes;
            lock (pipes_)
            {
                listening_ = false;
                waiting_?.Dispose();
                waiting_ = null;
                pipes = new List<NamedPipeServerStream>(pipes_.Values);
            }
            foreach (NamedPipeServerStream p in pipes)
                p.Dispose();
        }

        /// <summary>
        /// A client that is gone is skipped; its reading thread reports the disconnect.
        /// </summary>
        public void Send(NamedPipeServerStream pipe, byte[] data)
        {
            try
            {
                lock (pipe)
                    pipe.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
            }
        }

        public void SendAll(byte[] data)
        {
            List<NamedPipeServerStream> pipes;
            lock (pipes_)
                pipes = new List<NamedPipeServerStream>(pipes_.Values);
            foreach (NamedPipeServerStream p in pipes)
                Send(p, data);
        }
    }
}
