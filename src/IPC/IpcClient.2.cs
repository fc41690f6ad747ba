/*
 * Acts as the client end of a named pipe. GeneratePipeName derives a pipe name from a call state,
 * and ConnectServer opens and connects the stream. ExecuteOnIpcServer sends one call state and
 * blocks until the server replies, then copies the reply's State, Tag and Result back into the
 * caller's object. ConnectServer must succeed first, or ExecuteOnIpcServer throws
 * NotConnectedException. Logging stays off until ExecuteOnIpcServer sees a non-empty LogDirectory,
 * so messages logged before the first call are dropped.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using ValriTor;
using NordelixArasCommon;

namespace ValriTor.IPC
{

	/// <summary>
	/// Class to act as IPC client.
	/// </summary>
	class IpcClient : IpcComponent, IDisposable
	{
		const string NAMED_PIPE_NAME_PREFIX = "NORDELIX_";

		NamedPipeClientStream _IpcClientStream;
		protected TempFileWriter _LogInformationWriter;
		private bool _DebugIsOn;


		/// <summary>
		/// Constructor
		/// </summary>		
		public IpcClient(TempFileWriter TempfileWriterIn)
		{
			if (_LogInformationWriter == null && TempfileWriterIn != null)
			{
				_LogInformationWriter = TempfileWriterIn;
			}
		}

		/// <summary>
		/// Connects to the IPC server.
		/// </summary>
		/// <param name="pipeName">Name of the pipe</param>
		/// <param name="ConnectTimeout">Connect timeout in milliseconds</param>
		/// <returns></returns>
		public bool ConnectServer(string pipeName, int ConnectTimeout)
		{
			Log("Starting IPC client.", NordelixSession.TraceLevel.TraceInformation);
			_IpcClientStream = GetConnectedClientStream(pipeName, ConnectTimeout);

			// A failed connect leaves _IpcClientStream null, so a later ExecuteOnIpcServer throws
			// instead of writing.
			return _IpcClientStream != null;
		}

		public int ExecuteOnIpcServer(NordelixMethodCallState args)
		{
			if (_IpcClientStream == null || !_IpcClientStream.IsConnected)
			{
				throw new NotConnectedException();
			}

			// Each call turns logging on or off from its own LogDirectory, for this call and for
			// all later logging by this client.
			_DebugIsOn = !string.IsNullOrEmpty(args.LogDirectory);

			Log("Sending message to IPC server.", NordelixSession.TraceLevel.TraceInformation);
			SendMessage(_IpcClientStream, args);
			NordelixState result = ReceiveMessage(_IpcClientStream);
			Log("Received message from IPC server.", NordelixSession.TraceLevel.TraceInformation);
			if (result is NordelixMethodCallState retVal)
			{
				// The reply is matched to the request by UID; on a mismatch args is left unchanged
				// and -5 is returned.
				if (args.UID == retVal.UID)
				{
					args.State = retVal.State;
					args.Tag = retVal.Tag;
					args.Result = retVal.Result;
				}
				else
				{
					Log("Warning : Wrong IPC UID " + args.UID + " " + result.UID, NordelixSession.TraceLevel.TraceWarning);
					return -5;
				}
				return retVal.Result;
			}
			// Reaching here means the reply was null or another state type, such as the server's
			// COM_ERROR NordelixState, so -10 is returned.
			Log("Call state " + result?.ToString() + " returned.", NordelixSession.TraceLevel.TraceInformation);
			return -10; 
		}

		public NamedPipeClientStream GetConnectedClientStream(string pipeName, int ConnectTimeout)
		{
			NamedPipeClientStream clientStream = GetClientStream(pipeName);
			try
			{
				// Any failure, including the timeout running out, is caught below and gives a null
				// result instead of an exception.
				clientStream.Connect(ConnectTimeout);
				// Message read mode is set once the pipe is connected, and lets ReceiveMessage use
				// IsMessageComplete to find where a reply ends.
				clientStream.ReadMode = PipeTransmissionMode.Message;
				Log("Connected to IPC server.", NordelixSession.TraceLevel.TraceInformation);
			}
			catch (Exception ex)
			{
				Log("StartIPC Error for " + ex.ToString(), NordelixSession.TraceLevel.TraceError);
				return null;
			}

			return clientStream;
		}

		public string GeneratePipeName(NordelixState callState)
		{
			// Call states that are not NordelixArasMethodCallState all hash this fixed text and so
			// share one pipe name.
			string uniqueHash = "STATIC VALUE";
			if (callState is NordelixArasMethodCallState nordelixMethodCall)
			{
				DirectoryInfo dirInfo = new DirectoryInfo(nordelixMethodCall.ExMapDir);
				if (dirInfo.Exists)
				{
					// Upper-casing the full path makes spellings of one directory that differ only
					// in case give one pipe name.
					uniqueHash = dirInfo.FullName.ToUpperInvariant();
				}
				else
				{
					Log("XMAP directory " + dirInfo.FullName + " is not valid, using soap url instead.", NordelixSession.TraceLevel.TraceWarning);
					Uri soapUrl = new Uri(nordelixMethodCall.SoapTargetUrl);
					uniqueHash = string.Format("{0}://{4}@{1}:{2}{3}", soapUrl.Scheme, soapUrl.DnsSafeHost, soapUrl.Port, soapUrl.LocalPath, nordelixMethodCall.User);
				}
			}
			byte[] hash = MD5.Create().ComputeHash(Encoding.Default.GetBytes(uniqueHash));
			// The result is the prefix plus two hex digits per hash byte; an MD5 hash of 16 bytes
			// gives "NORDELIX_" and 32 characters, 36 in all.
			StringBuilder pipeName = new StringBuilder(NAMED_PIPE_NAME_PREFIX.Length + hash.Length * 2);
			pipeName.Append(NAMED_PIPE_NAME_PREFIX);
			foreach (byte b in hash)
			{
				pipeName.AppendFormat("{0:X2}", b);
			}

			return pipeName.ToString();
		}

		public void Log(string LogMessage, NordelixSession.TraceLevel traceLevel)
		{
			// The traceLevel argument is not used; every message is written once logging is on and
			// a writer was given.
			if (!_DebugIsOn)
			{
				return;
			}

			if (_LogInformationWriter != null)
			{
				_LogInformationWriter.WriteLine(LogMessage, true);
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			if (_IpcClientStream != null)
			{
				_IpcClientStream.Dispose();
			}
		}
	}

	class NotConnectedException : NordelixException
	{
		public NotConnectedException() : base("IPC not connected", "")
		{
		}
	}
}
