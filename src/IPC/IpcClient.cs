/*
 * Client side of the named-pipe link to a helper process. GeneratePipeName turns a call state into
 * a pipe name, ConnectServer opens that pipe with a timeout, and ExecuteOnIpcServer sends one
 * state, blocks for the reply and copies the reply's State, Tag and Result onto the caller's
 * object when the UIDs match. Calling ExecuteOnIpcServer before a successful connect throws
 * NotConnectedException. Messages reach the given writer only while the last executed call carried
 * a log directory.
 */
using NordelixArasCommon;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace ValriTor.IPC
{
    internal class IpcClient : IpcComponent, IDisposable
    {
        /// <summary>
        /// With the 32 hex digits of the MD5 digest appended, every generated name is 41 characters
        /// long, whatever the key's length.
        /// </summary>
        private const string NAMED_PIPE_NAME_PREFIX = "NORDELIX_";
        /// <summary>
        /// Values for Log's traceLevel, which Log does not act on.
        /// </summary>
        public const int DebugLevelError = 1, DebugLevelWarning = 2, DebugLevelInformation = 3;
        private NamedPipeClientStream _IpcClientStream;
        protected TempFileWriter _LogInformationWriter = null;

        private bool _DebugIsOn = false;

        /// <summary>
        /// A null writer leaves logging off for the life of the client.
        /// </summary>
        public IpcClient(TempFileWriter TempfileWriterIn)
        {
            if (this._LogInformationWriter == null && TempfileWriterIn != null)
            {
                this._LogInformationWriter = TempfileWriterIn;
            }
        }
        
        /// <summary>
        /// Timeout is in milliseconds. Returns false when the connect failed or timed out, and
        /// ExecuteOnIpcServer then throws.
        /// </summary>
        public bool ConnectServer(string pipeName, int timeout)
        {
            Log("Starting IPC client.", DebugLevelInformation);
            _IpcClientStream = GetConnectedClientStream(pipeName, timeout);

            return (_IpcClientStream != null);
        }

        /// <summary>
        /// Returns the handler's Result on success and -5 when the reply carries another UID.
        /// Returns -10 when the reply is not a method-call state, which includes a null reply from
        /// a closed pipe and the server's COM_ERROR answer.
        /// </summary>
        public int ExecuteOnIpcServer(NordelixMethodCallState args)
        {
            if ((_IpcClientStream == null) || (!_IpcClientStream.IsConnected))
            {
                throw new NotConnectedException();
            }
            // Recomputed on each call, so messages that ConnectServer logs on a fresh client are
            // not written.
            _DebugIsOn = ( !string.IsNullOrEmpty(args.LogDirectory) );
            Log("Sending message to IPC server.", DebugLevelInformation);
            SendMessage(_IpcClientStream, args);
            NordelixState State = ReceiveMessage(_IpcClientStream);
            Log("Received message from IPC server.", DebugLevelInformation);
            if (State is NordelixMethodCallState CallState)
            {
                if (args.UID == CallState.UID)
                {
                    args.State = CallState.State;
                    args.Tag = CallState.Tag;
                    args.Result = CallState.Result;
                }
                else
                {
                    Log("Warning : Wrong IPC UID " + args.UID + " " + State.UID, DebugLevelWarning);
                    return -5;
                }
                return CallState.Result;
            }
            Log("Call state " + State + " returned.", DebugLevelInformation);
            return -10;
        }

        public NamedPipeClientStream GetConnectedClientStream(string pipeName, int ConnectTimeout)
        {
            NamedPipeClientStream IpcClientStream = GetClientStream(pipeName);
            try
            {
                IpcClientStream.Connect(ConnectTimeout);
                // Message read mode lets ReceiveMessage use IsMessageComplete to tell where one
                // reply ends. It can only be set after Connect, and only on Windows: elsewhere
                // pipes carry bytes and ReceiveMessage ends a reply with its JSON document.
                if (OperatingSystem.IsWindows())
                {
                    IpcClientStream.ReadMode = PipeTransmissionMode.Message;
                }
                Log("Connected to IPC server.", DebugLevelInformation);
                return IpcClientStream;
            }
            catch (Exception e)
            {
                Log("StartIPC Error for " + e.ToString() , DebugLevelError);
                return null;
            }
        }

        public string GeneratePipeName(NordelixState callState)
        {
            string PipeNameHashString = "STATIC VALUE";
            if (callState is NordelixArasMethodCallState State)
            {
                DirectoryInfo XmapDirectory = new DirectoryInfo(State.ExMapDir);
                if (XmapDirectory.Exists)
                {
                    PipeNameHashString = XmapDirectory.FullName.ToUpperInvariant();
                }
                else
                {
                    Log("XMAP directory " + XmapDirectory.FullName + " is not valid, using soap url instead.", DebugLevelWarning);
                    // Throws UriFormatException when SoapTargetUrl is not an absolute URI, and the
                    // exception reaches the caller.
                    Uri dnsInfo = new Uri(State.SoapTargetUrl);
                    PipeNameHashString = String.Format("{0}://{4}@{1}:{2}{3}",
                        dnsInfo.Scheme,
                        dnsInfo.DnsSafeHost,
                        dnsInfo.Port,
                        dnsInfo.LocalPath,
                        State.User);
                }
            }
            // A given key yields the same name in every process that encodes and hashes it the
            // same way.
            byte[] PipeNameHashBytes = MD5.Create().ComputeHash(Encoding.Default.GetBytes(PipeNameHashString));
            StringBuilder PipeNameBuilder = new StringBuilder(NAMED_PIPE_NAME_PREFIX.Length + PipeNameHashBytes.Length * 2);

            PipeNameBuilder.Append(NAMED_PIPE_NAME_PREFIX);
            foreach (byte PipeNameHashByte in PipeNameHashBytes)
            {
                PipeNameBuilder.AppendFormat("{0:X2}", PipeNameHashByte);
            }


            return PipeNameBuilder.ToString();
        }
    
        /// <summary>
        /// Writes only when the last ExecuteOnIpcServer call carried a log directory and a writer
        /// was supplied.
        /// </summary>
        public void Log(string LogMessage, int traceLevel)
        {
            // only output if _DebugIsOn is true
            if (!_DebugIsOn)
            {
                return;
            }

            if (_LogInformationWriter != null)
            {
                _LogInformationWriter.WriteLine(LogMessage, true);
            }
        }
        
        /// <summary>
        /// base.Dispose sets IsDisposing before the stream is released.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (_IpcClientStream != null)
            {
                _IpcClientStream.Dispose();
            }
        }
    }
}
