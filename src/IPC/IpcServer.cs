/*
 * Runs as a helper process that serves one named pipe. Main takes the pipe name and an optional
 * log directory, builds the server and blocks until the server's background messaging thread ends.
 * That thread creates the pipe, waits for a client and handles one request at a time, dispatching
 * each method-call state by MethodName to the file-client, SOAP-client or ping executor over one
 * shared NordelixSession and writing that state back. One-shot timers bound the process (maximum
 * lifetime, idle shutdown) and send heartbeats; the idle and heartbeat timers stop while a message
 * is handled and restart after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using static ValriTor.NordelixArasSoapClient.SoapClient;


namespace ValriTor.IPC
{

    internal class IpcServer : IpcComponent
    {
        /// <summary>
        /// Idle time in milliseconds before self-shutdown: the environment value in seconds times
        /// 1000, so the default 1800 gives 1,800,000.
        /// </summary>
        readonly int SHUTDOWN_TIMEOUT;
        /// <summary>
        /// Idle time in milliseconds between heartbeats; the default 300 seconds gives 300,000.
        /// </summary>
        readonly int HEARTBEAT_TIMEOUT;
        /// <summary>
        /// Runs StartIPCServerThread, and Main joins it, so the process lives as long as that loop
        /// does.
        /// </summary>
        private readonly Thread _IpcMessagingThread;
        /// <summary>
        /// Shared by every request and by the heartbeat; Dispose logs it out.
        /// </summary>
        private readonly NordelixSession _Session;
        private readonly string _PipeName;
        /// <summary>
        /// Stopped when a message arrives and rearmed after each one, so it fires only after
        /// SHUTDOWN_TIMEOUT without traffic.
        /// </summary>
        private readonly Timer _ShutdownTimer;
        /// <summary>
        /// Armed once in the constructor and never touched by messages, so it limits the lifetime
        /// counted from construction.
        /// </summary>
        private readonly Timer _MaxTimeTimer;
        private readonly Timer _ArasHeartBeatTimer;
        /// <summary>
        /// Null while no pipe exists. The messaging loop creates it on demand and clears it after a
        /// failed connection.
        /// </summary>
        private NamedPipeServerStream? _IpcServerStream;

        private bool _DebugIsOn = false;

        /// <summary>
        /// Args[0] is the pipe name and Args[1], when present, the log directory. With no arguments
        /// the exit code is 3; otherwise it is 0 once the messaging thread has ended, however the
        /// helper shut down.
        /// </summary>
        [STAThread]
        public static int Main(string[] Args)
        {
            bool writeToTraceLog = false;

            if ((Args != null) && (Args.Length > 0))
            {
                string pipeName = Args[0];
                string logDir = string.Empty;
                if (Args.Length > 1)
                {
                    logDir = Args[1];
                    // The trace file is added only for an existing directory, and a failure
                    // building the listener is swallowed, so the helper then runs without the
                    // file.
                    if (!string.IsNullOrEmpty(logDir) && System.IO.Directory.Exists(logDir))
                    {
                        writeToTraceLog = true;

                        string traceFile = System.IO.Path.Combine(logDir, "NordelixTraceLog.csv");
                        try
                        {
                            // Writes each trace event as a delimited line in NordelixTraceLog.csv,
                            // with date, timestamp, process and thread fields.
                            DelimitedListTraceListener DebugTextWriter = new DelimitedListTraceListener(traceFile, "nordelixXmapTrace");
                            DebugTextWriter.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.Timestamp | TraceOptions.ProcessId | TraceOptions.ThreadId;
                            DebugTextWriter.WriteLine(".nordelixXmapTrace.");
                            DebugTextWriter.Flush();
                            System.Diagnostics.Trace.Listeners.Add(DebugTextWriter);
                            // Written at once: nothing flushes the listeners when the helper ends.
                            System.Diagnostics.Trace.AutoFlush = true;
                    }
                        catch
                    {
                    }
                }
                }
                // The constructor arms the timers and starts the thread, and Join then holds Main
                // until the thread's loop ends.
                IpcServer ipcServer = new IpcServer(pipeName, logDir);
                ipcServer._IpcMessagingThread.Join();

                System.Environment.ExitCode = 0;
            }
            else
            {
                System.Environment.ExitCode = 3;
            }
            return System.Environment.ExitCode;
        }

        /// <summary>
        /// Requests hold the read lock while they run. The idle-shutdown and heartbeat callbacks
        /// take the write lock, so neither overlaps a request.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim _shutdownLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The timers are created and armed before _Session is assigned and the thread starts, so
        /// each countdown begins during construction.
        /// </summary>
        private IpcServer(string pipeName, string logPath)
        {
            // using IpcServer for .ExMapDir process automatically starts the Maxtime timer.
            _DebugIsOn = (!string.IsNullOrEmpty(logPath));
            string CLIENTMAXTIME_Default = "36000";  // 10 hours
            string CLIENTMAXTIME_String = CLIENTMAXTIME_Default;
            try
            {
                // An unset variable comes back null and falls to the default below.
                CLIENTMAXTIME_String = System.Environment.GetEnvironmentVariable("NORDELIX_CLIENTPROCESS_MAXTIME");
            }
            catch (Exception ex)
            {
                TraceInformation("IpcServer.IpcServer -> caught exception:'" + ex.Message + "'");
                TraceInformation(ex.StackTrace);
                CLIENTMAXTIME_String = CLIENTMAXTIME_Default;
            }
            if (string.IsNullOrEmpty(CLIENTMAXTIME_String))
            {
                CLIENTMAXTIME_String = CLIENTMAXTIME_Default;
            }
            // A non-integer value makes Convert.ToInt32 throw, and nothing here catches it, so
            // construction fails. Multiplying by 1000 stays within int only up to 2,147,483
            // seconds.
            int CLIENTMAXTIME_Int = Convert.ToInt32(CLIENTMAXTIME_String);
            int CLIENTMAXTIME = CLIENTMAXTIME_Int * 1000;
            TraceInformation("IpcServer.IpcServer -> Timeout:'" + CLIENTMAXTIME_String + "', TimeoutValSec:'" + CLIENTMAXTIME_Int.ToString() + "', CLIENTMAXTIME:'" + CLIENTMAXTIME.ToString() + "'");
            // Calls Dispose without taking _shutdownLock, unlike the other two callbacks, so it
            // can shut down during a running request.
            _MaxTimeTimer = new Timer(
                a =>
                {
                    TraceInformation("MaxTime timeout (" + CLIENTMAXTIME.ToString() + ") reached.");
                    Dispose();
                }
            );
            TraceInformation("Maxtime Timer started (" + CLIENTMAXTIME.ToString() + ")");
            // An Infinite period makes it fire once; the default 36000 seconds gives a due time of
            // 36,000,000 ms.
            _MaxTimeTimer.Change(CLIENTMAXTIME, Timeout.Infinite);


            string SHUTDOWN_TIMEOUT_Default = "1800";  // 30 minutes 
            string SHUTDOWN_TIMEOUT_String = SHUTDOWN_TIMEOUT_Default;
            try
            {
                SHUTDOWN_TIMEOUT_String = System.Environment.GetEnvironmentVariable("NORDELIX_CLIENTPROCESS_TIMEOUT");
            }
            catch (Exception ex)
            {
                TraceInformation("IpcServer.IpcServer -> caught exception:'" + ex.Message + "'");
                TraceInformation(ex.StackTrace);
                SHUTDOWN_TIMEOUT_String = SHUTDOWN_TIMEOUT_Default;
            }
            if (string.IsNullOrEmpty(SHUTDOWN_TIMEOUT_String))
            {
                SHUTDOWN_TIMEOUT_String = SHUTDOWN_TIMEOUT_Default;
            }
            int SHUTDOWN_TIMEOUT_Int = Convert.ToInt32(SHUTDOWN_TIMEOUT_String);
            this.SHUTDOWN_TIMEOUT = SHUTDOWN_TIMEOUT_Int * 1000;
            TraceInformation("IpcServer.IpcServer -> Timeout:'" + SHUTDOWN_TIMEOUT_String + "', TimeoutValSec:'" + SHUTDOWN_TIMEOUT_Int.ToString() + "', SHUTDOWN_TIMEOUT:'" + SHUTDOWN_TIMEOUT.ToString() + "'");
            _ShutdownTimer = new Timer(
                a =>
                {
                    // Changing the timer does not cancel a callback already waiting here, so that
                    // callback still disposes once it gets the lock.
                    _shutdownLock.EnterWriteLock();
                    try
                    {
                        TraceInformation("Shutdown timeout (" + SHUTDOWN_TIMEOUT.ToString() + ") reached.");
                        Dispose();
                    }
                    finally
                    {
                        _shutdownLock.ExitWriteLock();
                    }
                }
            );
            TraceInformation("Shutdown timeout started (" + SHUTDOWN_TIMEOUT.ToString() + ")");
            // Fires SHUTDOWN_TIMEOUT ms from now unless a message stops it first.
            _ShutdownTimer.Change(this.SHUTDOWN_TIMEOUT, Timeout.Infinite);



            string HEARTBEAT_TIMEOUT_Default = "300";   // 5 minutes -> zero keep live for 5 minutes -> process is killed.
            string HEARTBEAT_TIMEOUT_String = HEARTBEAT_TIMEOUT_Default;
            try
            {
                HEARTBEAT_TIMEOUT_String = System.Environment.GetEnvironmentVariable("NORDELIX_CLIENTPROCESS_HEARTBEATTIMEOUT");
            }
            catch (Exception ex)
            {
                TraceInformation("IpcServer.IpcServer -> caught exception:'" + ex.Message + "'");
                TraceInformation(ex.StackTrace);
                HEARTBEAT_TIMEOUT_String = HEARTBEAT_TIMEOUT_Default;
            }
            if (string.IsNullOrEmpty(HEARTBEAT_TIMEOUT_String))
            {
                HEARTBEAT_TIMEOUT_String = HEARTBEAT_TIMEOUT_Default;
            }
            int HEARTBEAT_TIMEOUT_Int = Convert.ToInt32(HEARTBEAT_TIMEOUT_String);
            this.HEARTBEAT_TIMEOUT = HEARTBEAT_TIMEOUT_Int * 1000;
            // While the helper is idle, this timer sends an ArasHeartBeat through the session, when
            // it is logged in, and then rearms itself. Each received message stops it, and the end
            // of the message restarts it. Like the idle shutdown, it takes the write lock, so it
            // never runs beside a request.
            _ArasHeartBeatTimer = new Timer(
                a =>
                {
                    _shutdownLock.EnterWriteLock();
                    try
                    {
                        TraceInformation("ArasHeartBeat timeout (" + HEARTBEAT_TIMEOUT.ToString() + ") reached.");
                        // A fresh state for each heartbeat, passed straight to SoapClient.Execute
                        // on the shared session rather than over the pipe.
                        SoapClientCallState ArasHeartBeatState = new SoapClientCallState();
                        ArasHeartBeatState.Action = "ArasHeartBeat";
                        ArasHeartBeatState.NumberOfParallelRequests = 1;  // for NORDELIX implementation we need to obtain one instance of innovator to do the HeartBeat.
                        if (_Session.InnovatorObj != null)
                        {
                            ValriTor.NordelixArasSoapClient.SoapClient.Execute(_Session, ArasHeartBeatState);
                        }
                        // Rearms for the next interval. StartAsyncReceive also rearms it after
                        // each message, with the same one-shot due time.
                        _ArasHeartBeatTimer.Change(HEARTBEAT_TIMEOUT, Timeout.Infinite);
                    }
                    finally
                    {
                        _shutdownLock.ExitWriteLock();
                    }
                }
            );
            TraceInformation("HeartBeat timeout started (" + HEARTBEAT_TIMEOUT.ToString() + ")");
            _ArasHeartBeatTimer.Change(HEARTBEAT_TIMEOUT, Timeout.Infinite);

            _PipeName = pipeName;
            _Session = new NordelixSession(logPath, null);


            // As a background thread it does not keep the process alive; only Main's Join does.
            _IpcMessagingThread = new Thread(StartIPCServerThread)
            {
                Name = GetType().Name + ".PipeMessagingThread",
                IsBackground = true
            };
            _IpcMessagingThread.Start();
        }
        /// <summary>
        /// Goes to every registered Trace listener, including the CSV one from Main, but only when
        /// a log path was given.
        /// </summary>
        private void TraceInformation(string message)
        {
            if (!_DebugIsOn)
            {
                return;
            }
            Trace.TraceInformation(message);
        }

        private void TraceWarning(string message)
        {
            if (!_DebugIsOn)
            {
                return;
            }
            Trace.TraceWarning(message);
        }

        /// <summary>
        /// The outer loop makes one pass per pipe instance until IsDisposing is set. The inner loop
        /// waits for a client, then serves its messages one by one until a receive fails.
        /// </summary>
        private void StartIPCServerThread()
        {
            while (!IsDisposing)
            {
                bool connected = false;
                try
                {
                    if (_IpcServerStream == null)
                    {
                        try
                        {
                            // Fails with IOException when another server already holds the name.
                            // Dispose then sets IsDisposing, the loop ends and Main returns 0.
                            _IpcServerStream = GetServerStream(_PipeName);
                        }
                        catch (IOException e)
                        {
                            TraceInformation("Could not open pipe. " + e.Message);
                            _IpcServerStream = null;
                            Dispose();
                        }
                    }

                    connected = _IpcServerStream != null;
                    while (connected && !IsDisposing)
                    {
                        if (!_IpcServerStream!.IsConnected)
                        {
                            TraceInformation("Waiting for child process connection...");
                            try
                            {
                                // Blocks until a client connects. An exception here ends the inner
                                // loop and sends the stream to the cleanup below.
                                _IpcServerStream.WaitForConnection();
                                TraceInformation("Child process is connected.");
                            }
                            catch (Exception e)
                            {
                                TraceInformation(e.Message);
                                connected = false;
                            }
                        }
                        else
                        {
                            // True after each handled message; false when the pipe broke.
                            connected = StartAsyncReceive();
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceInformation(e.Message);

                    connected = false;
                }
                finally
                {
                    // After a failure the stream is disposed and cleared, so the next pass creates
                    // a fresh pipe for the next client. Outside Windows a pipe that had a client is
                    // only disconnected and waits again: disposing it would drop a client that
                    // has connected meanwhile.
                    if (!connected && (_IpcServerStream != null))
                    {
                        bool kept = false;
                        if (!OperatingSystem.IsWindows() && !IsDisposing)
                        {
                            try
                            {
                                _IpcServerStream.Disconnect();
                                kept = true;
                            }
                            catch (InvalidOperationException)
                            {
                                // The pipe never had a client.
                            }
                        }
                        if (!kept)
                        {
                            _IpcServerStream.Dispose();
                            _IpcServerStream = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serves one request synchronously: it blocks in ReceiveMessage, runs the handler and
        /// writes the reply. Returns true even for a null or unknown message, and false on
        /// IOException or ObjectDisposedException. Other exceptions reach the caller's catch, which
        /// also ends the connection.
        /// </summary>
        private bool StartAsyncReceive()
        {
            // The read lock is taken once a message is in and held across its execution. The
            // idle-shutdown callback needs the write lock and waits meanwhile; while the helper
            // waits for a message, it can shut down.
            bool locked = false;
            try
            {
                // Null when the pipe closed with nothing read or when the JSON names a class
                // ReceiveMessage does not map.
                NordelixState CallState = ReceiveMessage(_IpcServerStream);
                _shutdownLock.EnterReadLock();
                locked = true;
                if (CallState != null)
                {
                    TraceInformation("Shutdown timeout stopped (" + SHUTDOWN_TIMEOUT.ToString() + ")");
                    // Both timers stay stopped for the whole request, however long it runs, and
                    // the finally rearms them.
                    _ShutdownTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    TraceInformation("HeartBeat timeout stopped (" + HEARTBEAT_TIMEOUT.ToString() + ")");
                    _ArasHeartBeatTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    CallState.State = "RECEIVED";
                    TraceInformation("start " + CallState);
                    // A shutdown request gets no reply. With IsDisposing set, the finally leaves
                    // the timers stopped and both loops end.
                    if (CallState is NordelixIpcServerShutdown)
                    {
                        CallState.State = "EXECUTING";
                        Dispose();
                        CallState.State = "EXECUTED";
                        TraceInformation(CallState.ToString());
                    }
                    else if (CallState is NordelixMethodCallState MethodCallState)
                    {
                        MethodCallState.State = "EXECUTING";

                        // Writes the two keep-alive bytes every 2000 ms, the first after 2000 ms.
                        // A call under two seconds sends none; one lasting seven seconds sends
                        // three, which the client's ReceiveMessage discards.
                        Timer? keepAliveTimer = null;

                        keepAliveTimer = new Timer(
                                a =>
                                {
                                    try
                                    {
                                        _IpcServerStream.Write(PIPE_KEEP_ALIVE, 0, PIPE_KEEP_ALIVE.Length);
                                    }
                                    catch (IOException e)
                                    {
                                        TraceWarning(e.Message);
                                        // On a write failure the timer disposes itself and clears
                                        // the shared variable, so the finally skips waiting for
                                        // it.
                                        if (keepAliveTimer != null)
                                        {
                                            keepAliveTimer.Dispose();
                                            keepAliveTimer = null;
                                        }
                                    }
                                },
                                _IpcServerStream,
                                PIPE_KEEP_ALIVE_INTERVAL, PIPE_KEEP_ALIVE_INTERVAL);
                        try
                        {
                            // Dispatch is by exact MethodName. Any other name runs nothing, yet
                            // the state is still marked EXECUTED and sent back.
                            if (MethodCallState.MethodName == "ValriTor.NordelixArasFileClient.FileClient.Execute")
                            {
                                ValriTor.NordelixArasFileClient.FileClient.Execute(_Session, MethodCallState);
                            }
                            else if (MethodCallState.MethodName == "ValriTor.NordelixArasSoapClient.SoapClient.Execute")
                            {
                                ValriTor.NordelixArasSoapClient.SoapClient.Execute(_Session, MethodCallState);
                            }
                            else if (MethodCallState.MethodName == "ValriTor.NordelixState.NordelixIpcPing.Execute")
                            {
                                NordelixIpcPing.Execute(_Session, MethodCallState);
                            }
                        }
                        finally
                        {
                            // Keep-alives stop before the reply is written, also when the handler
                            // throws, and a keep-alive being written is waited for.
                            if (keepAliveTimer != null)
                            {
                                using (ManualResetEvent keepAliveStopped = new ManualResetEvent(false))
                                {
                                    if (keepAliveTimer.Dispose(keepAliveStopped))
                                    {
                                        keepAliveStopped.WaitOne();
                                    }
                                }
                            }
                        }

                        // The reply is the received object itself, with whatever the handler set
                        // and the request's UID, which IpcClient checks before copying State, Tag
                        // and Result back.
                        MethodCallState.State = "EXECUTED";
                        SendMessage(_IpcServerStream, MethodCallState);
                        // Set after the write, so the client never sees this value; only the trace
                        // below shows it.
                        MethodCallState.State = "RESULT_SENT";
                    }
                    else
                    {
                        // States of other types are only traced, and no reply is written.
                        CallState.State = "NO_ACTION";
                        TraceInformation(CallState.ToString());
                    }
                    TraceInformation("end " + CallState);
                }
                else
                {
                    // Answers with a bare COM_ERROR state, for which IpcClient.ExecuteOnIpcServer
                    // returns -10. If the client has gone, this write throws IOException and the
                    // method returns false.
                    NordelixState NoState = new NordelixState();
                    NoState.State = "COM_ERROR";
                    SendMessage(_IpcServerStream, NoState);
                }
                return true;
            }
            catch (IOException e)
            {
                TraceInformation(e.Message);
                return false;
            }
            catch (ObjectDisposedException e)
            {
                TraceInformation(e.Message);
                return false;
            }
            finally
            {
                // The timers are rearmed before the read lock is released, so a timer firing at
                // once waits on the write lock until this request lets go.
                if (!IsDisposing)
                {
                    TraceInformation("Shutdown timeout started (" + SHUTDOWN_TIMEOUT.ToString() + ")");
                    _ShutdownTimer.Change(SHUTDOWN_TIMEOUT, Timeout.Infinite);
                    TraceInformation("HeartBeat timeout started (" + HEARTBEAT_TIMEOUT.ToString() + ")");
                    _ArasHeartBeatTimer.Change(HEARTBEAT_TIMEOUT, Timeout.Infinite);
                }
                if (locked)
                {
                    _shutdownLock.ExitReadLock();
                }
            }

        }

        /// <summary>
        /// Called from the max-time and idle timers, from a shutdown message and from a
        /// pipe-creation failure. Logout runs on every call; the rest runs only once, because
        /// base.Dispose sets IsDisposing.
        /// </summary>
        public override void Dispose()
        {
            if (_Session != null)
            {
                _Session.Logout();
            }
            if (!IsDisposing)
            {
                base.Dispose();
                _ShutdownTimer.Dispose();
                _IpcServerStream?.Dispose();
            }
        }
    }
}
