/*
 * Runs as a separate process that serves one named pipe. Main reads the pipe name and an optional
 * log directory, the constructor starts an idle shutdown timer and a background messaging thread,
 * and Main waits on that thread. The thread creates the pipe and waits for a client. Each
 * StartAsyncReceive handles one message, runs the requested method and writes the call state back.
 * The shutdown timer, a shutdown message and a failed pipe creation all end the server through
 * Dispose, whose IsDisposing flag stops the loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace ValriTor.IPC
{
	/// <summary>
	/// Class to act as IPC server.
	/// </summary>
	class IpcServer : IpcComponent
	{
		readonly int SHUTDOWN_TIMEOUT;

		readonly Thread _IpcMessagingThread;

		readonly NordelixSession _Session;
		readonly string _PipeName;

		readonly Timer _ShutdownTimer;
		NamedPipeServerStream _IpcServerStream;
		private bool _DebugIsOn;

		[STAThread]
		public static int Main(string[] Args)
		{
			// With no arguments the process exits with code 3; otherwise it returns 0 once the
			// messaging thread has ended.
			if (Args != null && Args.Length > 0)
			{
				String pipeName = Args[0];
				string logPath = string.Empty;
				if (Args.Length > 1)
				{
					logPath = Args[1];
					// Tracing to the CSV file needs an existing directory, while the constructor's
					// _DebugIsOn only checks that the path is non-empty.
					if (!string.IsNullOrEmpty(logPath) && Directory.Exists(logPath))
					{
						string traceFile = Path.Combine(logPath, "NordelixTraceLog.csv");
						try
						{
							DelimitedListTraceListener tracefile = new DelimitedListTraceListener(traceFile, "nordelixXmapTrace");
							tracefile.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.Timestamp | TraceOptions.ProcessId | TraceOptions.ThreadId;
							tracefile.WriteLine(".nordelixXmapTrace.");
							tracefile.Flush();
							Trace.Listeners.Add(tracefile);
						}
						catch
						{
							// ignore errors set up trace for process communication
						}
					}
				}
				IpcServer ipc = new IpcServer(pipeName, logPath);
				// The messaging thread is a background thread, so this Join is what keeps the
				// process running until its loop ends.
				ipc._IpcMessagingThread.Join();
				Environment.ExitCode = 0;
			}
			else
			{
				Environment.ExitCode = 3;
			}

			return Environment.ExitCode;
		}

		private IpcServer(String pipeName, string logPath)
		{
			_DebugIsOn = !string.IsNullOrEmpty(logPath);

			// Idle timeout in seconds, overridable by NORDELIX_CLIENTPROCESS_TIMEOUT; 1800 gives
			// 1,800,000 ms.
			string defaultTimeout = "1800";
			string timeout = defaultTimeout;
			int timeoutVal;
			try
			{
				timeout = Environment.GetEnvironmentVariable("NORDELIX_CLIENTPROCESS_TIMEOUT");
			}
			catch (Exception ex)
			{
				TraceInformation("IpcServer.IpcServer -> caught exception:'" + ex.Message + "'");
				TraceInformation(ex.StackTrace);
				timeout = defaultTimeout;
			}
			if (string.IsNullOrEmpty(timeout))
			{
				timeout = defaultTimeout;
			}
			// A value that is not a whole number makes Convert.ToInt32 throw here, out of the
			// constructor.
			timeoutVal = Convert.ToInt32(timeout);
			SHUTDOWN_TIMEOUT = timeoutVal * 1000;

			TraceInformation("IpcServer.IpcServer -> Timeout:'" + timeout + "', TimeoutValSec:'" + timeoutVal.ToString() + "', SHUTDOWN_TIMEOUT:'" + SHUTDOWN_TIMEOUT.ToString() + "'");
			// The period is Infinite, so the timer fires once per Change, and it disposes the
			// server from a thread-pool thread.
			_ShutdownTimer = new Timer((a) =>
			{
				TraceInformation("Shutdown timeout (" + SHUTDOWN_TIMEOUT.ToString() + ") reached.");
				this.Dispose();
			});
			TraceInformation("Shutdown timeout started (" + SHUTDOWN_TIMEOUT.ToString() + ")");
			_ShutdownTimer.Change(SHUTDOWN_TIMEOUT, Timeout.Infinite);

			_PipeName = pipeName;
			_Session = new NordelixSession(logPath, null);
			_IpcMessagingThread = new Thread(new ThreadStart(StartIPCServerThread));
			_IpcMessagingThread.Name = GetType().Name + ".PipeMessagingThread";
			_IpcMessagingThread.IsBackground = true;
			_IpcMessagingThread.Start();
		}

		private void TraceInformation(string message)
		{
			if(_DebugIsOn)
				Trace.TraceInformation("TraceInformation: " + message); 
		}

		private void TraceWarning(string message)
		{
			if (_DebugIsOn)
				Trace.TraceWarning("TraceWarning: " + message);
		}

		/// <summary>
		/// Each pass of the outer loop owns one pipe instance. A failed wait, or a false from
		/// StartAsyncReceive, sets connected to false. The finally block then disposes the stream,
		/// and the next pass creates a new one for the next client.
		/// </summary>
		private void StartIPCServerThread()
		{
			while (!this.IsDisposing)
			{
				bool connected = false;
				try
				{
					if (_IpcServerStream == null)
					{
						try
						{
							_IpcServerStream = GetServerStream(_PipeName);
						}
						catch (IOException e)
						{
							TraceInformation("Could not open pipe. " + e.Message);
							_IpcServerStream = null;
							// If the pipe cannot be created, the server disposes itself, so the
							// loop ends instead of retrying.
							this.Dispose();
						}
					}

					connected = (_IpcServerStream != null);
					while (connected && !this.IsDisposing)
					{
						if (!_IpcServerStream.IsConnected)
						{
							TraceInformation("Waiting for child process connection...");

							try
							{
								_IpcServerStream.WaitForConnection();
								TraceInformation("Child process is connected.");
							}
							catch(Exception e)
							{
								TraceInformation(e.Message);
								connected = false;
							}
						}
						else
						{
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
					if (connected == false)
					{
						if (_IpcServerStream != null)
						{
							_IpcServerStream.Dispose();
							_IpcServerStream = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles one message and returns false only when the pipe threw an IOException or was
		/// disposed, which makes the caller drop the connection.
		/// </summary>
		private bool StartAsyncReceive()
		{
			try
			{
				NordelixState msg = ReceiveMessage(_IpcServerStream);

				if (msg != null)
				{
					TraceInformation("Shutdown timeout stopped (" + SHUTDOWN_TIMEOUT.ToString() + ")");
					// The idle timeout is paused while a message is handled and restarted in the
					// finally block, so it counts from the end of the last message.
					_ShutdownTimer.Change(Timeout.Infinite, Timeout.Infinite);

					msg.State = "RECEIVED";
					TraceInformation("start " + msg.ToString());

					if (msg is NordelixIpcServerShutdown)
					{
						msg.State = "EXECUTING";
						// No reply is sent for a shutdown request; Dispose sets IsDisposing, so
						// the messaging loop ends after this call.
						Dispose();
						msg.State = "EXECUTED";
						TraceInformation(msg.ToString());
					}
					else if (msg is NordelixMethodCallState call)
					{
						call.State = "EXECUTING";

						Timer keepAliveTimer = null;
						// While the method runs, a two-byte keep-alive is written every
						// PIPE_KEEP_ALIVE_INTERVAL ms. The client's ReceiveMessage rewinds over
						// these and keeps reading for the real reply.
						keepAliveTimer = new Timer(a =>
						{
							try
							{
								_IpcServerStream.Write(PIPE_KEEP_ALIVE, 0, PIPE_KEEP_ALIVE.Length);
							}
							catch (IOException e)
							{
								TraceWarning(e.Message);
								if (keepAliveTimer != null)
								{
									keepAliveTimer.Dispose();
									keepAliveTimer = null;
								}
							}
						}, _IpcServerStream, PIPE_KEEP_ALIVE_INTERVAL, PIPE_KEEP_ALIVE_INTERVAL);

						try
						{
							// A MethodName that matches none of these runs nothing, yet the call
							// is still marked EXECUTED and sent back.
							if (call.MethodName == "ValriTor.NordelixArasFileClient.FileClient.Execute")
							{
								ValriTor.NordelixArasFileClient.FileClient.Execute(_Session, call);
							}
							else if (call.MethodName == "ValriTor.NordelixArasSoapClient.SoapClient.Execute")
							{
								ValriTor.NordelixArasSoapClient.SoapClient.Execute(_Session, call);
							}
							else if (call.MethodName == "ValriTor.NordelixState.NordelixIpcPing.Execute")
							{
								NordelixIpcPing.Execute(_Session, call);
							}
						}
						finally
						{
							// The timer must be stopped before the result is sent, also when the
							// call throws, and a running keep-alive is waited for, so no keep-alive
							// lands after the reply or on a disposed pipe.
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

						call.State = "EXECUTED";
						SendMessage(_IpcServerStream, call);
						call.State = "RESULT_SENT";
					}
					else
					{
						msg.State = "NO_ACTION";
						TraceInformation(msg.ToString());
					}

					TraceInformation("end " + msg?.ToString());
				}
				else
				{
					// A message that was empty or had an unknown ClassName is answered with a bare
					// COM_ERROR state, which ExecuteOnIpcServer turns into -10.
					NordelixState errerMsg = new NordelixState();
					errerMsg.State = "COM_ERROR";
					SendMessage(_IpcServerStream, errerMsg);
				}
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
				if (this.IsDisposing == false)
				{
					TraceInformation("Shutdown timeout started (" + SHUTDOWN_TIMEOUT.ToString() + ")");
					_ShutdownTimer.Change(SHUTDOWN_TIMEOUT, Timeout.Infinite);
				}
			}

			return true;
		}

		public override void Dispose()
		{
			// Logout runs on every call, and the rest only on the first, since base.Dispose sets
			// IsDisposing.
			if (_Session != null)
			{
				_Session.Logout();
			}
			if (this.IsDisposing == false)
			{
                base.Dispose();
                _ShutdownTimer.Dispose();
				_IpcServerStream?.Dispose();
			}
		}

	}
}
